/*
 * Backs the shell's settings page with bindable state for notifications, the change-password
 * dialog, device sessions, the blacklist drawer, general appearance options and local storage.
 * Most settings properties read or write fields of _clientSettings, which InitializeSettings loads
 * from _clientSettingsStore. Every setter or Select method that changes a client setting first
 * skips unchanged values. It then raises notifications for the properties derived from that
 * setting and calls QueueSaveClientSettings, and it pushes language or appearance changes to
 * ClientLanguageManager or ClientAppearanceManager. EnsureSelectedSettingsSectionLoaded starts a
 * one-time load for whichever section is visible. The two storage operations share their busy
 * flags so that neither can start while the other is running.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Media;
using QuadaLio.Shared;
using Avalonia.Threading;
using QRCoder;
namespace QuadaLio.ViewModels;
public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{

    /// <summary>
    /// The early return keeps a repeated value from raising notifications or queueing a save. A
    /// real change also raises SystemNotificationStatusText, because that text is computed from
    /// this flag.
    /// </summary>
    public bool SystemNotificationsEnabled
    {
        get => _clientSettings.SystemNotificationsEnabled;
        set
        {
            if (_clientSettings.SystemNotificationsEnabled == value)
            {
                return;
            }

            _clientSettings.SystemNotificationsEnabled = value;
            OnPropertyChanged(nameof(SystemNotificationsEnabled));
            OnPropertyChanged(nameof(SystemNotificationStatusText));
            QueueSaveClientSettings();
        }
    }
    public string SystemNotificationStatusText => SystemNotificationsEnabled ? T("已开启") : T("未开启");
    /// <summary>
    /// Follows the same store, notify and queue-save pattern as SystemNotificationsEnabled, but no
    /// other property here depends on this flag.
    /// </summary>
    public bool HideWindowWhenTakingScreenshot
    {
        get => _clientSettings.HideWindowWhenTakingScreenshot;
        set
        {
            if (_clientSettings.HideWindowWhenTakingScreenshot == value)
            {
                return;
            }

            _clientSettings.HideWindowWhenTakingScreenshot = value;
            OnPropertyChanged(nameof(HideWindowWhenTakingScreenshot));
            QueueSaveClientSettings();
        }
    }
    /// <summary>
    /// Read from SystemNotificationService on each get; nothing in this class raises a change
    /// notification for it.
    /// </summary>
    public string SystemNotificationPermissionText => SystemNotificationService.PermissionText;
    /// <summary>
    /// Falls back to the default sound title when no sound item is selected.
    /// </summary>
    public string SelectedNotificationSoundTitle => _selectedNotificationSoundItem?.Title ?? T("iOS短信声");
    /// <summary>
    /// An empty NotificationSoundItems list shows the not-found text instead of a title, which is
    /// why LoadNotificationSoundItems re-raises this after rebuilding the list.
    /// </summary>
    public string NotificationSoundStatusText => NotificationSoundItems.Count == 0
        ? T("未找到提示音文件")
        : T("当前提示音：") + SelectedNotificationSoundTitle;
    public bool IsChangeLoginPasswordDialogOpen
    {
        get => _isChangeLoginPasswordDialogOpen;
        private set => SetProperty(ref _isChangeLoginPasswordDialogOpen, value);
    }
    /// <summary>
    /// Only a real change re-queries SubmitChangeLoginPasswordCommand's CanExecute and refreshes
    /// the two properties computed from this flag. When SetProperty reports no change, all of that
    /// is skipped.
    /// </summary>
    public bool IsChangeLoginPasswordSubmitting
    {
        get => _isChangeLoginPasswordSubmitting;
        private set
        {
            if (!SetProperty(ref _isChangeLoginPasswordSubmitting, value))
            {
                return;
            }

            SubmitChangeLoginPasswordCommand.NotifyCanExecuteChanged();
            OnPropertyChanged(nameof(CanSubmitChangeLoginPassword));
            OnPropertyChanged(nameof(ChangeLoginPasswordSubmitText));
        }
    }
    /// <summary>
    /// A null from the binding is stored as an empty string, so the field never holds null. Any
    /// real change calls RefreshChangeLoginPasswordState; the New and Confirm properties below work
    /// the same way.
    /// </summary>
    public string ChangeLoginPasswordOld
    {
        get => _changeLoginPasswordOld;
        set
        {
            if (SetProperty(ref _changeLoginPasswordOld, value ?? string.Empty))
            {
                RefreshChangeLoginPasswordState();
            }
        }
    }
    public string ChangeLoginPasswordNew
    {
        get => _changeLoginPasswordNew;
        set
        {
            if (SetProperty(ref _changeLoginPasswordNew, value ?? string.Empty))
            {
                RefreshChangeLoginPasswordState();
            }
        }
    }
    public string ChangeLoginPasswordConfirm
    {
        get => _changeLoginPasswordConfirm;
        set
        {
            if (SetProperty(ref _changeLoginPasswordConfirm, value ?? string.Empty))
            {
                RefreshChangeLoginPasswordState();
            }
        }
    }
    public string ChangeLoginPasswordStatusText
    {
        get => _changeLoginPasswordStatusText;
        private set => SetProperty(ref _changeLoginPasswordStatusText, value);
    }
    /// <summary>
    /// True only while the dialog is open, no submission is running and all three fields are
    /// non-empty. For example, an empty confirmation field on its own keeps submission disabled.
    /// </summary>
    public bool CanSubmitChangeLoginPassword => IsChangeLoginPasswordDialogOpen &&
                                                !IsChangeLoginPasswordSubmitting &&
                                                !string.IsNullOrEmpty(ChangeLoginPasswordOld) &&
                                                !string.IsNullOrEmpty(ChangeLoginPasswordNew) &&
                                                !string.IsNullOrEmpty(ChangeLoginPasswordConfirm);
    public string ChangeLoginPasswordSubmitText => IsChangeLoginPasswordSubmitting ? T("正在修改") : T("修改密码");
    /// <summary>
    /// Changes feed both derived visibility and command states, because
    /// IsDeviceSettingsContentVisible, IsDeviceSessionsEmptyVisible and CanLoadMoreDeviceSessions
    /// all read this flag.
    /// </summary>
    public bool IsDeviceSettingsLoading
    {
        get => _isDeviceSettingsLoading;
        private set
        {
            if (SetProperty(ref _isDeviceSettingsLoading, value))
            {
                RefreshDeviceDerivedState();
                RefreshDeviceCommandStates();
            }
        }
    }
    /// <summary>
    /// Only the load-more caption and command states follow this flag; the content and empty views
    /// depend on IsDeviceSettingsLoading instead.
    /// </summary>
    public bool IsDeviceSessionLoadingMore
    {
        get => _isDeviceSessionLoadingMore;
        private set
        {
            if (SetProperty(ref _isDeviceSessionLoadingMore, value))
            {
                OnPropertyChanged(nameof(DeviceLoadMoreText));
                RefreshDeviceCommandStates();
            }
        }
    }
    /// <summary>
    /// One busy flag covers both bulk device actions, so both button captions switch to the
    /// processing text together and CanUseDeviceActions turns false.
    /// </summary>
    public bool IsDeviceActionBusy
    {
        get => _isDeviceActionBusy;
        private set
        {
            if (SetProperty(ref _isDeviceActionBusy, value))
            {
                OnPropertyChanged(nameof(DeviceTerminateOtherText));
                OnPropertyChanged(nameof(DeviceCleanupOldText));
                RefreshDeviceCommandStates();
            }
        }
    }
    public string DeviceSettingsStatusText
    {
        get => _deviceSettingsStatusText;
        private set => SetProperty(ref _deviceSettingsStatusText, value);
    }
    public string BlacklistStatusText
    {
        get => _blacklistStatusText;
        private set => SetProperty(ref _blacklistStatusText, value);
    }
    /// <summary>
    /// Mirrors IsDeviceSettingsLoading for the blacklist, because IsBlacklistContentVisible,
    /// IsBlacklistEmptyVisible and CanLoadMoreBlacklist read it.
    /// </summary>
    public bool IsBlacklistLoading
    {
        get => _isBlacklistLoading;
        private set
        {
            if (SetProperty(ref _isBlacklistLoading, value))
            {
                RefreshBlacklistDerivedState();
                RefreshBlacklistCommandStates();
            }
        }
    }
    /// <summary>
    /// Unlike the device load-more flag, this one also refreshes derived blacklist state, because
    /// CanLoadMoreBlacklist reads it.
    /// </summary>
    public bool IsBlacklistLoadingMore
    {
        get => _isBlacklistLoadingMore;
        private set
        {
            if (SetProperty(ref _isBlacklistLoadingMore, value))
            {
                OnPropertyChanged(nameof(BlacklistLoadMoreText));
                RefreshBlacklistDerivedState();
                RefreshBlacklistCommandStates();
            }
        }
    }
    /// <summary>
    /// A value of zero or below means auto-termination is off. Each of the four selection flags
    /// matches one exact day count, so a value such as 14 shows in the status text but selects no
    /// option.
    /// </summary>
    public int DeviceAutoTerminateKeepDays
    {
        get => _deviceAutoTerminateKeepDays;
        private set
        {
            if (SetProperty(ref _deviceAutoTerminateKeepDays, value))
            {
                OnPropertyChanged(nameof(DeviceAutoTerminateStatusText));
                OnPropertyChanged(nameof(IsDeviceAutoTerminate7Selected));
                OnPropertyChanged(nameof(IsDeviceAutoTerminate30Selected));
                OnPropertyChanged(nameof(IsDeviceAutoTerminate90Selected));
                OnPropertyChanged(nameof(IsDeviceAutoTerminate180Selected));
            }
        }
    }
    /// <summary>
    /// Worked example: 30 produces the keep text, the number 30 and the active-devices text joined
    /// by spaces, while 0 or -1 produces the off text.
    /// </summary>
    public string DeviceAutoTerminateStatusText => DeviceAutoTerminateKeepDays <= 0
        ? T("未开启")
        : $"{T("保留")} {DeviceAutoTerminateKeepDays} {T("天内活跃设备")}";
    public bool IsDeviceAutoTerminate7Selected => DeviceAutoTerminateKeepDays == 7;
    public bool IsDeviceAutoTerminate30Selected => DeviceAutoTerminateKeepDays == 30;
    public bool IsDeviceAutoTerminate90Selected => DeviceAutoTerminateKeepDays == 90;
    public bool IsDeviceAutoTerminate180Selected => DeviceAutoTerminateKeepDays == 180;
    public bool IsDeviceSettingsContentVisible => IsDeviceSettingsVisible && !IsDeviceSettingsLoading;
    public bool IsDeviceSessionsEmptyVisible => !IsDeviceSettingsLoading && DeviceSessionItems.Count == 0;
    /// <summary>
    /// More device sessions can be requested only when the last page reported more and neither an
    /// initial load nor a load-more is running.
    /// </summary>
    public bool CanLoadMoreDeviceSessions => _hasMoreDeviceSessions && !IsDeviceSessionLoadingMore && !IsDeviceSettingsLoading;
    public bool IsBlacklistContentVisible => IsBlacklistDrawerVisible && !IsBlacklistLoading;
    public bool IsBlacklistEmptyVisible => !IsBlacklistLoading && BlacklistItems.Count == 0;
    public bool CanLoadMoreBlacklist => _hasMoreBlacklist && !IsBlacklistLoadingMore && !IsBlacklistLoading;
    /// <summary>
    /// Needs both the host flag set by OpenBlacklistDrawer and the account-security section being
    /// shown, so leaving that section hides the drawer without clearing the flag.
    /// </summary>
    public bool IsBlacklistDrawerVisible => _isBlacklistDrawerHostVisible && IsAccountSecuritySettingsVisible;
    public double BlacklistDrawerOffset
    {
        get => _blacklistDrawerOffset;
        private set => SetProperty(ref _blacklistDrawerOffset, value);
    }
    public bool CanUseDeviceActions => !IsDeviceActionBusy;
    public string DeviceLoadMoreText => IsDeviceSessionLoadingMore ? T("正在加载") : T("加载更多设备");
    public string BlacklistLoadMoreText => IsBlacklistLoadingMore ? T("正在加载") : T("加载更多黑名单");
    public string DeviceTerminateOtherText => IsDeviceActionBusy ? T("处理中") : T("终止其他设备");
    public string DeviceCleanupOldText => IsDeviceActionBusy ? T("处理中") : T("清理旧会话");
    /// <summary>
    /// Maps FontFamilyMode to a two-entry index: exactly "alibaba" gives 1, and every other value,
    /// including null, gives 0.
    /// </summary>
    public int GeneralFontFamilyIndex
    {
        get => string.Equals(_clientSettings.FontFamilyMode, "alibaba", StringComparison.Ordinal) ? 1 : 0;
        set
        {
            // Indexes outside 0..1 and the current index are ignored. A real change rewrites
            // FontFamilyMode, reapplies the appearance at once and queues a save.
            if (value is < 0 or > 1 || value == GeneralFontFamilyIndex)
            {
                return;
            }

            _clientSettings.FontFamilyMode = value == 1
                ? "alibaba"
                : "system";
            ClientAppearanceManager.Apply(_clientSettings);
            OnPropertyChanged(nameof(GeneralFontFamilyIndex));
            QueueSaveClientSettings();
        }
    }
    /// <summary>
    /// Unknown modes show the standard label, but the IsGeneralFont flags compare exact strings, so
    /// an unknown mode shows that label with no option selected.
    /// </summary>
    public string GeneralFontSizeText => _clientSettings.FontSizeMode switch
    {
        "small" => T("小号"),
        "large" => T("大号"),
        "extra" => T("超大"),
        _ => T("标准")
    };
    /// <summary>
    /// Any language other than "zh-Hant" or "en" is shown as Simplified Chinese, and "English" is
    /// displayed untranslated.
    /// </summary>
    public string GeneralLanguageText => _clientSettings.Language switch
    {
        "zh-Hant" => T("繁體中文"),
        "en" => "English",
        _ => T("简体中文")
    };
    public bool IsGeneralLanguageSimplifiedSelected => string.Equals(_clientSettings.Language, "zh-Hans", StringComparison.Ordinal);
    public bool IsGeneralLanguageTraditionalSelected => string.Equals(_clientSettings.Language, "zh-Hant", StringComparison.Ordinal);
    public bool IsGeneralLanguageEnglishSelected => string.Equals(_clientSettings.Language, "en", StringComparison.Ordinal);
    public bool IsGeneralFontSmallSelected => string.Equals(_clientSettings.FontSizeMode, "small", StringComparison.Ordinal);
    public bool IsGeneralFontStandardSelected => string.Equals(_clientSettings.FontSizeMode, "standard", StringComparison.Ordinal);
    public bool IsGeneralFontLargeSelected => string.Equals(_clientSettings.FontSizeMode, "large", StringComparison.Ordinal);
    public bool IsGeneralFontExtraSelected => string.Equals(_clientSettings.FontSizeMode, "extra", StringComparison.Ordinal);
    /// <summary>
    /// Only "dark" shows the night-mode label; every other value, including an unknown one, shows
    /// follow-system.
    /// </summary>
    public string GeneralThemeModeText => string.Equals(_clientSettings.ThemeMode, "dark", StringComparison.Ordinal)
        ? T("夜间模式")
        : T("跟随系统");
    public bool IsGeneralThemeSystemSelected => string.Equals(_clientSettings.ThemeMode, "system", StringComparison.Ordinal);
    public bool IsGeneralThemeDarkSelected => string.Equals(_clientSettings.ThemeMode, "dark", StringComparison.Ordinal);
    /// <summary>
    /// Unknown colours display the blue label, while IsGeneralSkinBlueSelected matches only the
    /// exact string "blue".
    /// </summary>
    public string GeneralSkinColorText => _clientSettings.SkinColor switch
    {
        "red" => T("红色"),
        "orange" => T("橙色"),
        "purple" => T("紫色"),
        "yellow" => T("黄色"),
        "green" => T("绿色"),
        "pink" => T("粉色"),
        _ => T("蓝色")
    };
    public bool IsGeneralSkinRedSelected => string.Equals(_clientSettings.SkinColor, "red", StringComparison.Ordinal);
    public bool IsGeneralSkinBlueSelected => string.Equals(_clientSettings.SkinColor, "blue", StringComparison.Ordinal);
    public bool IsGeneralSkinOrangeSelected => string.Equals(_clientSettings.SkinColor, "orange", StringComparison.Ordinal);
    public bool IsGeneralSkinPurpleSelected => string.Equals(_clientSettings.SkinColor, "purple", StringComparison.Ordinal);
    public bool IsGeneralSkinYellowSelected => string.Equals(_clientSettings.SkinColor, "yellow", StringComparison.Ordinal);
    public bool IsGeneralSkinGreenSelected => string.Equals(_clientSettings.SkinColor, "green", StringComparison.Ordinal);
    public bool IsGeneralSkinPinkSelected => string.Equals(_clientSettings.SkinColor, "pink", StringComparison.Ordinal);
    /// <summary>
    /// Each storage busy flag notifies both storage commands, because both CanCalculateStorageUsage
    /// and CanClearStorageCache read both flags. The null-conditional calls allow for the commands
    /// not being assigned yet.
    /// </summary>
    public bool IsStorageUsageCalculating
    {
        get => _isStorageUsageCalculating;
        private set
        {
            if (SetProperty(ref _isStorageUsageCalculating, value))
            {
                OnPropertyChanged(nameof(CanCalculateStorageUsage));
                OnPropertyChanged(nameof(StorageCalculateText));
                CalculateStorageUsageCommand?.NotifyCanExecuteChanged();
                ClearStorageCacheCommand?.NotifyCanExecuteChanged();
            }
        }
    }
    public bool IsStorageCacheCleaning
    {
        get => _isStorageCacheCleaning;
        private set
        {
            if (SetProperty(ref _isStorageCacheCleaning, value))
            {
                OnPropertyChanged(nameof(CanClearStorageCache));
                OnPropertyChanged(nameof(StorageClearText));
                CalculateStorageUsageCommand?.NotifyCanExecuteChanged();
                ClearStorageCacheCommand?.NotifyCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// Both conditions block while either operation runs, so a calculation never overlaps a clear.
    /// </summary>
    public bool CanCalculateStorageUsage => !IsStorageUsageCalculating && !IsStorageCacheCleaning;
    public bool CanClearStorageCache => !IsStorageUsageCalculating && !IsStorageCacheCleaning;
    public string StorageStatusText
    {
        get => _storageStatusText;
        private set => SetProperty(ref _storageStatusText, value);
    }
    public string StorageTotalText
    {
        get => _storageTotalText;
        private set => SetProperty(ref _storageTotalText, value);
    }
    public string StorageResourceText
    {
        get => _storageResourceText;
        private set => SetProperty(ref _storageResourceText, value);
    }
    public string StorageMessageText
    {
        get => _storageMessageText;
        private set => SetProperty(ref _storageMessageText, value);
    }
    public string StorageCalculateText => IsStorageUsageCalculating ? T("计算中") : T("计算缓存大小");
    public string StorageClearText => IsStorageCacheCleaning ? T("清理中") : T("清理缓存");

    /// <summary>
    /// Returns a fixed list of six sections, each holding an identifier, a title, a description and
    /// SVG path data for its icon; the chat-appearance section has an empty description.
    /// </summary>
    private static IReadOnlyList<SettingsSectionItemViewModel> BuildSettingsSections()
    {
        return
        [
            new SettingsSectionItemViewModel(
                "messages-notifications",
                "消息与通知",
                "声音提醒、消息预览和系统通知",
                "M5 10 C5 7.8 6.8 6 9 6 H15 C17.2 6 19 7.8 19 10 V14 L21 17 H3 L5 14 V10 Z M10 20 H14"),
            new SettingsSectionItemViewModel(
                "privacy-security",
                "隐私与安全",
                "隐私权限、黑名单与安全策略",
                "M12 3 L19 6 V11 C19 15.4 16.2 18.8 12 21 C7.8 18.8 5 15.4 5 11 V6 L12 3 Z"),
            new SettingsSectionItemViewModel(
                "account-security",
                "账号与安全",
                "登录保护、密码与账号状态",
                "M12 12 C14.2 12 16 10.2 16 8 C16 5.8 14.2 4 12 4 C9.8 4 8 5.8 8 8 C8 10.2 9.8 12 12 12 Z M5 21 C5 17.1 8.1 14 12 14 C15.9 14 19 17.1 19 21"),
            new SettingsSectionItemViewModel(
                "devices",
                "设备",
                "登录设备和当前客户端信息",
                "M7 4 H17 C18.1 4 19 4.9 19 6 V18 C19 19.1 18.1 20 17 20 H7 C5.9 20 5 19.1 5 18 V6 C5 4.9 5.9 4 7 4 Z M10 17 H14"),
            new SettingsSectionItemViewModel(
                "chat-appearance",
                "聊天设置",
                "",
                "M4 4 H20 V16 H9 L4 21 Z"),
            new SettingsSectionItemViewModel(
                "general",
                "通用",
                "语言、存储和跨平台通用体验",
                "M5 5 H19 M5 12 H19 M5 19 H19"),
        ];
    }

    /// <summary>
    /// Routes every display text through ClientLanguageManager, so text read after a language
    /// change comes out in the newly applied language.
    /// </summary>
    private static string T(string key) => ClientLanguageManager.Translate(key);

    /// <summary>
    /// Language is applied before appearance, and the chat appearance is bound to the session's
    /// user. The sound list is built after the settings load because it looks up the saved sound
    /// file name in _clientSettings.
    /// </summary>
    private void InitializeSettings()
    {
        _clientSettings = _clientSettingsStore.Load();
        ClientLanguageManager.Apply(_clientSettings);
        ClientAppearanceManager.Apply(_clientSettings);
        ChatAppearanceManager.UseAccount(_session.UserId);
        LoadNotificationSoundItems();
        // GeneralFontFamilyIndex has no backing field and is computed from _clientSettings, so it
        // is raised explicitly once the loaded settings are in place.
        OnPropertyChanged(nameof(GeneralFontFamilyIndex));
        // Picks the first section when there is one. With an empty list, null is passed, and
        // SelectSettingsSection ignores it.
        SelectSettingsSection(SettingsSections.Count > 0 ? SettingsSections[0] : null);
        RefreshTotalUnreadBadge();
    }

    /// <summary>
    /// Rebuilds the sound list from the catalog and selects the item whose file name matches the
    /// saved one, ignoring case.
    /// </summary>
    private void LoadNotificationSoundItems()
    {
        NotificationSoundItems.Clear();
        foreach (var sound in NotificationSoundCatalog.Load())
        {
            var item = new NotificationSoundItemViewModel(sound.Title, sound.FileName, sound.FullPath);
            NotificationSoundItems.Add(item);
            if (string.Equals(sound.FileName, _clientSettings.NotificationSoundFileName, StringComparison.OrdinalIgnoreCase))
            {
                _selectedNotificationSoundItem = item;
            }
        }

        // If no item is selected after the loop, the first item is used and its file name is
        // written back to _clientSettings. With an empty catalog nothing is marked and the saved
        // file name is left untouched.
        _selectedNotificationSoundItem ??= NotificationSoundItems.Count > 0 ? NotificationSoundItems[0] : null;
        if (_selectedNotificationSoundItem is not null)
        {
            _selectedNotificationSoundItem.IsSelected = true;
            _clientSettings.NotificationSoundFileName = _selectedNotificationSoundItem.FileName;
        }

        OnPropertyChanged(nameof(NotificationSoundStatusText));
        OnPropertyChanged(nameof(SelectedNotificationSoundTitle));
    }

    /// <summary>
    /// Parameters that are not section items, including null, leave the current selection
    /// unchanged.
    /// </summary>
    private void SelectSettingsSection(object? parameter)
    {
        if (parameter is SettingsSectionItemViewModel item)
        {
            SelectedSettingsSection = item;
        }
    }

    /// <summary>
    /// The returned tasks are discarded, so each load runs without being awaited. The storage flag
    /// is set only after a successful calculation, so a failed calculation is tried again the next
    /// time this runs with the general section visible.
    /// </summary>
    private void EnsureSelectedSettingsSectionLoaded()
    {
        if (IsPrivacySecuritySettingsVisible && !_hasLoadedMyProfile)
        {
            _ = LoadMyProfileAsync(false);
        }

        if (IsDeviceSettingsVisible && !_hasLoadedDeviceSettings)
        {
            _ = LoadDeviceSettingsAsync(true, null);
        }

        if (IsGeneralSettingsVisible && !_hasCalculatedStorageUsage)
        {
            _ = CalculateStorageUsageAsync();
        }
    }

    /// <summary>
    /// The value is normalized to one of four sizes, with "standard" as the fallback. The early
    /// return means repeating the current choice neither reapplies the appearance nor saves.
    /// </summary>
    private void SelectGeneralFontSize(object? parameter)
    {
        var value = NormalizeGeneralOption(parameter, "standard", "small", "standard", "large", "extra");
        if (string.Equals(_clientSettings.FontSizeMode, value, StringComparison.Ordinal))
        {
            return;
        }

        _clientSettings.FontSizeMode = value;
        ClientAppearanceManager.Apply(_clientSettings);
        RefreshGeneralFontSizeState();
        QueueSaveClientSettings();
    }

    private void SelectGeneralLanguage(object? parameter)
    {
        // Unrecognized input becomes "zh-Hans", so a bad parameter switches to Simplified Chinese
        // rather than keeping the current language.
        var value = NormalizeGeneralLanguage(parameter);
        if (string.Equals(_clientSettings.Language, value, StringComparison.Ordinal))
        {
            return;
        }

        _clientSettings.Language = value;
        // The language must be applied before RefreshLocalizedClientText, because the properties
        // it raises are re-read through T() and need the new language to be active.
        ClientLanguageManager.Apply(_clientSettings);
        RefreshLocalizedClientText();
        QueueSaveClientSettings();
    }

    private void SelectGeneralThemeMode(object? parameter)
    {
        // For example, "Dark" becomes "dark" and "light" falls back to "system".
        var value = NormalizeGeneralOption(parameter, "system", "system", "dark");
        if (string.Equals(_clientSettings.ThemeMode, value, StringComparison.Ordinal))
        {
            return;
        }

        _clientSettings.ThemeMode = value;
        ClientAppearanceManager.Apply(_clientSettings);
        RefreshGeneralThemeState();
        QueueSaveClientSettings();
    }

    private void SelectGeneralSkinColor(object? parameter)
    {
        // Unknown colours fall back to "blue"; for example, " Pink " normalizes to "pink".
        var value = NormalizeGeneralOption(parameter, "blue", "red", "blue", "orange", "purple", "yellow", "green", "pink");
        if (string.Equals(_clientSettings.SkinColor, value, StringComparison.Ordinal))
        {
            return;
        }

        _clientSettings.SkinColor = value;
        ClientAppearanceManager.Apply(_clientSettings);
        RefreshGeneralSkinState();
        QueueSaveClientSettings();
    }

    /// <summary>
    /// The guard stops a second run while a calculation or clear is in progress. The busy flag is
    /// reset in finally so the buttons recover after an error. A failure goes to both the status
    /// text and a toast and leaves _hasCalculatedStorageUsage false.
    /// </summary>
    private async Task CalculateStorageUsageAsync()
    {
        if (!CanCalculateStorageUsage)
        {
            return;
        }

        IsStorageUsageCalculating = true;
        StorageStatusText = T("正在计算缓存占用");
        try
        {
            var usage = await _clientStorageUsageService.CalculateAsync(CancellationToken.None);
            ApplyStorageUsage(usage, T("缓存占用已更新"));
            _hasCalculatedStorageUsage = true;
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            StorageStatusText = message;
            _showToast(message);
        }
        finally
        {
            IsStorageUsageCalculating = false;
        }
    }

    /// <summary>
    /// Only opens the confirm dialog; ClearStorageCacheAsync runs as its confirm action.
    /// </summary>
    private void RequestClearStorageCache()
    {
        if (!CanClearStorageCache)
        {
            return;
        }

        ShowConfirmDialog(
            T("清理缓存"),
            T("将清理本机图片、视频、文件、贴纸缓存和本机聊天记录，不会删除服务器上的消息。"),
            T("清理"),
            ClearStorageCacheAsync);
    }

    /// <summary>
    /// The guard is checked again because confirmation can arrive after another storage operation
    /// has started. The steps run in order: resource cache, local messages for the session, then a
    /// recalculation so the totals show the cleared state. If an earlier step throws, the later
    /// steps are skipped and the error is reported.
    /// </summary>
    private async Task ClearStorageCacheAsync()
    {
        if (!CanClearStorageCache)
        {
            return;
        }

        IsStorageCacheCleaning = true;
        StorageStatusText = T("正在清理缓存");
        try
        {
            await _clientStorageUsageService.ClearResourceCacheAsync(CancellationToken.None);
            await _localMessageStore.ClearAllAsync(_session, CancellationToken.None);
            var usage = await _clientStorageUsageService.CalculateAsync(CancellationToken.None);
            ApplyStorageUsage(usage, T("缓存已清理"));
            _hasCalculatedStorageUsage = true;
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            StorageStatusText = message;
            _showToast(message);
        }
        finally
        {
            IsStorageCacheCleaning = false;
        }
    }

    /// <summary>
    /// Writes all three size texts before the status text, so the status message appears alongside
    /// the fresh figures.
    /// </summary>
    private void ApplyStorageUsage(ClientStorageUsageInfo usage, string statusText)
    {
        StorageTotalText = FormatStorageBytes(usage.TotalBytes);
        StorageResourceText = T("图片、视频、文件等资源：") + FormatStorageBytes(usage.ResourceBytes);
        StorageMessageText = T("本机聊天记录：") + FormatStorageBytes(usage.MessageBytes);
        StorageStatusText = statusText;
    }

    /// <summary>
    /// Negative counts are clamped to zero, and the value is divided by 1024 until it drops below
    /// 1024 or reaches TB. For example, 1023 gives "1023 B", 1536 gives "1.5 KB" and 5368709120
    /// gives "5 GB"; "0.##" drops trailing zeros.
    /// </summary>
    private static string FormatStorageBytes(long bytes)
    {
        bytes = Math.Max(0, bytes);
        string[] units = ["B", "KB", "MB", "GB", "TB"];
        double value = bytes;
        var unitIndex = 0;
        while (value >= 1024 && unitIndex < units.Length - 1)
        {
            value /= 1024;
            unitIndex++;
        }

        return unitIndex == 0
            ? $"{bytes} B"
            : $"{value:0.##} {units[unitIndex]}";
    }

    /// <summary>
    /// The parameter is trimmed and lower-cased before an exact match. For example, " Large "
    /// returns "large", while "huge" or null returns the fallback, so the supported values must be
    /// lower-case to ever match.
    /// </summary>
    private static string NormalizeGeneralOption(object? parameter, string fallback, params string[] supportedValues)
    {
        var value = (parameter?.ToString() ?? string.Empty).Trim().ToLowerInvariant();
        foreach (var supportedValue in supportedValues)
        {
            if (string.Equals(value, supportedValue, StringComparison.Ordinal))
            {
                return value;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Matches ignoring case but returns the canonical spelling: "EN" gives "en" and "ZH-HANT"
    /// gives "zh-Hant". Everything else, including empty input, gives "zh-Hans".
    /// </summary>
    private static string NormalizeGeneralLanguage(object? parameter)
    {
        var value = (parameter?.ToString() ?? string.Empty).Trim();
        if (string.Equals(value, "zh-Hant", StringComparison.OrdinalIgnoreCase))
        {
            return "zh-Hant";
        }

        if (string.Equals(value, "en", StringComparison.OrdinalIgnoreCase))
        {
            return "en";
        }

        return "zh-Hans";
    }

    private void RefreshGeneralLanguageState()
    {
        OnPropertyChanged(nameof(GeneralLanguageText));
        OnPropertyChanged(nameof(IsGeneralLanguageSimplifiedSelected));
        OnPropertyChanged(nameof(IsGeneralLanguageTraditionalSelected));
        OnPropertyChanged(nameof(IsGeneralLanguageEnglishSelected));
    }

    /// <summary>
    /// After a language switch, this re-raises the text properties across the shell that are
    /// computed through T(). It then rebuilds the sound list so the selected title and status
    /// recompute, and asks each menu, section and contact tab item to refresh its own text.
    /// </summary>
    private void RefreshLocalizedClientText()
    {
        RefreshGeneralLanguageState();
        RefreshGeneralFontSizeState();
        RefreshGeneralThemeState();
        RefreshGeneralSkinState();
        OnPropertyChanged(nameof(DeviceAutoTerminateStatusText));
        OnPropertyChanged(nameof(DeviceLoadMoreText));
        OnPropertyChanged(nameof(DeviceTerminateOtherText));
        OnPropertyChanged(nameof(DeviceCleanupOldText));
        OnPropertyChanged(nameof(StorageCalculateText));
        OnPropertyChanged(nameof(StorageClearText));
        OnPropertyChanged(nameof(SelectedCreateGroupMemberCountText));
        OnPropertyChanged(nameof(SelectedAddGroupMemberCountText));
        OnPropertyChanged(nameof(SelectedRemoveGroupMemberCountText));
        OnPropertyChanged(nameof(TransferTitleText));
        OnPropertyChanged(nameof(TransferTargetSubtitleText));
        OnPropertyChanged(nameof(TransferSubmitText));
        OnPropertyChanged(nameof(ChangeLoginPasswordSubmitText));
        OnPropertyChanged(nameof(GroupCardProfileGroupIdText));
        OnPropertyChanged(nameof(GroupCardProfileName));
        OnPropertyChanged(nameof(GroupCardProfileActionText));
        OnPropertyChanged(nameof(PeerDetailDrawerTitle));
        OnPropertyChanged(nameof(PeerDetailGroupIdText));
        OnPropertyChanged(nameof(MemberProfileUserIdText));
        OnPropertyChanged(nameof(MemberProfileName));
        OnPropertyChanged(nameof(ShellTopConnectionStatusText));
        OnPropertyChanged(nameof(ConversationListTitleText));
        OnPropertyChanged(nameof(ComposerWatermark));
        OnPropertyChanged(nameof(ConversationStatusText));
        OnPropertyChanged(nameof(MessageStatusText));
        OnPropertyChanged(nameof(ContactStatusText));
        OnPropertyChanged(nameof(ContactDetailStatusText));
        OnPropertyChanged(nameof(FriendSearchStatusText));
        OnPropertyChanged(nameof(GroupQrDescriptionText));
        OnPropertyChanged(nameof(GroupMembersStatusText));
        OnPropertyChanged(nameof(ConfirmDialogConfirmText));
        OnPropertyChanged(nameof(SelectedSettingsSectionTitle));
        OnPropertyChanged(nameof(SelectedSettingsSectionDescription));
        OnPropertyChanged(nameof(EndpointButtonText));
        OnPropertyChanged(nameof(ApplyEndpointButtonText));
        OnPropertyChanged(nameof(SwitchEndpointButtonText));
        LoadNotificationSoundItems();
        foreach (var item in MenuItems)
        {
            item.RefreshLocalization();
        }

        foreach (var section in SettingsSections)
        {
            section.RefreshLocalization();
        }

        foreach (var tab in ContactTabs)
        {
            tab.RefreshLocalization();
        }
    }

    private void RefreshGeneralFontSizeState()
    {
        OnPropertyChanged(nameof(GeneralFontSizeText));
        OnPropertyChanged(nameof(IsGeneralFontSmallSelected));
        OnPropertyChanged(nameof(IsGeneralFontStandardSelected));
        OnPropertyChanged(nameof(IsGeneralFontLargeSelected));
        OnPropertyChanged(nameof(IsGeneralFontExtraSelected));
    }

    private void RefreshGeneralThemeState()
    {
        OnPropertyChanged(nameof(GeneralThemeModeText));
        OnPropertyChanged(nameof(IsGeneralThemeSystemSelected));
        OnPropertyChanged(nameof(IsGeneralThemeDarkSelected));
    }

    private void RefreshGeneralSkinState()
    {
        OnPropertyChanged(nameof(GeneralSkinColorText));
        OnPropertyChanged(nameof(IsGeneralSkinRedSelected));
        OnPropertyChanged(nameof(IsGeneralSkinBlueSelected));
        OnPropertyChanged(nameof(IsGeneralSkinOrangeSelected));
        OnPropertyChanged(nameof(IsGeneralSkinPurpleSelected));
        OnPropertyChanged(nameof(IsGeneralSkinYellowSelected));
        OnPropertyChanged(nameof(IsGeneralSkinGreenSelected));
        OnPropertyChanged(nameof(IsGeneralSkinPinkSelected));
    }

    /// <summary>
    /// Opens the drawer only from the account-security section, because IsBlacklistDrawerVisible
    /// also requires that section.
    /// </summary>
    private async void OpenBlacklistDrawer()
    {
        if (!IsAccountSecuritySettingsVisible)
        {
            return;
        }

        _isBlacklistDrawerHostVisible = true;
        _isBlacklistDrawerOpen = true;
        OnPropertyChanged(nameof(IsBlacklistDrawerVisible));
        RefreshBlacklistDerivedState();
        // The drawer starts at an offset of PeerDetailDrawerWidth and is set to 0 only after
        // Task.Yield. This way the view first receives the displaced position and then the final
        // one on a later continuation.
        BlacklistDrawerOffset = PeerDetailDrawerWidth;
        // The blacklist is loaded at most until it succeeds once, and never while a load is
        // already running. The task is discarded so that opening the drawer is not delayed.
        if (!_hasLoadedBlacklist && !IsBlacklistLoading)
        {
            _ = LoadBlacklistAsync(true);
        }

        await Task.Yield();
        // If the drawer was closed during the yield, the offset is left where the close put it
        // instead of being snapped back to 0.
        if (!_isBlacklistDrawerOpen)
        {
            return;
        }

        BlacklistDrawerOffset = 0;
    }
}
