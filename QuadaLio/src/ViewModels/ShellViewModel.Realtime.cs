using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Realtime events that update the shell: session token refresh, forced sign-out, connection
/// loss and recovery, peer presence, read receipts, unread sync, group message notices, edits
/// and pins.
/// </summary>
public sealed partial class ShellViewModel
{
    private static readonly TimeSpan ConversationRecoveryMinInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Takes the refreshed session when it still belongs to this user, device and token.
    /// </summary>
    private void SaveSessionTokenIfAllowed(SessionTokenRefreshedEventArgs e)
    {
        new HandleSessionTokenRefreshedAsyncLocal { vm = this, e = e }.ApplyRefreshedSession();
    }

    private void HandleAuthKicked(string title, string message)
    {
        // A kick posted before disposal but run after it belongs to a shell the host has already
        // replaced (such as an ended debug session), so it must not log out the current one.
        if (Volatile.Read(ref _disposeStarted) != 0)
        {
            return;
        }
        new HandleAuthenticationInvalidatedLocal { vm = this, title = title, message = message }.RequestForcedLogout();
    }

    private async Task HandleRealtimeConnectionFailureAsync(string reason)
    {
        if (IsAutoSwitchingEndpoint)
        {
            Interlocked.Exchange(ref _endpointAutoSwitchInFlight, 0);
            return;
        }

        await AutoSwitchEndpointAsync(reason);
    }

    /// <summary>
    /// The server's endpoint list changed: while the connection is down, a new node is looked for
    /// at once; otherwise the change waits for the next failure.
    /// </summary>
    private void OnEndpointConfigurationChangedReceived(object? sender, EndpointConfigurationChangedNotification notification)
    {
        if (string.Equals(notification.Revision, _lastAppliedEndpointChangeRevision, StringComparison.Ordinal))
        {
            return;
        }

        _pendingEndpointChange = notification;
        AppDebugLog.Info($"endpoint-config-changed revision={notification.Revision} node={notification.NodeId}");
        if (_isRealtimeConnectionReady || Interlocked.CompareExchange(ref _endpointAutoSwitchInFlight, 1, 0) != 0)
        {
            return;
        }

        _lastAppliedEndpointChangeRevision = notification.Revision;
        Avalonia.Threading.Dispatcher.UIThread.Post(async () => await HandleRealtimeConnectionFailureAsync("endpoint-config-changed"));
    }

    /// <summary>
    /// After a reconnect the session list is fetched again, at most every few seconds unless
    /// forced, so missed messages show up in the list.
    /// </summary>
    private void StartConversationRecovery(bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        if (!force && now - _lastConversationRecoveryStartedUtc < ConversationRecoveryMinInterval)
        {
            return;
        }

        _lastConversationRecoveryStartedUtc = now;
        Interlocked.Increment(ref _conversationRecoveryTicket);
        CancelAndDispose(ref _conversationRecoveryCts);
        _conversationRecoveryCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _ = RefreshAccountListAsync("sessions", false);
        _ = RefreshAccountListAsync("friends", false);
    }

    /// <summary>
    /// Presence is followed for the peer of the open private chat; any other chat clears it.
    /// </summary>
    private void RestartChatPeerPresenceSubscription(ConversationItemViewModel? conversation)
    {
        CancelAndDispose(ref _friendPresenceCts);
        var targetId = conversation is { ChatType: 1, IsSystemNotice: false, IsAIAssistant: false } ? conversation.TargetId : null;
        if (!string.Equals(_friendPresenceTargetId, targetId, StringComparison.Ordinal))
        {
            _friendPresenceVersion = 0;
            _friendPresenceOnline = false;
            _friendPresenceLastSeenAt = null;
        }

        _friendPresenceTargetId = targetId;
        _friendPresenceRequestId = targetId is null ? null : Guid.NewGuid().ToString("N");
        _friendPresenceSubscriptionId = null;
        if (targetId is not null)
        {
            _friendPresenceCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        }
    }

    /// <summary>
    /// Presence pushes for the followed peer update the chat header; an older version than the
    /// one shown is ignored.
    /// </summary>
    private void OnUserPresenceChanged(object? sender, UserPresenceNotification notification)
    {
        if (notification.IsError || string.IsNullOrWhiteSpace(notification.TargetUserId))
        {
            return;
        }

        _ = RunOnUiThreadAsync(() =>
        {
            if (!string.Equals(notification.TargetUserId, _friendPresenceTargetId, StringComparison.Ordinal)
                || (notification.Version > 0 && notification.Version < _friendPresenceVersion))
            {
                return;
            }

            _friendPresenceVersion = Math.Max(_friendPresenceVersion, notification.Version);
            _friendPresenceOnline = notification.Online;
            _friendPresenceLastSeenAt = notification.LastSeenAt ?? _friendPresenceLastSeenAt;
            if (!string.IsNullOrWhiteSpace(notification.SubscriptionId))
            {
                _friendPresenceSubscriptionId = notification.SubscriptionId;
            }

            _chatPeerStatusText = _friendPresenceOnline ? T("在线") : T("离线");
            RefreshChatHeaderState();
        });
    }

    /// <summary>
    /// Without a connection no presence is known, so the peer's status is cleared until the next
    /// push.
    /// </summary>
    private void HandleRealtimePresenceConnectionLost()
    {
        _friendPresenceSubscriptionId = null;
        _friendPresenceVersion = 0;
        if (_friendPresenceTargetId is null || string.IsNullOrWhiteSpace(_chatPeerStatusText))
        {
            return;
        }

        _chatPeerStatusText = string.Empty;
        RefreshChatHeaderState();
    }

    /// <summary>
    /// The peer has read the user's private messages up to a sequence (or the listed ids); those
    /// bubbles show as read.
    /// </summary>
    private Task HandleReadReceiptAsync(ReadReceiptNotification notification)
    {
        if (notification.ChatType != 1 || string.Equals(notification.FromUserId, _session.UserId, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }

        var ids = notification.MessageIds.ToHashSet(StringComparer.Ordinal);
        return RunOnUiThreadAsync(() =>
        {
            var conversation = SelectedConversation;
            if (conversation is not { ChatType: 1 }
                || !string.Equals(conversation.TargetId, notification.FromUserId, StringComparison.Ordinal))
            {
                return;
            }

            foreach (var message in Messages)
            {
                if (!message.IsMine || !message.IsDeliveryUnread)
                {
                    continue;
                }

                var sequence = ParseConversationSeq(message.ConversationSeq);
                if (ids.Contains(message.MessageId) || (notification.LastReadSeq > 0 && sequence > 0 && sequence <= notification.LastReadSeq))
                {
                    message.SetRead();
                }
            }
        });
    }

    /// <summary>
    /// Another device of this user read a conversation: its unread count follows.
    /// </summary>
    private Task HandleSessionUnreadSyncAsync(SessionUnreadSyncNotification notification)
    {
        return RunOnUiThreadAsync(() =>
        {
            var key = $"{notification.ChatType}:{notification.TargetId}";
            RememberListRead(key, notification.ReadSeq);
            var conversation = FindConversationByIdentity(key);
            if (conversation is null)
            {
                return;
            }

            var unread = notification.ReadSeq > 0 && conversation.LatestSeq > 0 && notification.ReadSeq >= conversation.LatestSeq
                ? 0
                : Math.Max(0, notification.UnreadCount);
            conversation.SetUnreadCount(unread);
            RefreshConversationState();
        });
    }

    /// <summary>
    /// A lightweight notice of a new group message: the open group catches up by sync, any other
    /// group gets the preview, one more unread and a notification.
    /// </summary>
    private Task HandleGroupMessageNotificationAsync(GroupMessageNotification notification)
    {
        return RunOnUiThreadAsync(() =>
        {
            var conversation = FindConversationByIdentity("2:" + notification.GroupId);
            if (conversation is null)
            {
                HintListSync("sessions");
                return;
            }

            var sequence = ParseConversationSeq(notification.ConversationSeq);
            if (ReferenceEquals(SelectedConversation, conversation) && IsChatWorkspacePageVisible)
            {
                if (sequence <= 0 || sequence > ResolveNewestConversationSeq())
                {
                    StartIncrementalSync(conversation, _messageLoadVersion, _messageLoadCts?.Token ?? ShellLifetimeToken);
                }

                return;
            }

            if (sequence > 0 && conversation.LatestSeq >= sequence)
            {
                return;
            }

            conversation.ApplyLatest(
                BuildConversationPreview(notification),
                FirstNonEmpty(notification.SendTimeText, TimeLabelFormatter.FormatConversationTime(notification.SendTimestamp)),
                notification.SendTimestamp,
                string.Empty,
                sequence);
            if (!string.Equals(notification.FromUserId, _session.UserId, StringComparison.Ordinal))
            {
                conversation.SetUnreadCount(conversation.UnreadCount + 1);
            }

            MoveConversationToTop(conversation);
            RefreshConversationState();
            NotifyIncomingGroupMessage(notification, conversation);
        });
    }

    private async Task<bool> IsLocalMessageKnownAsync(HistoryMessageItem message, CancellationToken cancellationToken)
    {
        try
        {
            return await _localMessageStore.ContainsMessageAsync(_session, message, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppDebugLog.Exception("local-message-known", exception);
            return false;
        }
    }

    /// <summary>
    /// A revoked message that is the conversation's latest changes the list preview to the
    /// revoke notice.
    /// </summary>
    private void ApplyConversationRevokePreview(HistoryMessageItem message, ConversationItemViewModel conversation)
    {
        var sequence = ParseConversationSeq(message.ConversationSeq);
        if (sequence > 0 && conversation.LatestSeq > 0 && sequence < conversation.LatestSeq)
        {
            return;
        }

        conversation.ApplyLatest(
            BuildConversationRevokePreview(message),
            conversation.Time,
            conversation.LatestTimestamp,
            string.Empty,
            sequence);
        RefreshConversationState();
    }

    /// <summary>
    /// An edited message replaces its bubble in the open chat and its stored copy.
    /// </summary>
    private void OnRealtimeMessageEdited(object? sender, HistoryMessageItem message)
    {
        _ = StoreLocalMessageAsync(message, ShellLifetimeToken);
        _ = RunOnUiThreadAsync(() =>
        {
            var original = Messages.FirstOrDefault(item => string.Equals(item.MessageId, message.MessageId, StringComparison.Ordinal));
            if (original is not null)
            {
                ReplaceRenderedMessage(original, message, preserveReceipt: true);
            }

            var conversation = FindConversationForMessage(message);
            if (conversation is not null)
            {
                _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
                if (ParseConversationSeq(message.ConversationSeq) >= conversation.LatestSeq)
                {
                    UpdateConversationPreview(message);
                }
            }
        });
    }

    /// <summary>
    /// A pin or unpin in the open conversation updates its pinned bar.
    /// </summary>
    private void OnRealtimeMessagePinChangedReceived(object? sender, MessagePinNotification notification)
    {
        _ = RunOnUiThreadAsync(() =>
        {
            var conversation = SelectedConversation;
            if (conversation is null || conversation.ChatType != notification.ChatType)
            {
                return;
            }

            var target = notification.TargetId;
            var matches = string.Equals(conversation.TargetId, target, StringComparison.Ordinal)
                || (conversation.ChatType == 1 && string.Equals(target, _session.UserId, StringComparison.Ordinal));
            if (!matches)
            {
                return;
            }

            if (notification.Pinned)
            {
                RefreshPinnedMessagesForCurrentConversation();
            }
            else
            {
                RemovePinnedMessageByMessageId(notification.MessageId);
            }
        });
    }
}
