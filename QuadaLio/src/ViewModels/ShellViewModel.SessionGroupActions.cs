/*
 * Manages conversation folders ("session groups") and the settings page state in the shell view
 * model. Group records fetched from the session service sit in `_sessionGroups`, while
 * `SessionGroupItems` holds their view models. `RebuildSessionGroupTabs` recreates those view
 * models from the records and carries over each group's loaded conversations, paging and expansion
 * by id. Create, rename and delete first call the service, then force a reload, then rebuild on
 * the UI thread. While a dialog save or a delete is in flight, `IsSessionGroupActionBusy` holds
 * the dialog open and disables the manage commands. The settings half maps the selected section to
 * visibility flags and writes client-setting changes straight into `_clientSettings` before
 * queuing a save.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using QuadaLio.Appearance;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Sessions;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Works like an accordion. Collapsing a group cancels the shared conversation-load token,
    /// whichever group started that load, and clears the selection if that group was selected.
    /// Expanding a group collapses every other group, selects this one, and starts a first-page
    /// load only if its conversations were never loaded.
    /// </summary>
    private void ToggleSessionGroupExpansion(object? parameter)
    {
        if (parameter is not SessionGroupItemViewModel group) return;
        if (group.IsExpanded)
        {
            // The token is cancelled before the flags change, so a load still running cannot
            // finish and refill a group the user just collapsed.
            _sessionGroupConversationLoadCts?.Cancel();
            group.IsExpanded = false;
            group.IsLoadingConversations = false;
            if (ReferenceEquals(SelectedSessionGroup, group))
            {
                SelectedSessionGroup = null;
                IsSessionGroupConversationLoading = false;
            }
            RefreshSessionGroupPageState();
            return;
        }

        foreach (var item in SessionGroupItems)
        {
            if (ReferenceEquals(item, group)) continue;
            item.IsExpanded = false;
            item.IsLoadingConversations = false;
        }

        SelectedSessionGroup = group;
        group.IsExpanded = true;
        RefreshSessionGroupPageState();
        // A group that already has loaded conversations keeps its cached list when expanded here.
        // Opening from navigation reloads instead.
        if (!group.HasLoadedConversations)
            _ = LoadSessionGroupConversationsAsync(group, resetPage: true);
    }

    /// <summary>
    /// Keeps one view model per session. If the main list already holds a conversation with the
    /// same cache key, that instance is reused and refreshed from the group's copy. Otherwise the
    /// group's own instance is added to `Conversations`, its key is registered, its latest seq is
    /// remembered and it is moved into place.
    /// </summary>
    private void OpenSessionGroupConversation(object? parameter)
    {
        if (parameter is not ConversationItemViewModel sourceConversation) return;

        var sessionKey = GetConversationCacheKey(sourceConversation);
        var existing = FindConversationByIdentity(sessionKey);
        var conversation = existing ?? sourceConversation;
        if (existing is null)
        {
            ApplySessionGroupBindingToConversation(conversation);
            Conversations.Add(conversation);
            _loadedConversationKeys.Add(sessionKey);
            RememberConversationKnownSeq(sessionKey, conversation.LatestSeq);
            RepositionConversation(conversation);
            RefreshConversationState();
        }
        else if (!ReferenceEquals(existing, sourceConversation))
        {
            existing.ApplyProfileSnapshot(
                sourceConversation.Name,
                sourceConversation.AvatarText,
                sourceConversation.AvatarUrl);
            existing.ApplySessionSnapshot(
                sourceConversation.LastMessage,
                sourceConversation.Time,
                sourceConversation.LatestTimestamp,
                sourceConversation.UnreadCount,
                sourceConversation.HighlightedMentions,
                sourceConversation.LatestSeq);
            existing.CopyGameSummaryFrom(sourceConversation);
            existing.PreserveMentionReminderFrom(sourceConversation);
            existing.ApplySessionState(sourceConversation.IsMuted, sourceConversation.IsPinned);
            ApplySessionGroupBindingToConversation(existing);
        }

        // Switches to the groups page only when it is not already showing, then opens the
        // conversation there.
        if (!IsSessionGroupsPageVisible)
            SelectedMenuItem = SessionGroupsMenuItem;
        SelectedConversation = conversation;
    }

    /// <summary>
    /// The groups page is fetched on the first expansion only. Later toggles skip the fetch once
    /// `_hasLoadedSessionGroupsPage` is set.
    /// </summary>
    private void ToggleSessionGroupNavigation()
    {
        IsSessionGroupNavExpanded = !IsSessionGroupNavExpanded;
        if (IsSessionGroupNavExpanded && !_hasLoadedSessionGroupsPage)
            LoadSessionGroupsPageAsync(false);
    }

    /// <summary>
    /// Leaves exactly this group expanded and selected. The open conversation is closed when its
    /// SessionGroupId does not match this group's id ordinally, so a chat from another folder does
    /// not stay in view.
    /// </summary>
    private void OpenSessionGroupFromNavigation(object? parameter)
    {
        if (parameter is not SessionGroupItemViewModel group) return;
        IsSessionGroupNavExpanded = true;
        SelectedMenuItem = SessionGroupsMenuItem;
        foreach (var item in SessionGroupItems)
            item.IsExpanded = ReferenceEquals(item, group);
        var shouldCloseCurrentConversation =
            SelectedConversation is not null &&
            !string.Equals(SelectedConversation.SessionGroupId, group.Id, StringComparison.Ordinal);
        SelectedSessionGroup = group;
        if (shouldCloseCurrentConversation)
            CloseCurrentConversation();
        RefreshSessionGroupPageState();
        // Reloaded on each opening: a move made while another folder was selected left this
        // folder's loaded list stale.
        _ = LoadSessionGroupConversationsAsync(group, resetPage: true);
    }

    /// <summary>
    /// A null `_editingSessionGroup` puts `SubmitSessionGroupDialogAsync` into create mode. The
    /// name starts empty and no group stays selected.
    /// </summary>
    private void OpenSessionGroupCreateDialog()
    {
        SelectedMenuItem = SessionGroupsMenuItem;
        SelectedSessionGroup = null;
        _editingSessionGroup = null;
        SessionGroupDialogTitle = T("新建分组");
        SessionGroupDialogSubtitle = T("给常用会话建立一个清晰的入口");
        SessionGroupDialogName = string.Empty;
        IsSessionGroupDialogOpen = true;
        RefreshSessionGroupCommands();
    }

    /// <summary>
    /// Takes the group from the command parameter, or falls back to the selected group. Groups with
    /// CanManage false are ignored. Setting `_editingSessionGroup` switches submit into rename
    /// mode, and the current name is prefilled.
    /// </summary>
    private void OpenSessionGroupRenameDialog(object? parameter)
    {
        var group = ResolveSessionGroupParameter(parameter) ?? SelectedSessionGroup;
        if (group is not { CanManage: true }) return;
        SelectedSessionGroup = group;
        _editingSessionGroup = group;
        SessionGroupDialogTitle = T("重命名分组");
        SessionGroupDialogSubtitle = T("修改后会同步到当前账号的会话分组");
        SessionGroupDialogName = group.Name;
        IsSessionGroupDialogOpen = true;
        RefreshSessionGroupCommands();
    }

    /// <summary>
    /// Refuses to close while a save or delete is running, so the editing target is not cleared in
    /// the middle of a submit.
    /// </summary>
    private void CloseSessionGroupDialog()
    {
        if (IsSessionGroupActionBusy) return;
        IsSessionGroupDialogOpen = false;
        _editingSessionGroup = null;
        SessionGroupDialogName = string.Empty;
    }

    /// <summary>
    /// The editing target is read into a local before any await, so the mode cannot change
    /// mid-call. Service calls use `CancellationToken.None` and cannot be cancelled. On success the
    /// dialog closes, the group list is force-reloaded and rebuilt around the saved id, only that
    /// group is expanded, and its first page is loaded. Any exception becomes a toast, and the busy
    /// flag is cleared in `finally` on every path.
    /// </summary>
    private async Task SubmitSessionGroupDialogAsync()
    {
        if (!CanSubmitSessionGroupDialog) return;
        var name = SessionGroupDialogName.Trim();
        var editing = _editingSessionGroup;
        IsSessionGroupActionBusy = true;
        try
        {
            SessionGroupItem saved;
            if (editing is null)
            {
                // A new group goes after the current last one. For existing sorts 0, 10 and 30 it
                // gets 40. The first group ever created gets 0.
                var sort = _sessionGroups.Count == 0
                    ? 0
                    : _sessionGroups.Max(group => group.Sort) + 10;
                saved = await _sessionService.CreateSessionGroupAsync(
                    _session,
                    name,
                    sort,
                    CancellationToken.None);
            }
            else
            {
                // Renaming sends the group's existing Sort, so the group keeps its position.
                saved = await _sessionService.UpdateSessionGroupAsync(
                    _session,
                    editing.Id,
                    name,
                    editing.Sort,
                    CancellationToken.None);
            }

            IsSessionGroupDialogOpen = false;
            _editingSessionGroup = null;
            // The loaded flag is reset alongside `forceReload`, so
            // `EnsureSessionGroupsLoadedAsync` does not treat the earlier list as current.
            _sessionGroupsLoaded = false;
            await EnsureSessionGroupsLoadedAsync(forceReload: true, showErrors: false);
            // Assigned inside the UI-thread delegate and read after the await. It stays null if
            // the saved id is missing from the reloaded list, and then no conversation load
            // starts.
            SessionGroupItemViewModel? savedGroup = null;
            await RunOnUiThreadAsync(() =>
            {
                RebuildSessionGroupTabs(saved.Id);
                savedGroup = SelectSessionGroupById(saved.Id);
                if (savedGroup is not null)
                {
                    foreach (var group in SessionGroupItems)
                        group.IsExpanded = ReferenceEquals(group, savedGroup);
                }
                RefreshSessionGroupPageState();
            });
            if (savedGroup is not null)
                await LoadSessionGroupConversationsAsync(savedGroup, resetPage: true);
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsSessionGroupActionBusy = false;
        }
    }

    /// <summary>
    /// Deletion runs only from the confirm dialog's callback. The lambda captures this group, so
    /// changing the selection before confirming does not change which group is deleted.
    /// </summary>
    private void RequestDeleteSessionGroup(object? parameter)
    {
        var group = ResolveSessionGroupParameter(parameter) ?? SelectedSessionGroup;
        if (group is not { CanManage: true }) return;
        ShowConfirmDialog(
            T("删除分组"),
            string.Format(T("确定删除“{0}”分组吗？会话不会被删除。"), group.Name),
            T("删除"),
            () => DeleteSelectedSessionGroupAsync(group));
    }

    /// <summary>
    /// CanManage is checked again because the callback runs later than the request. After the
    /// delete, the selection is cleared before the rebuild. With an empty preferred id, the rebuild
    /// then selects the first still-expanded group, or none.
    /// </summary>
    private async Task DeleteSelectedSessionGroupAsync(SessionGroupItemViewModel group)
    {
        if (!group.CanManage) return;
        IsSessionGroupActionBusy = true;
        try
        {
            await _sessionService.DeleteSessionGroupAsync(_session, group.Id, CancellationToken.None);
            _sessionGroupsLoaded = false;
            await EnsureSessionGroupsLoadedAsync(forceReload: true, showErrors: false);
            await RunOnUiThreadAsync(() =>
            {
                SelectedSessionGroup = null;
                RebuildSessionGroupTabs(string.Empty);
                RefreshSessionGroupPageState();
            });
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsSessionGroupActionBusy = false;
        }
    }

    /// <summary>
    /// The target id is the preferred id when it is non-blank, otherwise the current selection. Old
    /// per-group state is snapshotted by id before the collection is cleared. Each new view model
    /// gets back its conversations, loaded flag, has-more flag and page by matching id. A group not
    /// seen before starts not loaded on page 1.
    /// </summary>
    private void RebuildSessionGroupTabs(string preferredGroupId)
    {
        var targetId = !string.IsNullOrWhiteSpace(preferredGroupId)
            ? preferredGroupId
            : SelectedSessionGroup?.Id ?? string.Empty;
        // Expansion is recorded by id because every old view model is replaced below.
        var expandedIds = SessionGroupItems
            .Where(item => item.IsExpanded)
            .Select(item => item.Id)
            .ToHashSet(StringComparer.Ordinal);
        // ToDictionary throws on a repeated Id, so SessionGroupItems must keep unique ids, which
        // the dedupe below provides. ToArray copies each list before Clear discards the old items.
        var oldConversationsByGroup = SessionGroupItems
            .ToDictionary(item => item.Id, item => item.Conversations.ToArray(), StringComparer.Ordinal);
        var oldLoadedStateByGroup = SessionGroupItems
            .ToDictionary(item => item.Id, item => item.HasLoadedConversations, StringComparer.Ordinal);
        var oldHasMoreByGroup = SessionGroupItems
            .ToDictionary(item => item.Id, item => item.HasMoreConversations, StringComparer.Ordinal);
        var oldPageByGroup = SessionGroupItems
            .ToDictionary(item => item.Id, item => item.ConversationPage, StringComparer.Ordinal);
        SessionGroupItems.Clear();
        // Duplicate ids keep their first record. Ordering is by Sort, then by name ignoring case.
        // For example, (10,"b"), (10,"A") and (0,"c") come out as c, A, b.
        foreach (var group in _sessionGroups
                     .GroupBy(item => item.Id, StringComparer.Ordinal)
                     .Select(group => group.First())
                     .OrderBy(group => group.Sort)
                     .ThenBy(group => group.Name, StringComparer.OrdinalIgnoreCase))
        {
            var item = new SessionGroupItemViewModel(
                group.Id,
                group.Name,
                group.Sort,
                group.SessionCount,
                group.UnreadCount,
                false);
            if (oldConversationsByGroup.TryGetValue(item.Id, out var oldConversations))
            {
                foreach (var conversation in oldConversations)
                    item.Conversations.Add(conversation);
                item.RefreshConversationState();
            }
            item.HasLoadedConversations = oldLoadedStateByGroup.TryGetValue(item.Id, out var loaded) && loaded;
            item.HasMoreConversations = oldHasMoreByGroup.TryGetValue(item.Id, out var hasMore) && hasMore;
            item.ConversationPage = oldPageByGroup.TryGetValue(item.Id, out var page) ? page : 1;
            // A group is expanded if it was expanded before the rebuild or if it is the target, so
            // the target opens without collapsing the others.
            item.IsExpanded = expandedIds.Contains(item.Id) || string.Equals(item.Id, targetId, StringComparison.Ordinal);
            SessionGroupItems.Add(item);
        }

        // With a target id, selection goes to that group, or to null if the id vanished. Without
        // one, it goes to the first expanded group.
        var selected = !string.IsNullOrWhiteSpace(targetId)
            ? SessionGroupItems.FirstOrDefault(group => string.Equals(group.Id, targetId, StringComparison.Ordinal))
            : SessionGroupItems.FirstOrDefault(group => group.IsExpanded);
        SelectedSessionGroup = selected;
        RefreshSessionGroupSummaries();
    }

    /// <summary>
    /// An unknown id sets the selection to null and returns null.
    /// </summary>
    private SessionGroupItemViewModel? SelectSessionGroupById(string groupId)
    {
        SelectedSessionGroup = SessionGroupItems.FirstOrDefault(group => string.Equals(group.Id, groupId, StringComparison.Ordinal));
        return SelectedSessionGroup;
    }

    /// <summary>
    /// Name and sort come from the remote record. Counts come from local conversations when any
    /// exist, and from the remote record otherwise. A group with no remote record keeps its own
    /// name and sort and uses the local counts, which are zero when empty. The dirty flag is
    /// cleared even when there are no groups.
    /// </summary>
    private void RefreshSessionGroupSummaries()
    {
        _conversationGroupsDirty = false;
        if (SessionGroupItems.Count == 0)
            return;

        foreach (var item in SessionGroupItems)
        {
            var remoteGroup = _sessionGroups.FirstOrDefault(group => string.Equals(group.Id, item.Id, StringComparison.Ordinal));
            var localSummary = BuildSessionGroupLocalSummary(item);
            if (remoteGroup is not null)
            {
                item.ApplySummary(
                    remoteGroup.Name,
                    remoteGroup.Sort,
                    localSummary.HasLocalConversations ? localSummary.SessionCount : remoteGroup.SessionCount,
                    localSummary.HasLocalConversations ? localSummary.UnreadCount : remoteGroup.UnreadCount);
            }
            else
            {
                item.ApplySummary(item.Name, item.Sort, localSummary.SessionCount, localSummary.UnreadCount);
            }
        }

        RefreshSelectedSessionGroupConversationMembership();
        RefreshSessionGroupPageState();
    }

    /// <summary>
    /// Merges main-list conversations and the group's loaded conversations that carry this group's
    /// id, keyed by cache key. A session found in both lists counts once, and the group's copy
    /// replaces the main-list entry. Unread sums UnreadCount only where HasUnread is set. For
    /// example, A (3 unread) in both lists plus B (2 unread) gives a count of 2 and an unread total
    /// of 5, using the group copy's figure for A.
    /// </summary>
    private SessionGroupLocalSummary BuildSessionGroupLocalSummary(SessionGroupItemViewModel group)
    {
        var conversationsByKey = new Dictionary<string, ConversationItemViewModel>(StringComparer.Ordinal);
        foreach (var conversation in Conversations.Where(conversation =>
                     string.Equals(conversation.SessionGroupId, group.Id, StringComparison.Ordinal)))
        {
            conversationsByKey[GetConversationCacheKey(conversation)] = conversation;
        }

        foreach (var conversation in group.Conversations.Where(conversation =>
                     string.Equals(conversation.SessionGroupId, group.Id, StringComparison.Ordinal)))
        {
            conversationsByKey[GetConversationCacheKey(conversation)] = conversation;
        }

        // An empty result reports HasLocalConversations false, so the caller falls back to the
        // server counts.
        if (conversationsByKey.Count == 0)
            return SessionGroupLocalSummary.Empty;

        var unreadCount = conversationsByKey.Values.Sum(conversation => conversation.HasUnread ? conversation.UnreadCount : 0);
        return new SessionGroupLocalSummary(conversationsByKey.Count, unreadCount, HasLocalConversations: true);
    }

    /// <summary>
    /// Runs only for a selected group whose conversations were loaded. It drops entries whose
    /// SessionGroupId no longer matches and appends main-list conversations now tagged with this
    /// group. The key set is taken before the removals and is not updated while appending.
    /// </summary>
    private void RefreshSelectedSessionGroupConversationMembership()
    {
        if (SelectedSessionGroup is null || !SelectedSessionGroup.HasLoadedConversations)
            return;

        var existingKeys = SelectedSessionGroup.Conversations
            .Select(GetConversationCacheKey)
            .ToHashSet(StringComparer.Ordinal);

        // Iterates backwards so each RemoveAt leaves the indexes still to visit unchanged.
        for (var index = SelectedSessionGroup.Conversations.Count - 1; index >= 0; index--)
        {
            if (!string.Equals(SelectedSessionGroup.Conversations[index].SessionGroupId, SelectedSessionGroup.Id, StringComparison.Ordinal))
                SelectedSessionGroup.Conversations.RemoveAt(index);
        }

        foreach (var conversation in Conversations.Where(conversation =>
                     string.Equals(conversation.SessionGroupId, SelectedSessionGroup.Id, StringComparison.Ordinal)))
        {
            if (existingKeys.Contains(GetConversationCacheKey(conversation)))
                continue;
            // This catches a second main-list conversation with a key appended earlier in this
            // loop, which `existingKeys` does not contain.
            if (FindSessionGroupConversationIndex(SelectedSessionGroup, GetConversationCacheKey(conversation)) >= 0)
                continue;
            SelectedSessionGroup.Conversations.Add(conversation);
        }

        SelectedSessionGroup.RefreshConversationState();
    }

    /// <summary>
    /// Linear scan by cache key with ordinal comparison. It returns -1 when the key is absent.
    /// </summary>
    private static int FindSessionGroupConversationIndex(SessionGroupItemViewModel group, string key)
    {
        for (var index = 0; index < group.Conversations.Count; index++)
        {
            if (string.Equals(GetConversationCacheKey(group.Conversations[index]), key, StringComparison.Ordinal))
                return index;
        }
        return -1;
    }

    /// <summary>
    /// These properties are computed, so bindings only refresh when each one is raised by name. The
    /// command refresh re-evaluates can-execute after selection or busy state changes.
    /// </summary>
    private void RefreshSessionGroupPageState()
    {
        OnPropertyChanged(nameof(HasSessionGroups));
        OnPropertyChanged(nameof(IsSessionGroupNavRootActive));
        OnPropertyChanged(nameof(SessionGroupNavUnreadCount));
        OnPropertyChanged(nameof(HasSessionGroupNavUnread));
        OnPropertyChanged(nameof(SessionGroupNavUnreadText));
        OnPropertyChanged(nameof(IsSessionGroupWelcomeVisible));
        OnPropertyChanged(nameof(IsSessionGroupContentVisible));
        OnPropertyChanged(nameof(HasSessionGroupConversations));
        OnPropertyChanged(nameof(IsSessionGroupConversationEmptyVisible));
        OnPropertyChanged(nameof(IsSessionGroupListEmptyVisible));
        OnPropertyChanged(nameof(IsSessionGroupManageActionsVisible));
        OnPropertyChanged(nameof(CanManageSelectedSessionGroup));
        OnPropertyChanged(nameof(CanSubmitSessionGroupDialog));
        OnPropertyChanged(nameof(SelectedSessionGroupTitle));
        OnPropertyChanged(nameof(SelectedSessionGroupSubtitle));
        OnPropertyChanged(nameof(SelectedSessionGroupEmptyText));
        OnPropertyChanged(nameof(IsMoreSessionGroupConversationsVisible));
        RefreshSessionGroupCommands();
    }

    /// <summary>
    /// Only a SessionGroupItemViewModel passes. Any other parameter, including null, gives null, so
    /// callers fall back to the selected group.
    /// </summary>
    private SessionGroupItemViewModel? ResolveSessionGroupParameter(object? parameter)
    {
        return parameter as SessionGroupItemViewModel;
    }

    /// <summary>
    /// Used as can-execute for rename and delete. The target group must be manageable and no group
    /// action may be running.
    /// </summary>
    private bool CanManageSessionGroupParameter(object? parameter)
    {
        return (ResolveSessionGroupParameter(parameter) ?? SelectedSessionGroup) is { CanManage: true }
            && !IsSessionGroupActionBusy;
    }

    private void RefreshSessionGroupCommands()
    {
        OpenRenameSessionGroupDialogCommand.NotifyCanExecuteChanged();
        DeleteSessionGroupCommand.NotifyCanExecuteChanged();
        SubmitSessionGroupDialogCommand.NotifyCanExecuteChanged();
    }

    public VersionUpdateViewModel Updates { get; set; }
    public ObservableCollection<SettingsSectionItemViewModel> SettingsSections { get; } = new();
    public ObservableCollection<NotificationSoundItemViewModel> NotificationSoundItems { get; } = new();
    public ObservableCollection<DeviceSessionItemViewModel> DeviceSessionItems { get; } = new();
    public ObservableCollection<BlacklistFriendItemViewModel> BlacklistItems { get; } = new();
    public RelayCommand SelectSettingsSectionCommand { get; }
    public RelayCommand SelectNotificationSoundCommand { get; }
    public RelayCommand PreviewNotificationSoundCommand { get; }
    public RelayCommand OpenSystemNotificationSettingsCommand { get; }
    public RelayCommand OpenChangeLoginPasswordDialogCommand { get; }
    public RelayCommand CloseChangeLoginPasswordDialogCommand { get; }
    public AsyncRelayCommand SubmitChangeLoginPasswordCommand { get; }
    /// <summary>
    /// These start as `null!` and are assigned through the private setter inside this class.
    /// Reading one before that assignment returns null.
    /// </summary>
    public AsyncRelayCommand RefreshDeviceSettingsCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadMoreDeviceSessionsCommand { get; private set; } = null!;
    public AsyncRelayCommand RefreshBlacklistCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadMoreBlacklistCommand { get; private set; } = null!;
    public RelayCommand OpenBlacklistDrawerCommand { get; private set; } = null!;
    public RelayCommand CloseBlacklistDrawerCommand { get; private set; } = null!;
    public RelayCommand OpenBlacklistConversationCommand { get; private set; } = null!;
    public RelayCommand SetDeviceAutoTerminateCommand { get; private set; } = null!;
    public RelayCommand CleanupOldDeviceSessionsCommand { get; private set; } = null!;
    public RelayCommand TerminateOtherDevicesCommand { get; private set; } = null!;
    public RelayCommand SelectGeneralFontSizeCommand { get; private set; } = null!;
    public RelayCommand SelectGeneralThemeModeCommand { get; private set; } = null!;
    public RelayCommand SelectGeneralSkinColorCommand { get; private set; } = null!;
    public RelayCommand SelectGeneralLanguageCommand { get; private set; } = null!;
    public AsyncRelayCommand CalculateStorageUsageCommand { get; private set; } = null!;
    public RelayCommand ClearStorageCacheCommand { get; private set; } = null!;

    public event EventHandler<int>? ApplicationBadgeChanged;

    /// <summary>
    /// The old item is deselected before comparing. When the value actually changes, the new item
    /// is marked selected and every section-visibility flag is raised. The blacklist drawer is
    /// closed once account security is no longer shown, and the section's data is loaded.
    /// </summary>
    public SettingsSectionItemViewModel? SelectedSettingsSection
    {
        get => _selectedSettingsSection;
        private set
        {
            if (_selectedSettingsSection is not null)
                _selectedSettingsSection.IsSelected = false;
            if (SetProperty(ref _selectedSettingsSection, value))
            {
                if (_selectedSettingsSection is not null)
                    _selectedSettingsSection.IsSelected = true;
                OnPropertyChanged(nameof(IsMessageNotificationSettingsVisible));
                OnPropertyChanged(nameof(IsPrivacySecuritySettingsVisible));
                OnPropertyChanged(nameof(IsAccountSecuritySettingsVisible));
                OnPropertyChanged(nameof(IsDeviceSettingsVisible));
                OnPropertyChanged(nameof(IsGeneralSettingsVisible));
                OnPropertyChanged(nameof(IsChatAppearanceSettingsVisible));
                OnPropertyChanged(nameof(IsSettingsBlankSectionVisible));
                RefreshBlacklistDerivedState();
                OnPropertyChanged(nameof(IsBlacklistDrawerVisible));
                // The drawer belongs to the account-security section, so leaving that section
                // closes the drawer if it is still hosted.
                if (!IsAccountSecuritySettingsVisible && _isBlacklistDrawerHostVisible)
                    CloseBlacklistDrawer();
                OnPropertyChanged(nameof(SelectedSettingsSectionTitle));
                OnPropertyChanged(nameof(SelectedSettingsSectionDescription));
                EnsureSelectedSettingsSectionLoaded();
            }
        }
    }

    /// <summary>
    /// Each flag compares the selected section's Id with a fixed string. Distinct ids mean at most
    /// one flag is true, and none is true when nothing is selected.
    /// </summary>
    public bool IsSettingsPageVisible => SelectedMenuItem?.Id == "settings";
    public bool IsMessageNotificationSettingsVisible => SelectedSettingsSection?.Id == "messages-notifications";
    public bool IsPrivacySecuritySettingsVisible => SelectedSettingsSection?.Id == "privacy-security";
    public bool IsAccountSecuritySettingsVisible => SelectedSettingsSection?.Id == "account-security";
    public bool IsDeviceSettingsVisible => SelectedSettingsSection?.Id == "devices";
    public bool IsGeneralSettingsVisible => SelectedSettingsSection?.Id == "general";
    public bool IsChatAppearanceSettingsVisible => SelectedSettingsSection?.Id == "chat-appearance";
    public string ChatAppearanceUserId => _session.UserId;

    /// <summary>
    /// A picture from disk becomes this account's chat wallpaper, copied beside its appearance
    /// file under a fresh name (ApplyAsync then removes the previous photo); null goes back to the
    /// default background.
    /// </summary>
    public async Task SetChatWallpaperAsync(string? photoPath)
    {
        // Starts from the current appearance with the default background, so a null path resets to
        // default and keeps the other settings.
        var settings = ChatAppearanceManager.Current with { Background = "default" };
        if (photoPath is not null)
        {
            // "N" formats the Guid as 32 hex digits without hyphens, and the source extension is
            // kept. For example, a.jpg becomes the new name followed by .jpg, so File.Copy, which
            // does not overwrite, gets a name that is not already taken.
            var photo = Guid.NewGuid().ToString("N") + Path.GetExtension(photoPath);
            File.Copy(photoPath, ChatAppearanceManager.Store.PhotoPath(_session.UserId, photo)!);
            settings = settings with { Background = "photo", Photo = photo };
        }
        await ChatAppearanceManager.ApplyAsync(_session.UserId, settings);
    }

    /// <summary>
    /// True only when no known section id matches, including when no section is selected.
    /// </summary>
    public bool IsSettingsBlankSectionVisible =>
        !IsMessageNotificationSettingsVisible
        && !IsPrivacySecuritySettingsVisible
        && !IsAccountSecuritySettingsVisible
        && !IsDeviceSettingsVisible
        && !IsGeneralSettingsVisible
        && !IsChatAppearanceSettingsVisible;
    public string SelectedSettingsSectionTitle => SelectedSettingsSection?.Title ?? T("设置");
    public string SelectedSettingsSectionDescription => SelectedSettingsSection?.Description ?? string.Empty;

    /// <summary>
    /// Like the other client settings below, equal values are ignored, so no save is queued.
    /// Otherwise the value is written into `_clientSettings`, the property and its status text are
    /// raised, and a save is queued.
    /// </summary>
    public bool IsSoundReminderEnabled
    {
        get => _clientSettings.IsSoundReminderEnabled;
        set
        {
            if (_clientSettings.IsSoundReminderEnabled == value)
                return;
            _clientSettings.IsSoundReminderEnabled = value;
            OnPropertyChanged(nameof(IsSoundReminderEnabled));
            OnPropertyChanged(nameof(SoundReminderStatusText));
            QueueSaveClientSettings();
        }
    }

    public string SoundReminderStatusText => IsSoundReminderEnabled ? T("已开启") : T("已关闭");

    public string NotificationPromptText
    {
        get => _clientSettings.NotificationPromptText;
        set
        {
            // Blank input becomes the localized default and other input is trimmed before the
            // ordinal comparison. For example, setting " hi " after "hi" changes nothing and
            // queues no save.
            var promptText = string.IsNullOrWhiteSpace(value) ? T("你收到一条新消息") : value.Trim();
            if (string.Equals(_clientSettings.NotificationPromptText, promptText, StringComparison.Ordinal))
                return;
            _clientSettings.NotificationPromptText = promptText;
            OnPropertyChanged(nameof(NotificationPromptText));
            QueueSaveClientSettings();
        }
    }

    public bool ShowMessagePreview
    {
        get => _clientSettings.ShowMessagePreview;
        set
        {
            if (_clientSettings.ShowMessagePreview == value)
                return;
            _clientSettings.ShowMessagePreview = value;
            OnPropertyChanged(nameof(ShowMessagePreview));
            OnPropertyChanged(nameof(MessagePreviewStatusText));
            QueueSaveClientSettings();
        }
    }

    public string MessagePreviewStatusText => ShowMessagePreview ? T("显示消息内容") : T("隐藏消息内容");

    public bool ShowUnreadBadge
    {
        get => _clientSettings.ShowUnreadBadge;
        set
        {
            if (_clientSettings.ShowUnreadBadge == value)
                return;
            _clientSettings.ShowUnreadBadge = value;
            OnPropertyChanged(nameof(ShowUnreadBadge));
            OnPropertyChanged(nameof(UnreadBadgeStatusText));
            // The total unread badge is recomputed at once, so turning this setting on or off
            // takes effect without waiting for new messages.
            RefreshTotalUnreadBadge();
            QueueSaveClientSettings();
        }
    }

    public string UnreadBadgeStatusText => ShowUnreadBadge ? T("显示总未读") : T("不显示角标");
}
