using System.Collections.ObjectModel;
using QuadaLio.Infrastructure.Sessions;

namespace QuadaLio.ViewModels;

/// <summary>
/// State of the session groups page: the group tabs, the selected group, its dialog and the
/// loading of groups from the server.
/// </summary>
public sealed partial class ShellViewModel
{
    public ObservableCollection<SessionGroupItemViewModel> SessionGroupItems { get; } = [];

    public ObservableCollection<ConversationItemViewModel> SessionGroupConversations { get; }

    public SessionGroupItemViewModel? SelectedSessionGroup
    {
        get => _selectedSessionGroup;
        set
        {
            if (SetProperty(ref _selectedSessionGroup, value))
            {
                RefreshSessionGroupPageState();
            }
        }
    }

    public bool IsSessionGroupsPageVisible => ReferenceEquals(SelectedMenuItem, SessionGroupsMenuItem);

    /// <summary>
    /// The navigation root is highlighted while the groups page shows no particular group.
    /// </summary>
    public bool IsSessionGroupNavRootActive => IsSessionGroupsPageVisible && SelectedSessionGroup is null;

    public bool IsSessionGroupsLoading
    {
        get => _isSessionGroupsLoading;
        private set
        {
            if (SetProperty(ref _isSessionGroupsLoading, value))
            {
                RefreshSessionGroupsCommand?.NotifyCanExecuteChanged();
                RefreshSessionGroupPageState();
            }
        }
    }

    public bool IsSessionGroupConversationLoading
    {
        get => _isSessionGroupConversationLoading;
        private set
        {
            if (SetProperty(ref _isSessionGroupConversationLoading, value))
            {
                RefreshSessionGroupPageState();
            }
        }
    }

    public bool IsSessionGroupActionBusy
    {
        get => _isSessionGroupActionBusy;
        private set
        {
            if (SetProperty(ref _isSessionGroupActionBusy, value))
            {
                RefreshSessionGroupPageState();
            }
        }
    }

    public bool IsSessionGroupDialogOpen
    {
        get => _isSessionGroupDialogOpen;
        set
        {
            if (SetProperty(ref _isSessionGroupDialogOpen, value))
            {
                RefreshSessionGroupCommands();
            }
        }
    }

    public bool IsSessionGroupNavExpanded
    {
        get => _isSessionGroupNavExpanded;
        set => SetProperty(ref _isSessionGroupNavExpanded, value);
    }

    public string SessionGroupDialogTitle
    {
        get => _sessionGroupDialogTitle;
        private set => SetProperty(ref _sessionGroupDialogTitle, value ?? string.Empty);
    }

    public string SessionGroupDialogSubtitle
    {
        get => _sessionGroupDialogSubtitle;
        private set => SetProperty(ref _sessionGroupDialogSubtitle, value ?? string.Empty);
    }

    public string SessionGroupDialogName
    {
        get => _sessionGroupDialogName;
        set
        {
            if (SetProperty(ref _sessionGroupDialogName, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(CanSubmitSessionGroupDialog));
                RefreshSessionGroupCommands();
            }
        }
    }

    public string SessionGroupStatusText
    {
        get => _sessionGroupStatusText;
        private set => SetProperty(ref _sessionGroupStatusText, value ?? string.Empty);
    }

    public bool CanSubmitSessionGroupDialog =>
        IsSessionGroupDialogOpen && !IsSessionGroupActionBusy && !string.IsNullOrWhiteSpace(SessionGroupDialogName);

    public bool HasSessionGroups => SessionGroupItems.Count > 0;

    public int SessionGroupNavUnreadCount => SessionGroupItems.Sum(group => group.UnreadCount);

    public bool HasSessionGroupNavUnread => SessionGroupNavUnreadCount > 0;

    public string SessionGroupNavUnreadText => SessionGroupNavUnreadCount > 99 ? "99+" : SessionGroupNavUnreadCount.ToString();

    public bool IsSessionGroupWelcomeVisible => SelectedSessionGroup is null && HasSessionGroups;

    public bool IsSessionGroupContentVisible => SelectedSessionGroup is not null;

    public bool HasSessionGroupConversations => SelectedSessionGroup?.Conversations.Count > 0;

    public bool IsSessionGroupConversationEmptyVisible =>
        SelectedSessionGroup is { HasLoadedConversations: true } && !HasSessionGroupConversations && !IsSessionGroupConversationLoading;

    public bool IsSessionGroupListEmptyVisible => !HasSessionGroups && !IsSessionGroupsLoading;

    public bool IsSessionGroupManageActionsVisible => SelectedSessionGroup is { CanManage: true };

    public bool CanManageSelectedSessionGroup => SelectedSessionGroup is { CanManage: true } && !IsSessionGroupActionBusy;

    public string SelectedSessionGroupTitle => SelectedSessionGroup?.Name ?? T("会话分组");

    public string SelectedSessionGroupSubtitle => SelectedSessionGroup?.CountText ?? T("选择一个分组查看会话");

    public string SelectedSessionGroupEmptyText => T("暂无会话");

    public bool IsMoreSessionGroupConversationsVisible =>
        SelectedSessionGroup is { HasMoreConversations: true } && !IsSessionGroupConversationLoading;

    /// <summary>
    /// Sets the conversation's group from the known session-to-group map; a conversation in no
    /// group gets an empty id.
    /// </summary>
    private void ApplySessionGroupBindingToConversation(ConversationItemViewModel conversation)
    {
        conversation.SessionGroupId = _conversationSessionGroupByKey.TryGetValue(GetConversationCacheKey(conversation), out var groupId)
            ? groupId
            : string.Empty;
    }

    /// <summary>
    /// Loads the group list once, or again when forced; concurrent callers share one load.
    /// </summary>
    private Task EnsureSessionGroupsLoadedAsync(bool forceReload = false, bool showErrors = true)
    {
        if (_sessionGroupsLoaded && !forceReload)
        {
            return Task.CompletedTask;
        }

        if (_sessionGroupLoadTask is { IsCompleted: false } running && !forceReload)
        {
            return running;
        }

        _sessionGroupLoadTask = LoadSessionGroupsCoreAsync(showErrors);
        return _sessionGroupLoadTask;
    }

    private async Task LoadSessionGroupsCoreAsync(bool showErrors)
    {
        try
        {
            var groups = await _sessionService.GetSessionGroupsAsync(_session, ShellLifetimeToken);
            await RunOnUiThreadAsync(() =>
            {
                _sessionGroups.Clear();
                _sessionGroups.AddRange(groups);
                _sessionGroupNameById.Clear();
                foreach (var group in groups)
                {
                    _sessionGroupNameById[group.Id] = group.Name;
                }

                _sessionGroupsLoaded = true;
                SessionGroupStatusText = groups.Count == 0 ? T("暂无分组") : string.Empty;
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => SessionGroupStatusText = message);
            if (showErrors)
            {
                _showToast(message);
            }
        }
    }

    /// <summary>
    /// Reloads the group tabs of the groups page from the server, keeping the selection. Only a
    /// manual refresh shows its errors as a toast.
    /// </summary>
    private async Task LoadSessionGroupsPageAsync(bool isManualRefresh)
    {
        if (IsSessionGroupsLoading && !isManualRefresh)
        {
            return;
        }

        CancelAndDispose(ref _sessionGroupsPageCts);
        _sessionGroupsPageCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _sessionGroupsPageCts.Token;
        await RunOnUiThreadAsync(() =>
        {
            IsSessionGroupsLoading = true;
            SessionGroupStatusText = T("正在加载分组...");
        });
        try
        {
            await EnsureSessionGroupsLoadedAsync(forceReload: isManualRefresh || !_sessionGroupsLoaded, showErrors: isManualRefresh);
            if (token.IsCancellationRequested)
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                _hasLoadedSessionGroupsPage = true;
                RebuildSessionGroupTabs(SelectedSessionGroup?.Id ?? string.Empty);
                RefreshSessionGroupPageState();
            });
        }
        finally
        {
            await RunOnUiThreadAsync(() => IsSessionGroupsLoading = false);
        }
    }

    /// <summary>
    /// Loads one page of a group's conversations from the server: the first page when resetPage
    /// is set (replacing what the group held), otherwise the page after the last one loaded. Each
    /// row is merged into the main conversation list as well, so opening it from the group page
    /// opens the same conversation. A newer load for any group cancels this one.
    /// </summary>
    private async Task LoadSessionGroupConversationsAsync(SessionGroupItemViewModel group, bool resetPage)
    {
        CancelAndDispose(ref _sessionGroupConversationLoadCts);
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _sessionGroupConversationLoadCts = cts;
        var token = cts.Token;
        var page = resetPage ? 1 : group.ConversationPage + 1;
        await RunOnUiThreadAsync(() =>
        {
            group.IsLoadingConversations = true;
            if (ReferenceEquals(SelectedSessionGroup, group))
            {
                IsSessionGroupConversationLoading = true;
            }
        });
        try
        {
            var result = await _sessionService.GetSessionsPageAsync(_session, page, SessionGroupConversationPageSize, group.Id, token);
            await RunOnUiThreadAsync(() =>
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                if (resetPage)
                {
                    group.Conversations.Clear();
                }

                foreach (var item in result.Sessions)
                {
                    var key = UpsertSessionConversation(item);
                    if (key.Length == 0 || FindSessionGroupConversationIndex(group, key) >= 0)
                    {
                        continue;
                    }

                    if (FindConversationByIdentity(key) is { } conversation)
                    {
                        group.Conversations.Add(conversation);
                    }
                }

                group.ConversationPage = page;
                // An empty page ends paging even if the server still reports more, so scrolling
                // cannot request the same empty page forever.
                group.HasMoreConversations = result.HasMore && result.Sessions.Count > 0;
                group.HasLoadedConversations = true;
                group.RefreshConversationState();
                SortConversations();
                RefreshConversationState();
                RefreshSessionGroupPageState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => SessionGroupStatusText = message);
            _showToast(message);
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                // Only the newest load clears the flags; a cancelled one leaves them to the load
                // that replaced it.
                if (!ReferenceEquals(_sessionGroupConversationLoadCts, cts))
                {
                    return;
                }

                group.IsLoadingConversations = false;
                if (ReferenceEquals(SelectedSessionGroup, group) || SelectedSessionGroup is null)
                {
                    IsSessionGroupConversationLoading = false;
                }

                RefreshSessionGroupPageState();
            });
        }
    }

    /// <summary>
    /// Called by the group page when its list is scrolled near the bottom: the next page of the
    /// selected group loads, unless it is already loading or has no more.
    /// </summary>
    public Task LoadMoreSessionGroupConversationsAsync()
    {
        var group = SelectedSessionGroup;
        if (group is null
            || !group.HasLoadedConversations
            || !group.HasMoreConversations
            || group.IsLoadingConversations
            || IsSessionGroupConversationLoading)
        {
            return Task.CompletedTask;
        }

        return LoadSessionGroupConversationsAsync(group, resetPage: false);
    }
}
