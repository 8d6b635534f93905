/*
 * Drives the contact-card sharing dialog, resets and refreshes the batch-send assistant, and keeps
 * the chat composer in step with the channels page. Opening the card dialog checks that the
 * current conversation can send, then starts a background load. That load fills the friend items
 * and then pages through groups into the group items, and each UI update goes through the
 * friend-picker scope helpers. ApplyCardShareFilter rebuilds the bound list for the selected tab,
 * and SendSelectedCardShare revalidates the scope before sending a JSON card as message type 10.
 * For channel conversations, ActiveChannelComposer selects the page, and OnChannelComposerChanged
 * and RefreshChannelComposer turn its property changes into composer notifications, skipping
 * unchanged snapshots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Windows;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The batch-send getters are computed and do not notify by themselves, so this raises change
    /// events for all of them at once after bulk state changes such as a reset.
    /// </summary>
    private void RefreshBatchSendState()
    {
        OnPropertyChanged(nameof(IsContactBatchSendTabVisible));
        OnPropertyChanged(nameof(IsContactSearchVisible));
        OnPropertyChanged(nameof(IsBatchSendFriendsTabSelected));
        OnPropertyChanged(nameof(IsBatchSendGroupsTabSelected));
        OnPropertyChanged(nameof(HasBatchSendTargets));
        OnPropertyChanged(nameof(IsBatchSendTargetsEmptyVisible));
        OnPropertyChanged(nameof(HasBatchSendTasks));
        OnPropertyChanged(nameof(IsBatchSendTasksEmptyVisible));
        OnPropertyChanged(nameof(BatchSendTargetStatusText));
        OnPropertyChanged(nameof(SelectedBatchSendTargetCount));
        OnPropertyChanged(nameof(SelectedBatchSendTargetCountText));
        OnPropertyChanged(nameof(AreAllVisibleBatchSendTargetsSelected));
        OnPropertyChanged(nameof(BatchSendSelectedTargetPreviewText));
        OnPropertyChanged(nameof(HasBatchSendAttachment));
        OnPropertyChanged(nameof(BatchSendAttachmentTypeText));
        OnPropertyChanged(nameof(BatchSendAttachmentSummaryText));
        OnPropertyChanged(nameof(BatchSendComposerHintText));
        OnPropertyChanged(nameof(BatchSendSubmitButtonText));
        OnPropertyChanged(nameof(IsBatchSendProgressVisible));
        OnPropertyChanged(nameof(CanSubmitBatchSend));
        OnPropertyChanged(nameof(HasSelectedBatchSendTask));
        OnPropertyChanged(nameof(IsBatchSendTaskPlaceholderVisible));
        OnPropertyChanged(nameof(HasBatchSendTaskDetails));
        OnPropertyChanged(nameof(CanLoadMoreBatchSendTaskDetails));
    }

    /// <summary>
    /// Puts the assistant back to its starting point: it ends the batch picker, empties every
    /// collection and resets the paging to page 1. More tasks are assumed to exist, so the first
    /// load fetches, while details start with none. The tab and load flags are written straight to
    /// their backing fields without notifying, which is why one RefreshBatchSendState closes the
    /// method.
    /// </summary>
    private void ResetBatchSendAssistantState()
    {
        EndFriendPicker(FriendPickerKind.Batch);
        BatchSendTasks.Clear();
        BatchSendTargets.Clear();
        FilteredBatchSendTargets.Clear();
        BatchSendTaskDetails.Clear();
        SelectedBatchSendTask = null;
        BatchSendTargetSearchText = string.Empty;
        BatchSendText = string.Empty;
        BatchSendResultText = string.Empty;
        BatchSendStatusText = "选择好友或群聊后输入内容";
        ClearBatchSendAttachment();
        IsBatchSendTargetDialogOpen = false;
        BatchSendProgress = 0d;
        _selectedBatchSendTargetTab = "friends";
        _hasLoadedBatchSendTargets = false;
        _hasMoreBatchSendTasks = true;
        _hasMoreBatchSendTaskDetails = false;
        _batchSendTaskPage = 1;
        _batchSendTaskDetailPage = 1;
        IsBatchSendTargetsLoading = false;
        IsBatchSendSubmitting = false;
        IsBatchSendTaskDetailLoading = false;
        RefreshBatchSendState();
    }

    /// <summary>
    /// A batch target matching both the chat type and the ordinal id wins. Otherwise chat type 2 is
    /// looked up in ContactGroups and any other type in ContactFriends. An unknown id gives an
    /// empty string, for example chat type 2 with an id present in neither list.
    /// </summary>
    private string ResolveBatchTargetDisplayName(int chatType, string targetId)
    {
        var target = BatchSendTargets.FirstOrDefault(item => item.ChatType == chatType && string.Equals(item.TargetId, targetId, StringComparison.Ordinal));
        if (target is not null)
        {
            return target.Name;
        }

        if (chatType == 2)
        {
            return ContactGroups.FirstOrDefault(item => string.Equals(item.GroupId, targetId, StringComparison.Ordinal))?.Name ?? string.Empty;
        }

        return ContactFriends.FirstOrDefault(item => string.Equals(item.FriendId, targetId, StringComparison.Ordinal))?.Name ?? string.Empty;
    }

    /// <summary>
    /// The friend and group collections hold everything that was loaded; the filtered one is the
    /// bound list, rebuilt by ApplyCardShareFilter from whichever of the two matches the selected
    /// tab.
    /// </summary>
    public ObservableCollection<CardShareItemViewModel> CardShareFriendItems { get; } = [];
    public ObservableCollection<CardShareItemViewModel> CardShareGroupItems { get; } = [];
    public ObservableCollection<CardShareItemViewModel> FilteredCardShareItems { get; } = [];

    public RelayCommand OpenCardShareDialogCommand { get; }
    public RelayCommand CloseCardShareDialogCommand { get; }
    public RelayCommand SelectCardShareTabCommand { get; }
    public RelayCommand SendSelectedCardShareCommand { get; }

    public bool IsCardShareDialogOpen
    {
        get => _isCardShareDialogOpen;
        private set => SetProperty(ref _isCardShareDialogOpen, value);
    }

    /// <summary>
    /// HasCardShareItems and IsCardShareEmptyVisible both read this flag, so a real change has to
    /// re-raise them.
    /// </summary>
    public bool IsCardShareLoading
    {
        get => _isCardShareLoading;
        private set
        {
            if (SetProperty(ref _isCardShareLoading, value))
            {
                RefreshCardShareState();
            }
        }
    }

    public string CardShareSearchText
    {
        get => _cardShareSearchText;
        set
        {
            // A null value is stored as an empty string; re-filtering happens only when the stored
            // value actually changes.
            if (SetProperty(ref _cardShareSearchText, value ?? string.Empty))
            {
                ApplyCardShareFilter();
            }
        }
    }

    public string CardShareStatusText
    {
        get => _cardShareStatusText;
        private set => SetProperty(ref _cardShareStatusText, value);
    }

    public double CardShareLoadProgress
    {
        get => _cardShareLoadProgress;
        private set
        {
            // The value is clamped to the 0–1 range before it is stored, so the percentage text
            // always falls between 0% and 100%.
            if (SetProperty(ref _cardShareLoadProgress, Math.Clamp(value, 0d, 1d)))
            {
                OnPropertyChanged(nameof(CardShareLoadProgressText));
            }
        }
    }

    /// <summary>
    /// Rounds the fraction to a whole percent, for example 0.42 gives "42%".
    /// </summary>
    public string CardShareLoadProgressText => $"{Math.Clamp((int)Math.Round(CardShareLoadProgress * 100d), 0, 100)}%";

    public bool IsCardShareFriendsTabSelected => string.Equals(_selectedCardShareTab, "friends", StringComparison.Ordinal);
    public bool IsCardShareGroupsTabSelected => string.Equals(_selectedCardShareTab, "groups", StringComparison.Ordinal);
    /// <summary>
    /// While loading, both this and IsCardShareEmptyVisible are false, so the view shows neither
    /// the list nor the empty placeholder.
    /// </summary>
    public bool HasCardShareItems => !IsCardShareLoading && FilteredCardShareItems.Count > 0;
    public bool IsCardShareEmptyVisible => !IsCardShareLoading && FilteredCardShareItems.Count == 0;

    /// <summary>
    /// Does nothing when the current conversation cannot be sent to. Clearing the search text
    /// re-filters only if the text was non-empty, so the filtered list is also cleared explicitly
    /// before the dialog opens.
    /// </summary>
    private void OpenCardShareDialog()
    {
        if (!EnsureCanSendInCurrentConversation(SelectedConversation))
        {
            return;
        }

        IsExpressionPanelOpen = false;
        _selectedCardShareTab = "friends";
        CardShareSearchText = string.Empty;
        CardShareStatusText = $"{T("正在加载好友")} 0%";
        CardShareLoadProgress = 0d;
        FilteredCardShareItems.Clear();
        IsCardShareDialogOpen = true;
        RefreshCardShareState();
        // Not awaited; the load catches its own cancellation and errors and reports them through
        // the picker scope.
        _ = LoadCardShareCandidatesAsync();
    }

    /// <summary>
    /// Ends the card picker scope first, then drops the loading flag and the dialog, and empties
    /// the search text and the bound list.
    /// </summary>
    private void CloseCardShareDialog()
    {
        EndFriendPicker(FriendPickerKind.Card);
        IsCardShareLoading = false;
        IsCardShareDialogOpen = false;
        CardShareSearchText = string.Empty;
        FilteredCardShareItems.Clear();
    }

    private void SelectCardShareTab(object parameter)
    {
        // The parameter is trimmed. Only "friends" or "groups" are accepted; null or any other
        // value leaves the tab unchanged.
        var tab = parameter?.ToString()?.Trim();
        if (tab is not ("friends" or "groups"))
        {
            return;
        }

        _selectedCardShareTab = tab;
        OnPropertyChanged(nameof(IsCardShareFriendsTabSelected));
        OnPropertyChanged(nameof(IsCardShareGroupsTabSelected));
        ApplyCardShareFilter();
    }

    /// <summary>
    /// Captures the conversation and the channel composer at start, so the scope can tell when the
    /// user has moved elsewhere. Friends load first; after that the loading flag is cleared and
    /// progress is set to 1, which lets the list show. Group paging then reports progress from 0.5
    /// upward, and a final filter runs once both lists are filled.
    /// </summary>
    private async Task LoadCardShareCandidatesAsync()
    {
        var scope = BeginFriendPicker(FriendPickerKind.Card);
        var conversation = SelectedConversation;
        var channel = ActiveChannelComposer;
        // The scope treats the load as stale once the conversation or channel composer instance
        // changes or the dialog is closed.
        scope.IsContextCurrent = () => ReferenceEquals(SelectedConversation, conversation)
            && ReferenceEquals(channel, ActiveChannelComposer)
            && IsCardShareDialogOpen;
        IsCardShareLoading = true;
        CardShareFriendItems.Clear();
        CardShareGroupItems.Clear();
        try
        {
            await LoadAllCardShareFriendsAsync(scope);
            await OnFriendPickerUiAsync(scope, () =>
            {
                IsCardShareLoading = false;
                CardShareLoadProgress = 1d;
            });
            await LoadAllCardShareGroupsAsync(scope);
            await OnFriendPickerUiAsync(scope, ApplyCardShareFilter);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await OnFriendPickerUiAsync(scope, () => ReportFriendPickerError(scope, ex));
        }
        finally
        {
            // Clears the loading flag on success, error and cancellation alike, through the same
            // UI helper.
            await OnFriendPickerUiAsync(scope, () => IsCardShareLoading = false);
        }
    }

    private async Task LoadAllCardShareFriendsAsync(FriendPickerScope scope)
    {
        // Makes sure the shared friend cache is filled, then binds it into CardShareFriendItems.
        // It passes a key selector, the item builder, selection accessors and ApplyCardShareFilter
        // as the callback.
        await EnsurePickerFriendsAsync(scope);
        await BindFriendPickerAsync(scope, CardShareFriendItems, item => item.Id, BuildFriendCardShareItem, item => item.IsSelected, (item, value) => item.IsSelected = value, ApplyCardShareFilter);
    }

    /// <summary>
    /// Fetches groups 100 per page until a page reports no more. The total is the largest value any
    /// page reported, and groups with blank ids are skipped.
    /// </summary>
    private async Task LoadAllCardShareGroupsAsync(FriendPickerScope scope)
    {
        var loaded = new List<CardShareItemViewModel>();
        var pageIndex = 1;
        var total = 0;
        var hasMore = true;
        while (hasMore)
        {
            var page = await _groupService.GetMyGroupsPageAsync(_session, pageIndex, 100, scope.Token);
            total = Math.Max(total, page.PageInfo.Total);
            loaded.AddRange(page.Groups
                .Where(group => !string.IsNullOrWhiteSpace(group.Id))
                .Select(BuildGroupCardShareItem));
            hasMore = page.HasMore;
            pageIndex++;
            // With a known total, the fraction is loaded over total: 100 of 250 gives 0.4. Without
            // one, it is pageIndex/10 capped at 0.95 while pages remain, so after page 1 that is
            // 0.2, and 1 at the end.
            var progress = total > 0 ? Math.Clamp((double)loaded.Count / total, 0d, 1d) : hasMore ? Math.Min(0.95, pageIndex / 10d) : 1d;
            await OnFriendPickerUiAsync(scope, () =>
            {
                // The group fraction fills the second half of the bar and is capped at 0.99, so a
                // fraction of 0.4 shows as 0.5 + 0.2 = 0.7, which is 70%.
                CardShareLoadProgress = Math.Min(0.99, 0.5 + (progress * 0.5));
                CardShareStatusText = $"{T("正在加载群聊")} {CardShareLoadProgressText}";
            });
        }

        // Replaces the group list in one UI step and keeps the first item for each ordinal id, so
        // a group that appears on two pages is listed once.
        await OnFriendPickerUiAsync(scope, () =>
        {
            CardShareGroupItems.Clear();
            foreach (var item in loaded.GroupBy(item => item.Id, StringComparer.Ordinal).Select(group => group.First()))
            {
                CardShareGroupItems.Add(item);
            }
        });
    }

    /// <summary>
    /// Returns early without a card item, while text is sending, while loading, without a live card
    /// scope, or during a submit already in progress. The Submitting flag blocks double sends and
    /// is reset in finally.
    /// </summary>
    private async void SendSelectedCardShare(object parameter)
    {
        var scope = CurrentFriendPicker(FriendPickerKind.Card);
        if (parameter is not CardShareItemViewModel item || IsTextSending || IsCardShareLoading || scope is null || scope.Submitting)
        {
            return;
        }

        scope.Submitting = true;
        var conversation = SelectedConversation;
        var channel = ActiveChannelComposer;
        var id = item.Id;
        try
        {
            // Awaits a revalidation of the picker scope and stops if it fails.
            if (!await RevalidateFriendPickerAsync(scope))
            {
                return;
            }

            if (!item.IsGroup)
            {
                // A friend item is looked up again by id in the current friend list, because the
                // list may have been rebound since the click. Group items are sent as passed.
                item = CardShareFriendItems.FirstOrDefault(x => x.Id == id);
                if (item == null || !IsPickerFriendAvailable(FriendPickerKind.Card, id))
                {
                    CardShareStatusText = T("好友已不可用，请重新选择");
                    return;
                }
            }

            // After the awaits, the scope, the channel composer instance and the captured
            // conversation's send permission are all checked again before anything is sent.
            if (!IsCurrentFriendPicker(scope) || !ReferenceEquals(channel, ActiveChannelComposer) || !EnsureCanSendInCurrentConversation(conversation))
            {
                return;
            }

            // Message type 10 carries the serialized card; the dialog closes only when the send
            // reports success.
            if (await SendTypedMessageAsync(10, BuildCardShareContent(item), conversation, false))
            {
                await OnFriendPickerUiAsync(scope, CloseCardShareDialog);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await OnFriendPickerUiAsync(scope, () => ReportFriendPickerError(scope, ex));
        }
        finally
        {
            scope.Submitting = false;
        }
    }

    /// <summary>
    /// Group items match through their own Matches method, while friends match by id through
    /// MatchesPickerFriend. For the status, a picker error takes precedence, then an empty-source
    /// message for the tab, then a no-match message, and otherwise the prompt to choose a card.
    /// </summary>
    private void ApplyCardShareFilter()
    {
        var source = _selectedCardShareTab == "groups" ? CardShareGroupItems : CardShareFriendItems;
        ReplacePickerItems(FilteredCardShareItems, source.Where(item => item.IsGroup ? item.Matches(CardShareSearchText) : MatchesPickerFriend(item.Id, CardShareSearchText)));
        CardShareStatusText = FriendPickerError(FriendPickerKind.Card) ?? (source.Count == 0
            ? (_selectedCardShareTab == "groups" ? T("暂无可发送的群聊名片") : T("暂无可发送的好友名片"))
            : (FilteredCardShareItems.Count == 0 ? T("没有匹配的名片") : T("选择要发送的名片")));
        RefreshCardShareState();
    }

    private void RefreshCardShareState()
    {
        OnPropertyChanged(nameof(IsCardShareFriendsTabSelected));
        OnPropertyChanged(nameof(IsCardShareGroupsTabSelected));
        OnPropertyChanged(nameof(HasCardShareItems));
        OnPropertyChanged(nameof(IsCardShareEmptyVisible));
    }

    private CardShareItemViewModel BuildFriendCardShareItem(FriendListItem friend)
    {
        var display = FirstNonEmpty(friend.Remark, friend.Nickname, friend.Username, friend.FriendId);
        var subtitle = string.IsNullOrWhiteSpace(friend.Username) ? friend.AccountText : $"@{friend.Username.Trim().TrimStart('@')}";
        return new CardShareItemViewModel(
            1,
            friend.FriendId,
            display,
            subtitle,
            string.IsNullOrWhiteSpace(friend.Bio) ? T("个人资料名片") : friend.Bio,
            MediaUrlResolver.ResolveAvatarUrl(friend.Avatar, _session.ApiBaseUrl),
            display,
            friend.Username);
    }

    private CardShareItemViewModel BuildGroupCardShareItem(GroupListItem group)
    {
        var display = string.IsNullOrWhiteSpace(group.Name) ? T("未命名群聊") : group.Name.Trim();
        var count = string.IsNullOrWhiteSpace(group.MemberCount) ? string.Empty : $"{group.MemberCount} {T("人")}";
        // Only non-blank parts are joined with " · ". With member count "12", no type label and a
        // role label, the subtitle becomes the count plus the unit word, then " · ", then the
        // role.
        var subtitle = string.Join(" · ", new[] { count, group.GroupTypeLabel, group.RoleLabel }.Where(text => !string.IsNullOrWhiteSpace(text)));
        return new CardShareItemViewModel(
            2,
            group.Id,
            display,
            subtitle,
            string.IsNullOrWhiteSpace(group.Description) ? T("群资料名片") : group.Description,
            MediaUrlResolver.ResolveAvatarUrl(group.Avatar, _session.ApiBaseUrl),
            display,
            string.Empty);
    }

    /// <summary>
    /// Card type 2 carries group_id and type 1 carries user_id and username. The same title, avatar
    /// and description values are also written under several alternative keys, with the anonymous
    /// property names kept as written.
    /// </summary>
    private static string BuildCardShareContent(CardShareItemViewModel item)
    {
        if (item.IsGroup)
        {
            return JsonSerializer.Serialize(new
            {
                card_type = 2,
                group_id = item.Id,
                id = item.Id,
                name = item.Title,
                title = item.Title,
                display_name = item.Title,
                avatar = item.AvatarUrl,
                avatar_url = item.AvatarUrl,
                icon = item.AvatarUrl,
                subtitle = item.Subtitle,
                description = item.Description,
                desc = item.Description
            });
        }

        return JsonSerializer.Serialize(new
        {
            card_type = 1,
            user_id = item.Id,
            id = item.Id,
            name = item.Title,
            title = item.Title,
            username = item.Username,
            avatar = item.AvatarUrl,
            avatar_url = item.AvatarUrl,
            subtitle = item.Subtitle,
            signature = item.Description,
            description = item.Description
        });
    }

    /// <summary>
    /// Non-null only when the selected conversation has chat type 3; then an open Discussion is
    /// preferred over the channels page itself.
    /// </summary>
    public ChannelsPageViewModel ActiveChannelComposer => SelectedConversation?.ChatType == 3 ? Channels?.Discussion ?? Channels : null;

    public bool IsChannelPublishPending
    {
        get
        {
            var channel = ActiveChannelComposer;
            return channel is not null && (channel.HasPendingPublish || channel.Sending);
        }
    }

    /// <summary>
    /// In a channel, the toolbar also depends on the composer allowing attachments; outside a
    /// channel that part counts as true.
    /// </summary>
    public bool IsComposerToolbarEnabled => IsComposerInputEnabled && (ActiveChannelComposer?.CanSendAttachment ?? true);

    public bool IsRedPacketToolVisible => ActiveChannelComposer is null;

    /// <summary>
    /// One handler serves both the channels page and its current discussion; changes to any other
    /// property are ignored.
    /// </summary>
    private void OnChannelComposerChanged(object sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName is not (nameof(ChannelsPageViewModel.Discussion) or nameof(ChannelsPageViewModel.CanPublish) or nameof(ChannelsPageViewModel.Draft)
            or nameof(ChannelsPageViewModel.Sending) or nameof(ChannelsPageViewModel.HasPendingPublish) or nameof(ChannelsPageViewModel.Selected)
            or nameof(ChannelsPageViewModel.IsQuoteVisible) or nameof(ChannelsPageViewModel.QuoteSender) or nameof(ChannelsPageViewModel.QuotePreview)))
        {
            return;
        }

        // When the page's Discussion changes, the subscription moves from the old discussion to
        // the new one, so only one discussion is observed at a time, and the expression panel is
        // closed.
        if (ReferenceEquals(sender, Channels) && args.PropertyName == nameof(ChannelsPageViewModel.Discussion))
        {
            if (_observedDiscussion is not null) _observedDiscussion.PropertyChanged -= OnChannelComposerChanged;
            _observedDiscussion = Channels.Discussion;
            if (_observedDiscussion is not null) _observedDiscussion.PropertyChanged += OnChannelComposerChanged;
            CloseExpressionPanel();
        }

        RefreshChannelComposer();
    }

    private void RefreshChannelComposer()
    {
        var channel = ActiveChannelComposer;
        // Captures the composer instance and every state the composer bindings read, with null or
        // empty defaults when there is no channel.
        var snapshot = (channel, channel?.Draft ?? "", channel?.CanPublish ?? false, channel?.Sending ?? false, channel?.HasPendingPublish ?? false, channel?.IsQuoteVisible ?? false, channel?.QuoteSender ?? "", channel?.QuotePreview ?? "");
        // If nothing differs from the last snapshot, including the same composer instance, the
        // notifications below are skipped.
        if (_composerSnapshot is { } old && ReferenceEquals(old.Channel, snapshot.channel) && old.Text == snapshot.Item2 && old.CanPublish == snapshot.Item3 && old.Sending == snapshot.Item4 && old.Pending == snapshot.Item5 && old.QuoteVisible == snapshot.Item6 && old.QuoteSender == snapshot.Item7 && old.QuotePreview == snapshot.Item8)
        {
            return;
        }
        _composerSnapshot = snapshot;
        // When a different composer instance is now active, the expression panel is closed and the
        // ActiveChannelComposer binding is re-read.
        if (!ReferenceEquals(_activeComposerSnapshot, ActiveChannelComposer))
        {
            _activeComposerSnapshot = ActiveChannelComposer;
            CloseExpressionPanel();
            OnPropertyChanged(nameof(ActiveChannelComposer));
        }
        foreach (var property in new[] { nameof(ComposerText), nameof(IsComposerVisible), nameof(IsComposerInputEnabled), nameof(IsComposerInputDisabled), nameof(ComposerWatermark), nameof(IsChannelPublishPending), nameof(IsRedPacketToolVisible), nameof(HasComposerEmoji), nameof(IsComposerToolbarEnabled), nameof(IsComposerEmojiPreviewVisible), nameof(ComposerInputForeground), nameof(ComposerInputCaretBrush) })
        {
            OnPropertyChanged(property);
        }
        NotifyComposerQuoteStateChanged();
    }

    public ChannelsPageViewModel Channels { get; private set; }
    public RelayCommand OpenCreateChannelCommand { get; private set; }
    public bool ChannelsEnabled => _privateCallCoordinator?.ChannelsEnabled ?? false;
    public bool IsChannelsPageVisible => IsChatWorkspacePageVisible && SelectedConversation?.ChatType == 3;
    public bool IsStandardChatPageVisible => !IsChannelsPageVisible;

    private void InitializeChannels()
    {
        // Hands the page a session getter rather than the session itself, so it reads the current
        // session whenever it is called. Channel friend lists come from LoadChannelFriendsAsync.
        Channels = new ChannelsPageViewModel(
            () => _session,
            new ChannelTransport(
            () => _session,
            _tcpMessageClient),
            _tcpMessageClient,
            null,
            _mediaUploadService,
            LoadChannelFriendsAsync,
            null,
            null,
            true,
            ResolveStickerCatalogItemAsync);
        Channels.PropertyChanged += OnChannelComposerChanged;
        OpenCreateChannelCommand = new RelayCommand(() =>
        {
            IsContactAddMenuOpen = false;
            Channels.OpenCreateCommand.Execute(null);
        });
        Channels.ConversationsChanged += (_, _) => SyncChannelConversations();
        // Selecting a channel row selects the matching chat-type-3 conversation by target id. If
        // the selection is cleared while a channel conversation is shown that no longer has a row,
        // the conversation is cleared; _allowConversationClear is set only for that assignment and
        // reset in finally.
        Channels.SelectionChanged += (_, _) =>
        {
            RefreshChannelComposer();
            var row = Channels.Selected;
            if (row is not null)
            {
                var target = Conversations.FirstOrDefault(c => c.ChatType == 3 && c.TargetId == row.Id);
                if (target is not null)
                {
                    SelectedConversation = target;
                }
            }
            else if (SelectedConversation?.ChatType == 3 && !Channels.ConversationRows.Any(r => r.Id == SelectedConversation.TargetId))
            {
                _allowConversationClear = true;
                try { SelectedConversation = null; }
                finally { _allowConversationClear = false; }
            }
        };
    }

    /// <summary>
    /// Opens its own channel picker scope, waits for the shared friend cache under the caller's
    /// token, and returns the available friends merged with their profiles. The scope is ended in
    /// finally, even on cancellation.
    /// </summary>
    private async Task<IReadOnlyList<FriendListItem>> LoadChannelFriendsAsync(CancellationToken token)
    {
        var scope = BeginFriendPicker(FriendPickerKind.Channel);
        try
        {
            await EnsurePickerFriendsAsync(scope).WaitAsync(token);
            token.ThrowIfCancellationRequested();

            return _pickerFriends.Values
                .Where(f => IsPickerFriendAvailable(FriendPickerKind.Channel, f.FriendId))
                .Select(MergeListFriendProfile)
                .ToArray();
        }
        finally
        {
            EndFriendPicker(FriendPickerKind.Channel);
        }
    }
}
