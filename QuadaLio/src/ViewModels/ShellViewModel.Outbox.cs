using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Local message storage for the shell: message bodies, per-conversation sync cursors, and the
/// outbox that keeps unsent messages and replays them until the server takes them.
/// </summary>
public sealed partial class ShellViewModel
{
    private const int OutboxReplayBatchSize = 20;
    private static readonly TimeSpan[] OutboxReplayDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
    ];

    /// <summary>
    /// Writes the message body to the local store; false when the write failed.
    /// </summary>
    private async Task<bool> StoreLocalMessageAsync(HistoryMessageItem message, CancellationToken cancellationToken)
    {
        try
        {
            await _localMessageStore.UpsertAsync(_session, message, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppDebugLog.Exception("local-message-store", exception);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private async Task<bool> StoreLocalMessagesAsync(IEnumerable<HistoryMessageItem> messages, CancellationToken cancellationToken)
    {
        var list = messages.ToList();
        if (list.Count == 0)
        {
            return true;
        }

        try
        {
            await _localMessageStore.UpsertManyAsync(_session, list, cancellationToken);
            return true;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppDebugLog.Exception("local-message-store", exception);
            return false;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Moves the conversation's stored sync cursor up to the message's sequence. The cursor only
    /// advances past a message whose body is stored here; callers that have just stored it pass
    /// forceCursorUpdate or persistAuthoritativeBundle to skip that check.
    /// </summary>
    private async Task PersistMessageCursorAsync(
        HistoryMessageItem message,
        CancellationToken cancellationToken,
        bool forceCursorUpdate = false,
        bool persistAuthoritativeBundle = false)
    {
        var sequence = ParseConversationSeq(message.ConversationSeq);
        var targetId = ResolveRealtimeConversationTargetId(message);
        if (sequence <= 0 || message.ChatType is not (1 or 2) || string.IsNullOrWhiteSpace(targetId))
        {
            return;
        }

        try
        {
            if (!forceCursorUpdate
                && !persistAuthoritativeBundle
                && !await _localMessageStore.ContainsMessageAsync(_session, message, cancellationToken))
            {
                return;
            }

            await _conversationSyncCursorStore.UpsertLastSeqAsync(
                _session,
                message.ChatType,
                targetId,
                message.ConversationId,
                sequence,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("message-cursor", exception);
        }
    }

    /// <summary>
    /// The conversation a message belongs to from this user's side: the group, or the peer of a
    /// private message.
    /// </summary>
    private string ResolveRealtimeConversationTargetId(HistoryMessageItem message)
    {
        if (message.ChatType == 2)
        {
            return message.ToId?.Trim() ?? string.Empty;
        }

        return string.Equals(message.FromUserId?.Trim(), _session.UserId, StringComparison.Ordinal)
            ? message.ToId?.Trim() ?? string.Empty
            : message.FromUserId?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Keeps the pending message in the outbox under its client id until the server confirms it.
    /// </summary>
    private Task EnqueueOutboxAsync(
        ConversationItemViewModel conversation,
        HistoryMessageItem pendingMessage,
        int messageType,
        string rawContent,
        string contentText,
        CancellationToken cancellationToken)
    {
        return _localMessageStore.EnqueueOutboxAsync(
            _session,
            new LocalMessageOutboxItem
            {
                ClientMessageId = pendingMessage.MessageId,
                ChatType = conversation.ChatType,
                TargetId = conversation.TargetId,
                ConversationId = conversation.ConversationId,
                MessageType = messageType,
                ContentText = contentText ?? string.Empty,
                RawContent = rawContent,
                CreatedAt = pendingMessage.SendTimestamp,
            },
            cancellationToken);
    }

    /// <summary>
    /// The pending bubble of an outbox row, as it looked when it was first sent.
    /// </summary>
    private HistoryMessageItem CreatePendingMessageFromOutbox(LocalMessageOutboxItem item, ConversationItemViewModel conversation)
    {
        var timestamp = item.CreatedAt > 0 ? item.CreatedAt : DateTimeOffset.Now.ToUnixTimeSeconds();
        var outgoingGroupRole = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRole() : 0;
        return new HistoryMessageItem
        {
            MessageId = item.ClientMessageId,
            ConversationId = FirstNonEmpty(item.ConversationId, conversation.ConversationId),
            ConversationSeq = string.Empty,
            ChatType = item.ChatType,
            ToId = item.TargetId,
            MessageType = item.MessageType,
            FromUserId = _session.UserId,
            FromNickname = FirstNonEmpty(_session.DisplayName, _session.Username, T("我")),
            FromAvatarUrl = _session.AvatarUrl,
            FromRole = outgoingGroupRole,
            FromRoleLabel = conversation.ChatType == 2 ? ResolveCurrentUserMessageGroupRoleLabel(outgoingGroupRole) : string.Empty,
            ContentText = item.ContentText,
            RawContent = item.RawContent,
            ApiBaseUrl = _session.ApiBaseUrl,
            SendTimeText = TimeLabelFormatter.FormatChatTime(timestamp),
            SendTimestamp = timestamp,
        };
    }

    /// <summary>
    /// Starts the replay loop, or asks a running one for one more pass.
    /// </summary>
    private void StartOutboxReplay()
    {
        Interlocked.Exchange(ref _outboxReplayRequested, 1);
        if (Interlocked.CompareExchange(ref _outboxReplayInFlight, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(RunOutboxReplayAsync);
    }

    /// <summary>
    /// Sends the outbox rows in order. A transient failure waits with growing delays and tries the
    /// batch again; a refused row is dropped and its bubble removed. The loop ends when the outbox
    /// is empty and no new pass was asked for.
    /// </summary>
    private async Task RunOutboxReplayAsync()
    {
        var attempt = 0;
        var token = ShellLifetimeToken;
        try
        {
            while (!token.IsCancellationRequested && Interlocked.Exchange(ref _outboxReplayRequested, 0) == 1)
            {
                var batch = await _localMessageStore.GetOutboxBatchAsync(_session, OutboxReplayBatchSize, token);
                var transientFailure = false;
                foreach (var item in batch)
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    try
                    {
                        var sent = await _tcpMessageClient.SendMessageAsync(
                            _session,
                            item.ChatType,
                            item.TargetId,
                            item.MessageType,
                            item.RawContent,
                            item.ClientMessageId,
                            token);
                        await DeleteOutboxAndListOverlayAsync(item.ClientMessageId, CancellationToken.None);
                        await ApplyReplayedOutboxMessageAsync(item, sent);
                    }
                    catch (Exception exception) when (IsTransientSendException(exception) && !token.IsCancellationRequested)
                    {
                        await _localMessageStore.MarkOutboxAttemptAsync(_session, item.ClientMessageId, FormatExceptionMessage(exception), CancellationToken.None);
                        transientFailure = true;
                        break;
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        await DeleteOutboxAndListOverlayAsync(item.ClientMessageId, CancellationToken.None);
                        await RunOnUiThreadAsync(() => RemovePendingMessageById(item.ClientMessageId));
                        NotifySendFailure(exception);
                    }
                }

                if (transientFailure)
                {
                    await Task.Delay(OutboxReplayDelays[Math.Min(attempt, OutboxReplayDelays.Length - 1)], token);
                    attempt++;
                    Interlocked.Exchange(ref _outboxReplayRequested, 1);
                }
                else if (batch.Count >= OutboxReplayBatchSize)
                {
                    attempt = 0;
                    Interlocked.Exchange(ref _outboxReplayRequested, 1);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("outbox-replay", exception);
        }
        finally
        {
            Interlocked.Exchange(ref _outboxReplayInFlight, 0);
            if (Volatile.Read(ref _outboxReplayRequested) == 1 && !token.IsCancellationRequested)
            {
                StartOutboxReplay();
            }
        }
    }

    /// <summary>
    /// Shows a message the replay delivered: the conversation preview moves on and, in the open
    /// chat, the pending bubble becomes the sent one.
    /// </summary>
    private async Task ApplyReplayedOutboxMessageAsync(LocalMessageOutboxItem item, HistoryMessageItem sent)
    {
        var stored = await StoreLocalMessageAsync(sent, ShellLifetimeToken);
        var conversation = Conversations.FirstOrDefault(candidate =>
            candidate.ChatType == item.ChatType
            && string.Equals(candidate.TargetId, item.TargetId, StringComparison.Ordinal));
        if (conversation is not null)
        {
            sent = EnsureGroupMessageRoleBadgeData(sent, conversation);
        }

        var viewModel = await BuildMessageViewModelAsync(sent, _session.UserId);
        await RunOnUiThreadAsync(() =>
        {
            var isCurrentConversation = conversation is not null
                && IsChatWorkspacePageVisible
                && ReferenceEquals(SelectedConversation, conversation);
            UpdateConversationPreview(sent, isCurrentConversation);
            if (!isCurrentConversation || conversation is null)
            {
                return;
            }

            var pending = CreatePendingMessageFromOutbox(item, conversation);
            if (!TryReplacePendingMessage(pending, sent, viewModel) && RememberMessage(sent))
            {
                InsertMessageInConversationOrder(viewModel);
            }

            RefreshMessageState();
        });
        if (stored)
        {
            await PersistMessageCursorAsync(sent, ShellLifetimeToken, forceCursorUpdate: true);
        }
    }
}
