/*
 * Drives the blacklist drawer, the list of logged-in devices and its actions, the change-password
 * dialog, the choice of notification sound and the alerts for incoming messages. Service calls run
 * with awaits, and state changes are pushed back onto the Avalonia UI thread through
 * Dispatcher.UIThread.InvokeAsync or Post. A reload of the blacklist, and every device load,
 * replaces a shared CancellationTokenSource field, so a newer load makes an older one drop its
 * result. Fetched pages pass through ApplyBlacklistPage or ApplyDeviceSessionPage, which update
 * the page, total and has-more fields and then raise property and command notifications.
 * Incoming-message alerts stay blocked until the realtime connection is ready and the first
 * conversation load has finished, and also during a silence window that both events push forward.
 */
using System.Collections.Concurrent;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Slides the drawer out by setting its offset to the drawer width, waits one animation
    /// duration, and only then hides the host. It does nothing when the host is already hidden.
    /// </summary>
    private async void CloseBlacklistDrawer()
    {
        if (!_isBlacklistDrawerHostVisible)
        {
            return;
        }

        _isBlacklistDrawerOpen = false;
        BlacklistDrawerOffset = PeerDetailDrawerWidth;

        await Task.Delay(PeerDetailDrawerAnimationDuration);
        // The drawer may have been reopened during the delay. Without this check, that reopened
        // drawer would be hidden by this older close.
        if (_isBlacklistDrawerOpen)
        {
            return;
        }

        _isBlacklistDrawerHostVisible = false;
        OnPropertyChanged(nameof(IsBlacklistDrawerVisible));
        RefreshBlacklistDerivedState();
    }

    /// <summary>
    /// With reset true, loading restarts from page 1 under a fresh cancellation source. With reset
    /// false, it fetches the next page with CancellationToken.None, so a load-more call cannot be
    /// cancelled. Pages hold 50 entries; for example, after page 2 has loaded, a load-more asks for
    /// page 3.
    /// </summary>
    private async Task LoadBlacklistAsync(bool reset)
    {
        if (!reset && !CanLoadMoreBlacklist)
        {
            return;
        }

        CancellationTokenSource? cts = null;
        var token = CancellationToken.None;
        // Math.Max keeps the request at page 1 or higher; when _blacklistPage is still 0, this
        // yields page 1.
        var pageNumber = reset ? 1 : Math.Max(1, _blacklistPage + 1);

        if (reset)
        {
            // Cancelling the previous reload flips its token, so its page is dropped below and its
            // OperationCanceledException is swallowed rather than reported.
            _blacklistCts?.Cancel();
            _blacklistCts?.Dispose();
            cts = new CancellationTokenSource();
            _blacklistCts = cts;
            token = cts.Token;
        }

        // List state is cleared on the UI thread before the request, so bound views never see a
        // half-reset list.
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (reset)
            {
                IsBlacklistLoading = true;
                _blacklistPage = 1;
                _blacklistTotal = 0;
                _hasMoreBlacklist = false;
                BlacklistItems.Clear();
                BlacklistStatusText = T("正在同步黑名单");
            }
            else
            {
                IsBlacklistLoadingMore = true;
            }

            RefreshBlacklistDerivedState();
        });

        try
        {
            var page = await _friendService.GetBlacklistPageAsync(_session, pageNumber, 50, token);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // A page fetched by a reload that has since been replaced is thrown away, so it
                // cannot overwrite the newer list.
                if (token.IsCancellationRequested)
                {
                    return;
                }

                ApplyBlacklistPage(page, reset);
                _hasLoadedBlacklist = true;
                BlacklistStatusText = BuildBlacklistStatusText();
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Failures are shown both in the drawer status line and as a toast. A cancellation
            // caused by the token is not treated as a failure.
            var message = FormatExceptionMessage(ex);
            await Dispatcher.UIThread.InvokeAsync(() => BlacklistStatusText = message);
            _showToast(message);
        }
        finally
        {
            if (reset)
            {
                // Only the load that still owns the field disposes it and clears the spinner. A
                // replaced load leaves the newer load's source and loading flag alone.
                if (ReferenceEquals(_blacklistCts, cts))
                {
                    _blacklistCts?.Dispose();
                    _blacklistCts = null;
                    await Dispatcher.UIThread.InvokeAsync(() => IsBlacklistLoading = false);
                }
            }
            else
            {
                await Dispatcher.UIThread.InvokeAsync(() => IsBlacklistLoadingMore = false);
            }
        }
    }

    /// <summary>
    /// Merges a page into the list, skipping blank ids and ids already present. Ids are trimmed and
    /// compared without regard to case, so an incoming " AB12" is skipped when "ab12" is already
    /// listed.
    /// </summary>
    private void ApplyBlacklistPage(FriendPage page, bool reset)
    {
        if (reset)
        {
            BlacklistItems.Clear();
        }

        var existingIds = new HashSet<string>(
            BlacklistItems
                .Select(x => x.FriendId)
                .Where(x => !string.IsNullOrWhiteSpace(x)),
            StringComparer.OrdinalIgnoreCase);

        foreach (var friend in page.Friends)
        {
            var id = (friend.FriendId ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(id) || existingIds.Contains(id))
            {
                continue;
            }

            BlacklistItems.Add(new BlacklistFriendItemViewModel(friend, _session.ApiBaseUrl));
            // Recording each added id also removes duplicates that appear within the same page.
            existingIds.Add(id);
        }

        // A page number of zero or less from the server keeps the current page number, and a
        // negative total is stored as 0.
        _blacklistPage = page.PageInfo.Page > 0 ? page.PageInfo.Page : _blacklistPage;
        _blacklistTotal = Math.Max(0, page.PageInfo.Total);
        _hasMoreBlacklist = page.HasMore;
        RefreshBlacklistDerivedState();
        RefreshBlacklistCommandStates();
    }

    /// <summary>
    /// Three outcomes: an empty list gets the "none" text, an unknown total (0 or less) reports
    /// only the loaded count, and otherwise both the total and the loaded count are shown, for
    /// example 120 in total with 50 loaded.
    /// </summary>
    private string BuildBlacklistStatusText()
    {
        if (BlacklistItems.Count == 0)
        {
            return T("暂无黑名单");
        }

        if (_blacklistTotal <= 0)
        {
            return $"{T("已加载")} {BlacklistItems.Count} {T("人")}";
        }

        return $"{T("共")} {_blacklistTotal} {T("人")}，{T("已加载")} {BlacklistItems.Count} {T("人")}";
    }

    /// <summary>
    /// These computed properties read the drawer and paging fields, so bindings must be told to
    /// re-read them after any change to those fields.
    /// </summary>
    private void RefreshBlacklistDerivedState()
    {
        OnPropertyChanged(nameof(IsBlacklistDrawerVisible));
        OnPropertyChanged(nameof(IsBlacklistContentVisible));
        OnPropertyChanged(nameof(IsBlacklistEmptyVisible));
        OnPropertyChanged(nameof(CanLoadMoreBlacklist));
        OnPropertyChanged(nameof(BlacklistLoadMoreText));
    }

    /// <summary>
    /// NotifyCanExecuteChanged must run on the UI thread. When called from elsewhere, the method
    /// re-posts itself to the dispatcher and returns.
    /// </summary>
    private void RefreshBlacklistCommandStates()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshBlacklistCommandStates);
            return;
        }

        RefreshBlacklistCommand?.NotifyCanExecuteChanged();
        LoadMoreBlacklistCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Opens a conversation from the blacklist entry, passing the fixed value 1 along with the
    /// entry's id, name, avatar, mute and pin state. It then starts closing the drawer without
    /// awaiting it.
    /// </summary>
    private void OpenBlacklistConversation(object? parameter)
    {
        if (parameter is not BlacklistFriendItemViewModel friend)
        {
            return;
        }

        OpenConversationFromContact(
            1,
            friend.FriendId,
            friend.Name,
            friend.AvatarUrl,
            friend.AvatarText,
            friend.IsMuted,
            friend.IsPinned);

        CloseBlacklistDrawer();
    }

    /// <summary>
    /// Every call, reset or not, replaces the cancellation source. It fetches the keep-days setting
    /// and device page 1 (20 per page) together, and always applies the result as a reset, so the
    /// list is replaced by page 1. The reset argument only decides whether the list is cleared and
    /// a spinner shown first. successStatusOverride keeps an action's result text as the final
    /// status.
    /// </summary>
    private async Task LoadDeviceSettingsAsync(bool reset, string? successStatusOverride = null)
    {
        _deviceSettingsCts?.Cancel();
        _deviceSettingsCts?.Dispose();
        var cts = new CancellationTokenSource();
        _deviceSettingsCts = cts;
        var token = cts.Token;

        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            // A non-reset refresh writes false here, so it runs without the loading spinner.
            IsDeviceSettingsLoading = reset;
            if (reset)
            {
                _deviceSessionPage = 1;
                _deviceSessionTotal = 0;
                _hasMoreDeviceSessions = false;
                DeviceSessionItems.Clear();
                RefreshDeviceDerivedState();
                DeviceSettingsStatusText = T("正在同步登录设备");
            }
        });

        try
        {
            var keepDaysTask = _deviceSessionService.GetAutoTerminateKeepDaysAsync(_session, token);
            var devicesTask = _deviceSessionService.GetDevicesPageAsync(_session, 1, 20, token);
            // Both requests run at the same time. If either one fails, WhenAll throws and the
            // catch below reports it.
            await System.Threading.Tasks.Task.WhenAll(keepDaysTask, devicesTask);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Reading Result does not block here, because WhenAll has already completed both
                // tasks successfully.
                DeviceAutoTerminateKeepDays = keepDaysTask.Result;
                ApplyDeviceSessionPage(devicesTask.Result, reset: true);
                _hasLoadedDeviceSettings = true;
                DeviceSettingsStatusText = string.IsNullOrWhiteSpace(successStatusOverride)
                    ? BuildDeviceSettingsStatusText()
                    : successStatusOverride;
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            await Dispatcher.UIThread.InvokeAsync(() => DeviceSettingsStatusText = message);
            _showToast(message);
        }
        finally
        {
            // The same ownership check as in the blacklist load applies: only the latest load
            // disposes the source and clears the spinner.
            if (ReferenceEquals(_deviceSettingsCts, cts))
            {
                _deviceSettingsCts.Dispose();
                _deviceSettingsCts = null;
                await Dispatcher.UIThread.InvokeAsync(() => IsDeviceSettingsLoading = false);
            }
        }
    }

    /// <summary>
    /// Appends the page after _deviceSessionPage with CancellationToken.None. A device load that
    /// starts in the meantime does not cancel this request.
    /// </summary>
    private async Task LoadMoreDeviceSessionsAsync()
    {
        if (!CanLoadMoreDeviceSessions)
        {
            return;
        }

        IsDeviceSessionLoadingMore = true;
        try
        {
            var page = await _deviceSessionService.GetDevicesPageAsync(_session, _deviceSessionPage + 1, 20, CancellationToken.None);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                ApplyDeviceSessionPage(page, reset: false);
                DeviceSettingsStatusText = BuildDeviceSettingsStatusText();
            });
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            DeviceSettingsStatusText = message;
            _showToast(message);
        }
        finally
        {
            await Dispatcher.UIThread.InvokeAsync(() => IsDeviceSessionLoadingMore = false);
        }
    }

    /// <summary>
    /// The command parameter is parsed from its ToString text, so either a string "30" or an int 30
    /// gives 30. Null, non-numeric input or a busy state is silently ignored.
    /// </summary>
    private void SetDeviceAutoTerminate(object? parameter)
    {
        if (parameter is null || IsDeviceActionBusy)
        {
            return;
        }

        if (!int.TryParse(parameter.ToString(), out var keepDays))
        {
            return;
        }

        _ = SetDeviceAutoTerminateAsync(keepDays);
    }

    private async Task SetDeviceAutoTerminateAsync(int keepDays)
    {
        // Only 7, 30, 90 or 180 days are accepted, and any other number returns without feedback.
        // The busy check is repeated because this method can also be called directly.
        if (keepDays is not (7 or 30 or 90 or 180) || IsDeviceActionBusy)
        {
            return;
        }

        IsDeviceActionBusy = true;
        try
        {
            // The value the service returns is what gets stored and displayed, which is not
            // necessarily the number that was requested.
            var keepDaysResult = await _deviceSessionService.UpdateAutoTerminateKeepDaysAsync(_session, keepDays, CancellationToken.None);
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DeviceAutoTerminateKeepDays = keepDaysResult;
                DeviceSettingsStatusText = $"{T("已设置为保留")} {DeviceAutoTerminateKeepDays} {T("天内活跃设备")}";
            });
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            DeviceSettingsStatusText = message;
            _showToast(message);
        }
        finally
        {
            IsDeviceActionBusy = false;
        }
    }

    /// <summary>
    /// Hands CleanupOldDeviceSessionsAsync to the confirm dialog as its action, so nothing is
    /// cleaned up by this call itself.
    /// </summary>
    private void RequestCleanupOldDeviceSessions()
    {
        if (!CanUseDeviceActions)
        {
            return;
        }

        ShowConfirmDialog(
            T("清理旧会话"),
            T("将按照当前保留天数清理超期登录设备，不影响当前设备。"),
            T("清理"),
            CleanupOldDeviceSessionsAsync);
    }

    /// <summary>
    /// Reports how many devices were removed, takes the keep-days value from the response, and then
    /// starts a non-reset reload that carries the result text, so the status line still shows the
    /// result after the list refreshes.
    /// </summary>
    private async Task CleanupOldDeviceSessionsAsync()
    {
        IsDeviceActionBusy = true;
        try
        {
            var result = await _deviceSessionService.CleanupOldDevicesAsync(_session, CancellationToken.None);
            var resultText = result.TerminatedCount > 0
                ? $"{T("已清理")} {result.TerminatedCount} {T("台旧设备")}"
                : T("没有需要清理的旧设备");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DeviceAutoTerminateKeepDays = result.KeepDays;
                DeviceSettingsStatusText = resultText;
                // Busy is cleared on the UI thread before the reload starts, so the device actions
                // are enabled again while it runs.
                IsDeviceActionBusy = false;
            });
            // The reload is started and not awaited, so its errors are handled inside
            // LoadDeviceSettingsAsync rather than by this catch.
            _ = LoadDeviceSettingsAsync(reset: false, successStatusOverride: resultText);
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            DeviceSettingsStatusText = message;
            _showToast(message);
        }
        finally
        {
            IsDeviceActionBusy = false;
        }
    }

    private void RequestTerminateOtherDevices()
    {
        if (!CanUseDeviceActions)
        {
            return;
        }

        ShowConfirmDialog(
            T("终止其他设备"),
            T("除当前设备外，其他已登录设备会被退出登录。"),
            T("终止"),
            TerminateOtherDevicesAsync);
    }

    /// <summary>
    /// Follows the same pattern as the cleanup: a count above 0 gives a "terminated N devices"
    /// text, 0 gives the "nothing to terminate" text, and then a background reload keeps that text
    /// as its status.
    /// </summary>
    private async Task TerminateOtherDevicesAsync()
    {
        IsDeviceActionBusy = true;
        try
        {
            var count = await _deviceSessionService.TerminateOtherDevicesAsync(_session, CancellationToken.None);
            var resultText = count > 0
                ? $"{T("已终止")} {count} {T("台设备")}"
                : T("没有其他在线设备需要终止");
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                DeviceSettingsStatusText = resultText;
                IsDeviceActionBusy = false;
            });
            _ = LoadDeviceSettingsAsync(reset: false, successStatusOverride: resultText);
        }
        catch (Exception ex)
        {
            var message = FormatExceptionMessage(ex);
            DeviceSettingsStatusText = message;
            _showToast(message);
        }
        finally
        {
            IsDeviceActionBusy = false;
        }
    }

    /// <summary>
    /// Unlike the blacklist, device entries are added without removing duplicates; a reset clears
    /// the list first. Page and total are handled the same way as for the blacklist.
    /// </summary>
    private void ApplyDeviceSessionPage(DeviceSessionPage page, bool reset)
    {
        if (reset)
        {
            DeviceSessionItems.Clear();
        }

        foreach (var device in page.Devices)
        {
            DeviceSessionItems.Add(new DeviceSessionItemViewModel(device));
        }

        _deviceSessionPage = page.PageInfo.Page > 0 ? page.PageInfo.Page : _deviceSessionPage;
        _deviceSessionTotal = Math.Max(0, page.PageInfo.Total);
        _hasMoreDeviceSessions = page.HasMore;
        RefreshDeviceDerivedState();
        RefreshDeviceCommandStates();
    }

    /// <summary>
    /// Uses the same three cases as the blacklist status text, but counted in devices.
    /// </summary>
    private string BuildDeviceSettingsStatusText()
    {
        if (DeviceSessionItems.Count == 0)
        {
            return T("暂无登录设备");
        }

        if (_deviceSessionTotal <= 0)
        {
            return $"{T("已加载")} {DeviceSessionItems.Count} {T("台设备")}";
        }

        return $"{T("共")} {_deviceSessionTotal} {T("台设备")}，{T("已加载")} {DeviceSessionItems.Count} {T("台")}";
    }

    private void RefreshDeviceDerivedState()
    {
        OnPropertyChanged(nameof(IsDeviceSettingsContentVisible));
        OnPropertyChanged(nameof(IsDeviceSessionsEmptyVisible));
        OnPropertyChanged(nameof(CanLoadMoreDeviceSessions));
        OnPropertyChanged(nameof(CanUseDeviceActions));
    }

    /// <summary>
    /// Re-posts itself to the UI thread when needed, then re-evaluates all four device commands.
    /// </summary>
    private void RefreshDeviceCommandStates()
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(RefreshDeviceCommandStates);
            return;
        }

        RefreshDeviceSettingsCommand?.NotifyCanExecuteChanged();
        LoadMoreDeviceSessionsCommand?.NotifyCanExecuteChanged();
        CleanupOldDeviceSessionsCommand?.NotifyCanExecuteChanged();
        TerminateOtherDevicesCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The form is reset before the dialog opens, so earlier input or errors never show up again.
    /// </summary>
    private void OpenChangeLoginPasswordDialog()
    {
        ResetChangeLoginPasswordForm();
        IsChangeLoginPasswordDialogOpen = true;
        RefreshChangeLoginPasswordState();
    }

    /// <summary>
    /// Closing is refused while a submit is in flight, so the form cannot be cleared under a
    /// running request.
    /// </summary>
    public void CloseChangeLoginPasswordDialog()
    {
        if (IsChangeLoginPasswordSubmitting)
        {
            return;
        }

        IsChangeLoginPasswordDialogOpen = false;
        ResetChangeLoginPasswordForm();
    }

    /// <summary>
    /// After validation, the service changes the password. On success, the callback gets the
    /// session and the old password, the dialog closes, the form resets, and a forced logout is
    /// requested.
    /// </summary>
    private async Task SubmitChangeLoginPasswordAsync()
    {
        if (!ValidateChangeLoginPasswordForm())
        {
            return;
        }

        IsChangeLoginPasswordSubmitting = true;
        ChangeLoginPasswordStatusText = T("正在修改登录密码");
        try
        {
            var oldPassword = ChangeLoginPasswordOld!;
            await _userService.ChangeLoginPasswordAsync(_session, oldPassword, ChangeLoginPasswordNew!, CancellationToken.None);
            _loginPasswordChanged(_session, oldPassword);
            IsChangeLoginPasswordDialogOpen = false;
            ResetChangeLoginPasswordForm();

            // Interlocked.Exchange sets the flag to 1 and returns the previous value. If it was
            // already 1, no second logout request is raised.
            if (Interlocked.Exchange(ref _authKickHandled, 1) == 0)
            {
                _forcedLogoutRequested(T("登录状态已失效"), T("登录密码已修改，请重新登录。"));
            }
        }
        catch (Exception ex)
        {
            // A failure keeps the dialog open and shows the message inside it; no toast is shown.
            ChangeLoginPasswordStatusText = FormatExceptionMessage(ex);
        }
        finally
        {
            IsChangeLoginPasswordSubmitting = false;
        }
    }

    /// <summary>
    /// Rules are checked in order, and the first one that fails sets the status text. Equality is
    /// ordinal, so "Abc123" and "abc123" count as different passwords.
    /// </summary>
    private bool ValidateChangeLoginPasswordForm()
    {
        if (!IsPasswordLengthValid(ChangeLoginPasswordOld))
        {
            ChangeLoginPasswordStatusText = T("当前密码长度必须在 6-32 个字符之间");
            return false;
        }

        if (!IsPasswordLengthValid(ChangeLoginPasswordNew))
        {
            ChangeLoginPasswordStatusText = T("新密码长度必须在 6-32 个字符之间");
            return false;
        }

        if (!string.Equals(ChangeLoginPasswordNew, ChangeLoginPasswordConfirm, StringComparison.Ordinal))
        {
            ChangeLoginPasswordStatusText = T("两次输入的新密码不一致");
            return false;
        }

        if (string.Equals(ChangeLoginPasswordOld, ChangeLoginPasswordNew, StringComparison.Ordinal))
        {
            ChangeLoginPasswordStatusText = T("新旧密码不能相同");
            return false;
        }

        return true;
    }

    private void ResetChangeLoginPasswordForm()
    {
        ChangeLoginPasswordOld = string.Empty;
        ChangeLoginPasswordNew = string.Empty;
        ChangeLoginPasswordConfirm = string.Empty;
        ChangeLoginPasswordStatusText = T("请输入当前密码，并设置新的登录密码");
    }

    private void RefreshChangeLoginPasswordState()
    {
        OnPropertyChanged(nameof(CanSubmitChangeLoginPassword));
        SubmitChangeLoginPasswordCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Counts UTF-16 characters, inclusive of both ends: 5 characters fails, while 6 and 32 pass.
    /// </summary>
    private static bool IsPasswordLengthValid(string password)
    {
        var length = password.Length;
        return length is >= 6 and <= 32;
    }

    /// <summary>
    /// Unmarks the previous choice, marks the new one, stores its file name in the client settings
    /// and queues a delayed save.
    /// </summary>
    private void SelectNotificationSound(object? parameter)
    {
        if (parameter is not NotificationSoundItemViewModel item)
        {
            return;
        }

        if (_selectedNotificationSoundItem is not null)
        {
            _selectedNotificationSoundItem.IsSelected = false;
        }

        _selectedNotificationSoundItem = item;
        _selectedNotificationSoundItem.IsSelected = true;
        _clientSettings.NotificationSoundFileName = item.FileName;
        OnPropertyChanged(nameof(NotificationSoundStatusText));
        OnPropertyChanged(nameof(SelectedNotificationSoundTitle));
        QueueSaveClientSettings();
    }

    /// <summary>
    /// Without an item parameter, the current selection is previewed instead; with neither, nothing
    /// plays.
    /// </summary>
    private void PreviewNotificationSound(object? parameter)
    {
        var item = parameter as NotificationSoundItemViewModel ?? _selectedNotificationSoundItem;
        if (item is null)
        {
            return;
        }

        _notificationSoundPlayer.Play(item.FullPath);
    }

    private void OpenSystemNotificationSettings(object? parameter)
    {
        _ = SystemNotificationService.OpenPermissionSettingsAsync();
    }

    /// <summary>
    /// Debounces saves. Each call bumps the version number, and the delayed task saves only if no
    /// newer call came within 220 ms. For example, three quick calls give versions 1, 2 and 3; the
    /// tasks for 1 and 2 see 3 and return, so only one save runs.
    /// </summary>
    private void QueueSaveClientSettings()
    {
        var version = Interlocked.Increment(ref _settingsSaveVersion);

        _ = Task.Run(async () =>
        {
            await Task.Delay(220);
            if (version != _settingsSaveVersion)
            {
                return;
            }

            await _clientSettingsStore.SaveAsync(_clientSettings);
        });
    }

    /// <summary>
    /// The badge is 0 until the first conversation load completes, or whenever the badge setting is
    /// off. Otherwise it is the total unread count (negative values count as 0) plus the channel
    /// unread count, capped at int.MaxValue. For example, -3 and 4 give 4.
    /// </summary>
    private void RefreshTotalUnreadBadge()
    {
        var showTotal = _isInitialConversationLoadCompleted && _clientSettings.ShowUnreadBadge
            ? (int)Math.Min(int.MaxValue, Math.Max(0L, _totalUnreadCount) + _channelUnreadCount)
            : 0;
        GetMessageMenuItem()?.SetBadge(showTotal);
        ApplicationBadgeChanged?.Invoke(this, showTotal);
    }

    /// <summary>
    /// Marks the connection online and starts outbox replay. If the first conversation load is
    /// still pending, alerts are silenced for at least 5 more seconds.
    /// </summary>
    private void MarkRealtimeConnectionReady()
    {
        _isRealtimeConnectionReady = true;
        SetShellTopConnectionState(ShellTopConnectionState.Online);
        StartOutboxReplay();
        if (!_isInitialConversationLoadCompleted)
        {
            // MaxUtc only ever extends the silence window, so a longer window that is already set
            // is never shortened.
            _notificationSilentUntilUtc = MaxUtc(_notificationSilentUntilUtc, DateTimeOffset.UtcNow.AddSeconds(5));
        }
    }

    /// <summary>
    /// The first call sets the flag and silences alerts for at least 2 more seconds. Later calls
    /// only refresh the badge.
    /// </summary>
    private void MarkInitialConversationLoadCompleted()
    {
        if (_isInitialConversationLoadCompleted)
        {
            RefreshTotalUnreadBadge();
            return;
        }

        _isInitialConversationLoadCompleted = true;
        _notificationSilentUntilUtc = MaxUtc(_notificationSilentUntilUtc, DateTimeOffset.UtcNow.AddSeconds(2));
        RefreshTotalUnreadBadge();
    }

    /// <summary>
    /// No alert is given for revoked messages, own messages, messages outside the time window, or
    /// muted conversations. When ChatType is 2, the title uses the conversation name; otherwise the
    /// sender nickname comes first. Both fall back to the fixed title.
    /// </summary>
    private void NotifyIncomingMessage(HistoryMessageItem message)
    {
        if (message.IsRevoked
            || IsOwnMessage(message)
            || !CanDispatchIncomingNotification(message.SendTimestamp))
        {
            return;
        }

        var conversation = FindConversationForMessage(message);
        if (conversation?.IsMuted == true)
        {
            return;
        }

        var title = message.ChatType == 2
            ? FirstNonEmpty(conversation?.Name ?? string.Empty, "IMPC")
            : FirstNonEmpty(message.FromNickname, conversation?.Name ?? string.Empty, "IMPC");
        var preview = BuildConversationPreview(message);
        DispatchIncomingNotification(title, preview);
    }

    /// <summary>
    /// The sender counts as the current user when the ids match by ordinal comparison; such
    /// messages are skipped, as are muted conversations.
    /// </summary>
    private void NotifyIncomingGroupMessage(GroupMessageNotification notification, ConversationItemViewModel? conversation)
    {
        if (string.Equals(notification.FromUserId, _session.UserId, StringComparison.Ordinal)
            || conversation?.IsMuted == true
            || !CanDispatchIncomingNotification(notification.SendTimestamp))
        {
            return;
        }

        var title = FirstNonEmpty(conversation?.Name ?? string.Empty, T("群聊消息"));
        var preview = BuildConversationPreview(notification);
        DispatchIncomingNotification(title, preview);
    }

    /// <summary>
    /// The sound plays whenever sound reminders are on, even if system notifications are off. The
    /// notification body is either the preview or the configured prompt text.
    /// </summary>
    private void DispatchIncomingNotification(string title, string preview)
    {
        if (_clientSettings.IsSoundReminderEnabled)
        {
            var soundPath = NotificationSoundCatalog.ResolveSoundPath(_clientSettings.NotificationSoundFileName);
            _notificationSoundPlayer.Play(soundPath);
        }

        if (!_clientSettings.SystemNotificationsEnabled)
        {
            return;
        }

        var body = _clientSettings.ShowMessagePreview
            ? FirstNonEmpty(preview, _clientSettings.NotificationPromptText)
            : _clientSettings.NotificationPromptText;
        _ = SystemNotificationService.ShowAsync(title, body);
    }

    /// <summary>
    /// Nothing is dispatched until the connection is ready, the first load is done and the silence
    /// window has passed. A timestamp of 0 or less is let through. Otherwise it is read as Unix
    /// seconds and must fall between now minus the fresh window and now plus the future tolerance.
    /// </summary>
    private bool CanDispatchIncomingNotification(long sendTimestamp)
    {
        if (!_isRealtimeConnectionReady
            || !_isInitialConversationLoadCompleted
            || DateTimeOffset.UtcNow < _notificationSilentUntilUtc)
        {
            return false;
        }

        if (sendTimestamp <= 0)
        {
            return true;
        }

        try
        {
            var sentAt = DateTimeOffset.FromUnixTimeSeconds(sendTimestamp);
            var now = DateTimeOffset.UtcNow;
            return sentAt >= now - OnlineNotificationFreshWindow
                   && sentAt <= now + OnlineNotificationFutureTolerance;
        }
        catch
        {
            // FromUnixTimeSeconds throws for values outside the DateTimeOffset range, and such
            // timestamps are rejected.
            return false;
        }
    }

    /// <summary>
    /// Compares the two values as UTC instants and returns the later one unchanged, including its
    /// offset.
    /// </summary>
    private static DateTimeOffset MaxUtc(DateTimeOffset left, DateTimeOffset right)
    {
        return left.UtcDateTime >= right.UtcDateTime ? left : right;
    }

    /// <summary>
    /// Marshals the call to the UI thread and skips unchanged states. Otherwise it raises every
    /// text, brush and overlay property that depends on the connection state.
    /// </summary>
    private void SetShellTopConnectionState(ShellTopConnectionState state)
    {
        if (!Dispatcher.UIThread.CheckAccess())
        {
            Dispatcher.UIThread.Post(() => SetShellTopConnectionState(state));
            return;
        }

        if (_shellTopConnectionState == state)
        {
            return;
        }

        _shellTopConnectionState = state;
        OnPropertyChanged(nameof(ShellTopConnectionStatusText));
        OnPropertyChanged(nameof(ConversationListTitleText));
        OnPropertyChanged(nameof(ShellTopConnectionBackgroundBrush));
        OnPropertyChanged(nameof(ShellTopConnectionBorderBrush));
        OnPropertyChanged(nameof(ShellTopConnectionDotBrush));
        OnPropertyChanged(nameof(ShellTopConnectionForegroundBrush));
        OnPropertyChanged(nameof(IsEndpointMaintenanceOverlayVisible));
    }

    public void SetComposerTextSelectionActive(bool isActive)
    {
        IsComposerTextSelectionActive = isActive;
    }

    private CancellationToken ShellLifetimeToken => _shellLifetimeCts.Token;

    private bool IsCurrentGroupManager =>
        _chatGroupRole is 2 or 3;
}
