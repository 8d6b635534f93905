/*
 * Handles per-message actions in the shell's chat view and the forward flow. A custom send writes
 * an outbox entry first, sends it over the TCP client, then swaps the pending row for the
 * confirmed message and persists it. A transient failure keeps the entry for replay, while any
 * other failure removes it and gives the text back to the composer. Pin, revoke and report call
 * their services and then patch the rendered list on the UI thread. Jumping to a message merges a
 * context page into the current list, and each await is followed by a check of _messageLoadVersion
 * and the selected conversation so that results from a stale load are dropped. Forwarding uses a
 * selection mode in the message list for bundles and a target dialog whose lists
 * LoadForwardTargetsAsync fills under a friend-picker scope.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;


namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Confirms a message whose pending copy was built by CreatePendingOutgoingMessage. The outbox
    /// entry, the network send, the removal of the outbox entry and the UI swap happen in that
    /// order, so an entry exists whenever the send fails.
    /// </summary>
    private async Task ConfirmCustomMessageSendAsync(
        ConversationItemViewModel conversation,
        HistoryMessageItem pendingMessage,
        int messageType,
        string rawContent,
        string fallbackText)
    {
        try
        {
            // Written before the send so the transient-failure branch below has an outbox row to
            // mark and replay.
            await EnqueueOutboxAsync(conversation, pendingMessage, messageType, rawContent, fallbackText, CancellationToken.None);
            // The pending id is sent along with the content and is used again below to find the
            // outbox row and the pending list item.
            var sentMessage = await _tcpMessageClient.SendMessageAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                messageType,
                rawContent,
                pendingMessage.MessageId,
                CancellationToken.None);

            sentMessage = EnsureGroupMessageRoleBadgeData(sentMessage, conversation);
            // The view model is built before switching to the UI thread, so the UI callback only
            // swaps or adds rows.
            var sentViewModel = await BuildMessageViewModelAsync(sentMessage, _session.UserId);
            // Runs only after the send has returned, so a message is never both confirmed and left
            // in the outbox for replay.
            await DeleteOutboxAndListOverlayAsync(pendingMessage.MessageId, CancellationToken.None);
            // Not awaited here, so local storage runs alongside the UI update. Its result is
            // awaited further down and gates the cursor update.
            Task<bool> bodyCommit = StoreLocalMessageAsync(sentMessage, ShellLifetimeToken);

            await RunOnUiThreadAsync(() =>
            {
                // The conversation preview is updated for every successful send. The message list
                // is touched only when this conversation is both selected and on screen.
                var isCurrentConversation = IsChatWorkspacePageVisible && SelectedConversation == conversation;
                UpdateConversationPreview(sentMessage, isCurrentConversation);
                if (!isCurrentConversation)
                {
                    return;
                }

                // There are three outcomes. If the pending row was replaced, that is enough. If it
                // was not replaced and RememberMessage accepts the id, the message is appended. A
                // private chat (ChatType 1) whose message was already remembered is marked as sent
                // instead. A group message that was already remembered leaves the list as it is.
                var replaced = TryReplacePendingMessage(pendingMessage, sentMessage, sentViewModel);
                if (!replaced && RememberMessage(sentMessage))
                {
                    Messages.Add(sentViewModel);
                }
                else if (!replaced && conversation.ChatType == 1)
                {
                    MarkExistingMessageAsSent(sentMessage);
                }

                MessageStatusText = string.Empty;
                RefreshMessageState();
                ScrollMessagesToBottomRequested?.Invoke(this, EventArgs.Empty);
            });

            // The cursor is forced forward only when the local store reported success, so the
            // cursor never points past a message that was not stored.
            if (await bodyCommit)
            {
                await PersistMessageCursorAsync(sentMessage, ShellLifetimeToken, forceCursorUpdate: true);
            }
        }
        catch (Exception ex)
        {
            if (IsTransientSendException(ex))
            {
                // The attempt and its error text are recorded against the pending id, and the
                // pending row stays on screen.
                await _localMessageStore.MarkOutboxAttemptAsync(
                    _session,
                    pendingMessage.MessageId,
                    FormatExceptionMessage(ex),
                    CancellationToken.None);

                // 瞬时失败后把这条消息继续留在 pending 状态。
                // 把延迟重试循环设置成启用，使用户无需操作就能恢复传递。
                StartOutboxReplay();
            }
            else
            {
                // For a failure that is not transient, the outbox entry and its overlay are
                // removed before the UI cleanup, so the message is not replayed later.
                await DeleteOutboxAndListOverlayAsync(pendingMessage.MessageId, CancellationToken.None);

                await RunOnUiThreadAsync(() =>
                {
                    RemovePendingMessage(pendingMessage);
                    if (IsChatWorkspacePageVisible && SelectedConversation == conversation && string.IsNullOrWhiteSpace(ComposerText))
                    {
                        // The text is handed back only if the user is still looking at this
                        // conversation and has not typed anything new, so a fresh draft is never
                        // overwritten.
                        ComposerText = fallbackText;
                    }

                    RefreshMessageState();
                });

                NotifySendFailure(ex);
            }
        }
    }

    private async Task SetMessageReactionAsync(ChatMessageItemViewModel message, string reaction)
    {
        // A thin wrapper that always asks SetMessageReactionInternalAsync to toggle when the same
        // reaction is chosen again.
        await SetMessageReactionInternalAsync(message, reaction, toggleIfSame: true);
    }

    public string GetPinMessageMenuText(ChatMessageItemViewModel message)
    {

        // The menu label reflects the current pin state and is localized through T.
        return IsMessagePinned(message) ? T("取消置顶") : T("置顶消息");
    }

    /// <summary>
    /// Unpinning removes the entry from the local pinned list right away. Pinning instead reloads
    /// the pinned list for the current conversation rather than adding an entry by hand. Any
    /// service error is shown as a toast, and local state is left unchanged.
    /// </summary>
    private async Task TogglePinMessageAsync(ChatMessageItemViewModel message)
    {
        var conversation = SelectedConversation;
        if (conversation == null || !CanPinMessage(message))
        {
            _showToast(T("当前没有权限置顶这条消息"));
            return;
        }

        try
        {
            if (IsMessagePinned(message))
            {
                await _messageService.UnpinMessageAsync(
                    _session,
                    message.MessageId,
                    conversation.ChatType,
                    conversation.TargetId,
                    ShellLifetimeToken);
                await RunOnUiThreadAsync(() => RemovePinnedMessageByMessageId(message.MessageId));
                return;
            }

            await _messageService.PinMessageAsync(
                _session,
                message.MessageId,
                conversation.ChatType,
                conversation.TargetId,
                ShellLifetimeToken);
            RefreshPinnedMessagesForCurrentConversation();
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// The revoke is sent first. The local revoked copy replaces the rendered row, the preview and
    /// the pin only after the call returns, so a failed revoke leaves the message as it was.
    /// </summary>
    private async Task RevokeMessageAsync(ChatMessageItemViewModel message)
    {
        var conversation = SelectedConversation;
        if (conversation == null || !CanRevokeMessage(message))
        {
            _showToast(T("当前没有权限撤回这条消息"));
            return;
        }

        try
        {
            await _tcpMessageClient.RevokeMessageAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                message.MessageId);
            await RunOnUiThreadAsync(() =>
            {
                var revokedMessage = CreateLocalRevokedMessage(conversation, message);
                ApplyConversationRevokePreview(revokedMessage, conversation);
                ReplaceRenderedMessage(message, revokedMessage);
                RemovePinnedMessageByMessageId(message.MessageId);
            });
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Unlike pin and revoke, a message that cannot be reported is skipped without a toast.
    /// </summary>
    private async Task ReportMessageAsync(ChatMessageItemViewModel message)
    {
        var conversation = SelectedConversation;
        if (conversation == null || !CanReportMessage(message))
        {
            return;
        }

        try
        {
            await _messageService.ReportMessageAsync(
                _session,
                message.MessageId,
                message.SenderUserId,
                conversation.ChatType,
                conversation.TargetId,
                ShellLifetimeToken);
            _showToast(T("举报已提交"));
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// The id is "pending_" followed by a GUID in N format (32 hex digits), which is the prefix
    /// IsPersistedMessage rejects. ConversationSeq stays empty because no sequence has been
    /// assigned yet. The group role and its label are resolved only for ChatType 2. The nickname
    /// falls back from DisplayName to Username to a localized "我". For example, an empty
    /// DisplayName with Username "amy" gives "amy". The timestamp comes from the local clock in
    /// Unix seconds.
    /// </summary>
    private HistoryMessageItem CreatePendingOutgoingMessage(
        ConversationItemViewModel conversation,
        int messageType,
        string contentText,
        string rawContent)
    {
        var localSendTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
        var outgoingGroupRole = conversation.ChatType == 2
            ? ResolveCurrentUserMessageGroupRole()
            : 0;
        return new HistoryMessageItem
        {
            MessageId = $"pending_{Guid.NewGuid():N}",
            ConversationId = conversation.ConversationId,
            ConversationSeq = string.Empty,
            ChatType = conversation.ChatType,
            ToId = conversation.TargetId,
            MessageType = messageType,
            FromUserId = _session.UserId,
            FromNickname = string.IsNullOrWhiteSpace(_session.DisplayName)
                ? string.IsNullOrWhiteSpace(_session.Username) ? T("我") : _session.Username
                : _session.DisplayName,
            FromAvatarUrl = _session.AvatarUrl,
            FromRole = outgoingGroupRole,
            FromRoleLabel = conversation.ChatType == 2
                ? ResolveCurrentUserMessageGroupRoleLabel(outgoingGroupRole)
                : string.Empty,
            ContentText = contentText,
            RawContent = rawContent,
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = TimeLabelFormatter.FormatChatTime(localSendTimestamp),
            SendTimestamp = localSendTimestamp
        };
    }

    /// <summary>
    /// Builds the local copy of an edited message, always as type 1 with a JSON body holding only
    /// the text, while keeping the original id, sequence, sender and reactions.
    /// </summary>
    private HistoryMessageItem CreateLocalEditedMessage(ConversationItemViewModel conversation, ChatMessageItemViewModel message, string text)
    {
        return new HistoryMessageItem
        {
            MessageId = message.MessageId,
            ConversationId = conversation.ConversationId,
            ConversationSeq = message.ConversationSeq,
            ChatType = conversation.ChatType,
            ToId = conversation.TargetId,
            MessageType = 1,
            FromUserId = message.SenderUserId,
            FromNickname = message.SenderName,
            FromAvatarUrl = message.AvatarUrl,
            FromRole = message.SenderRole,
            FromRoleLabel = message.SenderRoleLabel,
            ContentText = text,
            RawContent = JsonSerializer.Serialize(new { text }),
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = message.SendTime,
            Reactions = BuildReactionSummaryFromMessage(message)
        };
    }

    /// <summary>
    /// The revoked copy keeps the original type and raw content but shows a localized notice as its
    /// text. The current user is recorded as the operator, with the nickname falling back from
    /// DisplayName to Username and with no further default.
    /// </summary>
    private HistoryMessageItem CreateLocalRevokedMessage(ConversationItemViewModel conversation, ChatMessageItemViewModel message)
    {
        return new HistoryMessageItem
        {
            MessageId = message.MessageId,
            ConversationId = conversation.ConversationId,
            ConversationSeq = message.ConversationSeq,
            ChatType = conversation.ChatType,
            ToId = conversation.TargetId,
            MessageType = message.MessageType,
            FromUserId = message.SenderUserId,
            FromNickname = message.SenderName,
            FromAvatarUrl = message.AvatarUrl,
            FromRole = message.SenderRole,
            FromRoleLabel = message.SenderRoleLabel,
            ContentText = T("该消息已撤回"),
            RawContent = message.Content,
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = message.SendTime,
            IsRevoked = true,
            OperatorUserId = _session.UserId,
            OperatorNickname = string.IsNullOrWhiteSpace(_session.DisplayName) ? _session.Username : _session.DisplayName
        };
    }

    /// <summary>
    /// A row matches by reference or by ordinal id, and only the first match is replaced. For a
    /// private message sent by the current user, the read state carries over only when
    /// preserveReceipt is set and the original was read; otherwise the row is set unread. If no row
    /// matches, nothing is replaced and nothing is stored.
    /// </summary>
    private void ReplaceRenderedMessage(ChatMessageItemViewModel original, HistoryMessageItem replacement, bool preserveReceipt = false)
    {
        for (var i = 0; i < Messages.Count; i++)
        {
            if (ReferenceEquals(Messages[i], original) || string.Equals(Messages[i].MessageId, original.MessageId, StringComparison.Ordinal))
            {
                var replacementViewModel = CreateChatMessageViewModel(replacement, _session.UserId);
                if (replacement.ChatType == 1 && replacement.FromUserId == _session.UserId)
                {
                    if (preserveReceipt && original.IsDeliveryRead)
                    {
                        replacementViewModel.SetRead();
                    }
                    else
                    {
                        replacementViewModel.SetUnread();
                    }
                }

                // Images are preloaded before the swap, and existing image state is preserved.
                PreloadMessageImages([replacementViewModel], preserveExisting: true);
                Messages[i] = replacementViewModel;
                // Storage is started without awaiting, so a storage failure does not affect the UI
                // swap.
                _ = StoreLocalMessageAsync(replacement, CancellationToken.None);
                return;
            }
        }
    }

    private static bool IsPersistedMessage(ChatMessageItemViewModel message)
    {
        // Returns false for a blank id or a "pending_" id. For example, "pending_3f2a…" gives
        // false and "m123" gives true.
        return !string.IsNullOrWhiteSpace(message.MessageId) &&
               !message.MessageId.StartsWith("pending_", StringComparison.Ordinal);
    }

    /// <summary>
    /// Fetches a context page around messageId, using 30 for both counts, and merges it into the
    /// current list without clearing that list. It returns true only when the target could be
    /// scrolled into view. The version and conversation captured here are checked again after every
    /// await, so a conversation switch or a newer load makes the method return false.
    /// </summary>
    private async Task<bool> OpenMessageContextPreservingCurrentAsync(
        ConversationItemViewModel conversation,
        string messageId,
        string statusText,
        long bridgeUntilSeq = 0)
    {
        var version = _messageLoadVersion;
        var context = await _messageService.GetMessageContextAsync(
            _session,
            conversation.ChatType,
            conversation.TargetId,
            messageId,
            30,
            30,
            CancellationToken.None);
        if (version != _messageLoadVersion || SelectedConversation != conversation)
        {
            return false;
        }

        // Storing the page is started without awaiting, so the merge is not delayed by storage.
        _ = StoreLocalMessagesAsync(context.Messages, CancellationToken.None);
        await MergeMessageContextIntoCurrentListAsync(conversation, context, version, statusText);
        if (version != _messageLoadVersion || SelectedConversation != conversation)
        {
            return false;
        }

        await RunOnUiThreadAsync(() => ShowMessagesRequested?.Invoke(this, EventArgs.Empty));
        var scrolled = await RequestScrollMessageIntoViewAsync(messageId);
        // Newer pages are bridged in the background only when the scroll worked and the requested
        // sequence lies beyond the current newer anchor. For example, an anchor of 120 with
        // bridgeUntilSeq 150 starts bridging, while the default of 0 leaves it off whenever the
        // anchor is zero or more.
        if (scrolled && bridgeUntilSeq > _newerConversationSeqAnchor)
        {
            _ = BridgeNewerMessagesUntilAsync(conversation, version, bridgeUntilSeq);
        }

        return scrolled;
    }

    /// <summary>
    /// Works in two UI passes with view-model building in between. The first pass applies group
    /// details, fills in role badges and keeps only messages that RememberMessage has not seen. The
    /// second pass inserts the new rows in conversation order and recomputes the paging state.
    /// </summary>
    private async Task MergeMessageContextIntoCurrentListAsync(
        ConversationItemViewModel conversation,
        MessageContextPage context,
        int version,
        string statusText)
    {
        // Filled inside the first UI callback and read only after that callback has been awaited.
        var messagesToInsert = new List<HistoryMessageItem>();
        await RunOnUiThreadAsync(() =>
        {
            // On a stale load this list stays empty, and the check after the build returns before
            // anything is inserted.
            if (version != _messageLoadVersion || SelectedConversation != conversation)
            {
                return;
            }

            if (context.GroupInfo != null && conversation.ChatType == 2)
            {
                ApplyChatGroupDetail(context.GroupInfo, conversation, false, null);
            }

            foreach (var item in context.Messages)
            {
                var message = conversation.ChatType == 2
                    ? EnsureGroupMessageRoleBadgeData(item, conversation, context.GroupInfo)
                    : item;
                if (RememberMessage(message))
                {
                    messagesToInsert.Add(message);
                }
            }

            MessageStatusText = statusText;
        });

        var viewModels = await BuildMessageViewModelsAsync(messagesToInsert, _session.UserId, 0);
        if (version != _messageLoadVersion || SelectedConversation != conversation)
        {
            return;
        }

        await RunOnUiThreadAsync(() =>
        {
            if (!IsCurrentMessageLoad(conversation, version))
            {
                return;
            }

            foreach (var viewModel in viewModels)
            {
                InsertMessageInConversationOrder(viewModel);
            }

            _oldestConversationSeq = ResolveOldestConversationSeq();
            // Older paging stays on if it was already on or the page reports more before, but an
            // empty list always turns it off.
            _hasMoreOlderMessages = Messages.Count > 0 && (_hasMoreOlderMessages || context.HasMoreBefore);
            var maxSeq = ResolveMaxConversationSeq(context.Messages);
            // The newer anchor moves to the highest sequence in this page. Newer paging needs
            // HasMoreAfter and a positive maximum, so a page whose maximum is 0 turns newer paging
            // off even when the server reports more.
            _newerConversationSeqAnchor = maxSeq;
            _hasMoreNewerMessages = context.HasMoreAfter && maxSeq > 0;
            _isNewerMessagesLoading = false;
            MessageStatusText = string.Empty;
            RefreshMessageState();
        });
    }

    /// <summary>
    /// Loads up to 8 newer pages, 20 ms apart, until the anchor reaches targetSeq. It stops early
    /// when the version or conversation changes or no newer pages remain. Any exception ends the
    /// loop silently, and callers discard the task.
    /// </summary>
    private async Task BridgeNewerMessagesUntilAsync(ConversationItemViewModel conversation, int version, long targetSeq)
    {
        try
        {
            for (var page = 0; page < 8; page++)
            {
                if (version != _messageLoadVersion ||
                    SelectedConversation != conversation ||
                    !_hasMoreNewerMessages ||
                    _newerConversationSeqAnchor >= targetSeq)
                {
                    return;
                }

                // A page that adds nothing ends the loop only if newer paging has also been turned
                // off; otherwise the checks at the top run again.
                if (await LoadNewerMessagesAsync() <= 0 && !_hasMoreNewerMessages)
                {
                    return;
                }

                await Task.Delay(20);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// The recent, friends and groups lists hold each tab's targets. The filtered list is what the
    /// dialog shows, and it is the list the visible-target counts and select-all read.
    /// </summary>
    public ObservableCollection<CardShareItemViewModel> ForwardTargetRecentItems { get; } = [];
    public ObservableCollection<CardShareItemViewModel> ForwardTargetFriendItems { get; } = [];
    public ObservableCollection<CardShareItemViewModel> ForwardTargetGroupItems { get; } = [];
    public ObservableCollection<CardShareItemViewModel> FilteredForwardTargetItems { get; } = [];
    public RelayCommand CloseForwardDialogCommand { get; }
    public RelayCommand ToggleForwardMessageSelectionCommand { get; }
    public RelayCommand SelectAllForwardMessagesCommand { get; }
    public RelayCommand InvertForwardMessagesCommand { get; }
    public RelayCommand ContinueForwardTargetSelectCommand { get; }
    public RelayCommand BackForwardSelectionCommand { get; }
    public RelayCommand SelectForwardTargetTabCommand { get; }
    public RelayCommand SendForwardToTargetCommand { get; }
    public RelayCommand ToggleForwardTargetSelectionCommand { get; }
    public RelayCommand SetAllForwardVisibleTargetsCommand { get; }
    public RelayCommand ClearForwardTargetsCommand { get; }
    public RelayCommand SendForwardToSelectedTargetsCommand { get; }

    public bool IsForwardDialogOpen
    {
        get => _isForwardDialogOpen;
        private set
        {
            if (SetProperty(ref _isForwardDialogOpen, value))
            {
                // OpenForwardTargetDialog refreshes again explicitly after setting this value,
                // because SetProperty returns false when the value does not change.
                RefreshForwardDialogState();
            }
        }
    }

    public bool IsForwardSelectionMode
    {
        get => _isForwardSelectionMode;
        private set
        {
            if (SetProperty(ref _isForwardSelectionMode, value))
            {
                // Notifies IsComposerVisible because the composer's visibility depends on
                // selection mode.
                OnPropertyChanged(nameof(IsComposerVisible));
                RefreshForwardSelectionState();
            }
        }
    }

    /// <summary>
    /// Always false. Bundle selection happens in the message list while IsForwardSelectionMode is
    /// on.
    /// </summary>
    public bool IsForwardSelectionStepVisible => false;

    public bool IsForwardTargetStepVisible => IsForwardDialogOpen;

    public bool IsForwardTargetLoading
    {
        get => _isForwardTargetLoading;
        private set
        {
            if (SetProperty(ref _isForwardTargetLoading, value))
            {
                RefreshForwardTargetState();
            }
        }
    }

    public bool IsForwardSending
    {
        get => _isForwardSending;
        private set
        {
            if (SetProperty(ref _isForwardSending, value))
            {
                OnPropertyChanged(nameof(ForwardTargetStatusText));
                RefreshForwardSelectionState();
                RefreshForwardTargetSelectionState();
            }
        }
    }

    public string ForwardTargetSearchText
    {
        get => _forwardTargetSearchText;
        set
        {
            // A null value is stored as an empty string, and each change reapplies the filter.
            if (SetProperty(ref _forwardTargetSearchText, value ?? string.Empty))
            {
                ApplyForwardTargetFilter();
            }
        }
    }

    public string ForwardDialogTitle => _isForwardBundleMode ? T("转发聊天记录") : T("转发给");

    /// <summary>
    /// In single mode FirstNonEmpty chooses between the message's quote preview and a localized
    /// prompt. In bundle mode the subtitle shows the selected count.
    /// </summary>
    public string ForwardDialogSubtitle => !_isForwardBundleMode
        ? FirstNonEmpty(_singleForwardMessage?.QuoteSourcePreview ?? string.Empty, T("选择接收对象"))
        : $"{T("已选择")} {ForwardSelectedCount} {T("条聊天记录")}";

    /// <summary>
    /// Recomputed on every read by scanning Messages, and it counts only selected messages that can
    /// still be forwarded.
    /// </summary>
    public int ForwardSelectedCount => Messages.Count(message => message.IsForwardSelected && CanForwardMessage(message));

    public string ForwardSelectionStatusText => ForwardSelectedCount > 0
        ? $"{T("已选择")} {ForwardSelectedCount} {T("条")}"
        : T("请选择要转发的消息");

    public bool HasForwardSelectedMessages => ForwardSelectedCount > 0;

    public bool CanSubmitForwardSelection => ForwardSelectedCount > 0 && !IsForwardSending;

    public string ForwardTargetStatusText => _forwardTargetStatusText;

    public double ForwardTargetLoadProgress
    {
        get => _forwardTargetLoadProgress;
        private set
        {
            // Clamped to the range 0 to 1. The text rounds to a whole percent, so 0.456 shows as
            // "46%".
            if (SetProperty(ref _forwardTargetLoadProgress, Math.Clamp(value, 0d, 1d)))
            {
                OnPropertyChanged(nameof(ForwardTargetLoadProgressText));
            }
        }
    }

    public string ForwardTargetLoadProgressText => $"{Math.Clamp((int)Math.Round(ForwardTargetLoadProgress * 100), 0, 100)}%";

    /// <summary>
    /// "recent", "friends" and "groups" are the only values SelectForwardTargetTab accepts.
    /// </summary>
    public bool IsForwardFriendsTabSelected => _selectedForwardTargetTab == "friends";

    public bool IsForwardGroupsTabSelected => _selectedForwardTargetTab == "groups";

    public bool IsForwardRecentTabSelected => _selectedForwardTargetTab == "recent";

    /// <summary>
    /// Counts distinct selected targets across all three tabs, keyed by CardType and Id. A friend
    /// selected in both the recent and friends lists is counted once.
    /// </summary>
    public int ForwardSelectedTargetCount =>
        EnumerateAllForwardTargets()
            .Where(target => target.IsSelected)
            .GroupBy(target => $"{target.CardType}:{target.Id}", StringComparer.Ordinal)
            .Count();

    public string ForwardSelectedTargetCountText => $"{T("已选择")} {ForwardSelectedTargetCount} {T("个对象")}";

    public bool AreAllVisibleForwardTargetsSelected
    {
        // False for an empty filtered list. Setting it applies the value to every visible target
        // through SetForwardVisibleTargets.
        get => FilteredForwardTargetItems.Count > 0 && FilteredForwardTargetItems.All(target => target.IsSelected);
        set => SetForwardVisibleTargets(value);
    }

    public bool CanSendForwardTargets => !IsForwardSending && !IsForwardTargetLoading && ForwardSelectedTargetCount > 0;

    /// <summary>
    /// With 3 targets selected, the text reads the localized "发送给 3 个". With 0 or 1 selected, it
    /// reads "发送".
    /// </summary>
    public string ForwardSendButtonText => IsForwardSending
        ? T("发送中...")
        : ForwardSelectedTargetCount <= 1
            ? T("发送")
            : $"{T("发送给")} {ForwardSelectedTargetCount} {T("个")}";

    /// <summary>
    /// Both this and the empty-state flag are false while loading, so neither the list nor the
    /// empty state is shown.
    /// </summary>
    public bool HasForwardTargetItems => !IsForwardTargetLoading && FilteredForwardTargetItems.Count > 0;

    public bool IsForwardTargetEmptyVisible => !IsForwardTargetLoading && FilteredForwardTargetItems.Count == 0;

    /// <summary>
    /// Cancels any bundle selection but does not close the dialog, because OpenForwardTargetDialog
    /// reopens and resets it anyway.
    /// </summary>
    private void OpenSingleForwardTargetDialog(ChatMessageItemViewModel message)
    {
        var conversation = SelectedConversation;
        if (conversation == null || !CanForwardMessage(message))
        {
            _showToast(T("该消息暂不支持转发"));
            return;
        }

        CancelForwardSelection(clearDialog: false);
        _forwardSourceConversation = conversation;
        _singleForwardMessage = message;
        _isForwardBundleMode = false;
        OpenForwardTargetDialog();
    }

    /// <summary>
    /// Returns without a toast unless stillCurrent holds, the selection is a ChatType 3
    /// conversation, and the message type is 1, 3, 5, 6, 10 or 11 and not revoked. The stillCurrent
    /// callback is kept so that later checks in CanForwardSourceMessage run it again.
    /// </summary>
    internal void OpenChannelForwardTargetDialog(
        ChatMessageItemViewModel message,
        Func<bool> stillCurrent)
    {
        if (!stillCurrent() ||
            SelectedConversation is not { ChatType: 3 } conversation ||
            message.MessageType is not (1 or 3 or 5 or 6 or 10 or 11) ||
            message.IsRevoked)
        {
            return;
        }

        CancelForwardSelection(clearDialog: false);
        _forwardSourceConversation = conversation;
        _singleForwardMessage = message;
        _channelForwardValidation = stillCurrent;
        _isForwardBundleMode = false;
        OpenForwardTargetDialog();
    }

    private bool CanForwardSourceMessage(ChatMessageItemViewModel message)
    {
        // While a channel validation is set, only the exact message object opened for forwarding
        // passes, and only while its callback still returns true.
        return _channelForwardValidation is { } stillCurrent
            ? ReferenceEquals(message, _singleForwardMessage) &&
              stillCurrent() &&
              !message.IsRevoked &&
              message.MessageType is 1 or 3 or 5 or 6 or 10 or 11
            : CanForwardMessage(message);
    }

    internal void NotifyChannelMessageAction(string text)
    {
        _showToast(T(text));
    }

    /// <summary>
    /// Closes any open dialog and clears every earlier selection before preselecting the initial
    /// message. The expression panel is closed while selection mode is on.
    /// </summary>
    private void EnterForwardSelectionMode(ChatMessageItemViewModel initialMessage)
    {
        var conversation = SelectedConversation;
        if (conversation == null || !CanForwardMessage(initialMessage))
        {
            _showToast(T("该消息暂不支持选择转发"));
            return;
        }

        CloseForwardDialog();
        ClearForwardMessageSelections();
        _forwardSourceConversation = conversation;
        _singleForwardMessage = null;
        _isForwardBundleMode = true;
        IsExpressionPanelOpen = false;
        initialMessage.IsForwardSelected = true;
        IsForwardSelectionMode = true;
        RefreshForwardSelectionState();
    }

    /// <summary>
    /// Resets the three lists, the tab, the search text, the progress and the status before opening
    /// the dialog, then starts loading without awaiting.
    /// </summary>
    private void OpenForwardTargetDialog()
    {
        ForwardTargetRecentItems.Clear();
        ForwardTargetFriendItems.Clear();
        ForwardTargetGroupItems.Clear();
        FilteredForwardTargetItems.Clear();
        _selectedForwardTargetTab = "recent";
        ForwardTargetSearchText = string.Empty;
        ForwardTargetLoadProgress = 0d;
        _forwardTargetStatusText = T("选择要发送给谁");
        IsForwardDialogOpen = true;
        RefreshForwardDialogState();
        _ = LoadForwardTargetsAsync();
    }

    private void CloseForwardDialog(object? parameter = null)
    {
        // Ends the Forward picker scope begun in LoadForwardTargetsAsync.
        EndFriendPicker(FriendPickerKind.Forward);
        IsForwardTargetLoading = false;
        IsForwardDialogOpen = false;
        _singleForwardMessage = null;
        _channelForwardValidation = null;
        // While selection mode is still on, the source conversation and bundle mode are kept, so
        // closing the dialog returns the user to their selection.
        if (!IsForwardSelectionMode)
        {
            _forwardSourceConversation = null;
            _isForwardBundleMode = false;
        }

        ForwardTargetRecentItems.Clear();
        ForwardTargetFriendItems.Clear();
        ForwardTargetGroupItems.Clear();
        FilteredForwardTargetItems.Clear();
        ForwardTargetSearchText = string.Empty;
        ForwardTargetLoadProgress = 0d;
        _forwardTargetStatusText = T("选择要发送给谁");
        RefreshForwardDialogState();
        RefreshForwardTargetState();
    }

    private void ToggleForwardMessageSelection(object? parameter)
    {
        if (parameter is not ChatMessageItemViewModel message || !CanForwardMessage(message))
        {
            return;
        }

        // Ignores parameters that are not a forwardable message.
        message.IsForwardSelected = !message.IsForwardSelected;
        RefreshForwardSelectionState();
    }

    private void SetForwardMessageSelection(bool selected)
    {
        foreach (var message in Messages)
        {
            // Messages that cannot be forwarded are left as they are, both here and when
            // inverting.
            if (!CanForwardMessage(message))
            {
                continue;
            }

            message.IsForwardSelected = selected;
        }

        RefreshForwardSelectionState();
    }

    private void InvertForwardMessageSelection()
    {
        foreach (var message in Messages)
        {
            if (!CanForwardMessage(message))
            {
                continue;
            }

            message.IsForwardSelected = !message.IsForwardSelected;
        }

        RefreshForwardSelectionState();
    }

    private void ContinueForwardTargetSelect()
    {
        // Requires at least one selected message. The ??= keeps the source conversation recorded
        // when selection mode was entered.
        if (ForwardSelectedCount <= 0)
        {
            _showToast(T("请选择要转发的聊天记录"));
            return;
        }

        _isForwardBundleMode = true;
        _singleForwardMessage = null;
        _forwardSourceConversation ??= SelectedConversation;
        OpenForwardTargetDialog();
    }

    private void BackForwardSelection()
    {
        // With the dialog closed, Back leaves selection mode. With the dialog open, it only closes
        // the dialog and keeps the selection.
        if (IsForwardSelectionMode && !IsForwardDialogOpen)
        {
            CancelForwardSelection(clearDialog: false);
            return;
        }

        CloseForwardDialog();
    }

    private void CancelForwardSelection(object? parameter = null)
    {
        CancelForwardSelection(clearDialog: true);
    }

    /// <summary>
    /// Callers pass false when they are about to reopen the dialog themselves.
    /// </summary>
    private void CancelForwardSelection(bool clearDialog)
    {
        if (clearDialog)
        {
            CloseForwardDialog();
        }

        ClearForwardMessageSelections();
        IsForwardSelectionMode = false;
        _isForwardBundleMode = false;
        _forwardSourceConversation = null;
        _singleForwardMessage = null;
        _channelForwardValidation = null;
        RefreshForwardSelectionState();
    }

    private void ClearForwardMessageSelections()
    {
        foreach (var message in Messages)
        {
            message.IsForwardSelected = false;
        }
    }

    private void SelectForwardTargetTab(object? parameter)
    {
        // The parameter is trimmed, and any value other than the three tab names is ignored.
        var tab = parameter?.ToString()?.Trim();
        if (tab != "recent" && tab != "friends" && tab != "groups")
        {
            return;
        }

        _selectedForwardTargetTab = tab;
        OnPropertyChanged(nameof(IsForwardFriendsTabSelected));
        OnPropertyChanged(nameof(IsForwardGroupsTabSelected));
        ApplyForwardTargetFilter();
    }

    /// <summary>
    /// Recent targets load first, then friends. Once friends are loaded, the loading flag is
    /// cleared and progress set to full, so the list is usable while groups are still loading.
    /// Every UI update goes through the picker scope, whose context is current only while the
    /// dialog is open. A cancellation ends quietly, other errors are reported through the scope,
    /// and the loading flag is cleared again in every case.
    /// </summary>
    private async Task LoadForwardTargetsAsync()
    {
        var scope = BeginFriendPicker(FriendPickerKind.Forward);
        scope.IsContextCurrent = () => IsForwardDialogOpen;
        IsForwardTargetLoading = true;
        try
        {
            LoadRecentForwardTargets();
            await LoadAllForwardFriendsAsync(scope);
            await OnFriendPickerUiAsync(scope, () =>
            {
                IsForwardTargetLoading = false;
                ForwardTargetLoadProgress = 1;
            });
            await LoadAllForwardGroupsAsync(scope);
            await OnFriendPickerUiAsync(scope, ApplyForwardTargetFilter);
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
            await OnFriendPickerUiAsync(scope, () => IsForwardTargetLoading = false);
        }
    }
}
