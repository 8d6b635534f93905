using System.Globalization;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Catch-up sync of the open conversation: messages newer than the newest one shown are fetched
/// page by page and merged in sequence order. One sync runs at a time; a request during a run
/// queues one more pass.
/// </summary>
public sealed partial class ShellViewModel
{
    private const int IncrementalSyncPageSize = 100;

    /// <summary>
    /// True while this load version is current and the conversation is still the open one.
    /// </summary>
    private bool IsCurrentMessageLoad(ConversationItemViewModel conversation, int version)
    {
        return version == _messageLoadVersion && ReferenceEquals(SelectedConversation, conversation);
    }

    /// <summary>
    /// The lowest conversation sequence shown, as the paging cursor string; "0" when none.
    /// </summary>
    private string ResolveOldestConversationSeq()
    {
        var oldest = Messages
            .Select(message => ParseConversationSeq(message.ConversationSeq))
            .Where(sequence => sequence > 0)
            .DefaultIfEmpty(0L)
            .Min();
        return oldest.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The highest conversation sequence shown; 0 when none.
    /// </summary>
    private long ResolveNewestConversationSeq()
    {
        return Messages
            .Select(message => ParseConversationSeq(message.ConversationSeq))
            .DefaultIfEmpty(0L)
            .Max();
    }

    private static long ResolveMaxConversationSeq(IEnumerable<HistoryMessageItem> messages)
    {
        return messages
            .Select(message => ParseConversationSeq(message.ConversationSeq))
            .DefaultIfEmpty(0L)
            .Max();
    }

    /// <summary>
    /// The group sync progress of this load, started from the newest shown sequence the first
    /// time it is asked for.
    /// </summary>
    private MessageSyncProgress CurrentGroupSyncProgress(int version)
    {
        if (_groupSyncVersion != version || _groupSyncProgress is null)
        {
            _groupSyncVersion = version;
            _groupSyncProgress = new MessageSyncProgress(ResolveNewestConversationSeq());
        }

        return _groupSyncProgress;
    }

    private void StartIncrementalSync(ConversationItemViewModel conversation, int version, CancellationToken token)
    {
        Interlocked.Exchange(ref _incrementalSyncRequested, 1);
        if (Interlocked.CompareExchange(ref _incrementalSyncRunning, 1, 0) != 0)
        {
            return;
        }

        _ = RunIncrementalSyncAsync(conversation, version, token);
    }

    private async Task RunIncrementalSyncAsync(ConversationItemViewModel conversation, int version, CancellationToken token)
    {
        try
        {
            while (!token.IsCancellationRequested && Interlocked.Exchange(ref _incrementalSyncRequested, 0) == 1)
            {
                await SyncCurrentConversationMessagesSafelyAsync(conversation, version, token);
            }
        }
        finally
        {
            Volatile.Write(ref _incrementalSyncRunning, 0);
            if (Volatile.Read(ref _incrementalSyncRequested) == 1 && !token.IsCancellationRequested)
            {
                StartIncrementalSync(conversation, version, token);
            }
        }
    }

    /// <summary>
    /// Background work for a conversation (sync, history repair) may apply its result only while
    /// its token is live, the message load it was started for is still the current one and the
    /// conversation is still the one on screen.
    /// </summary>
    private bool CanApplyConversationWork(int version, ConversationItemViewModel conversation, CancellationToken token)
    {
        return !token.IsCancellationRequested
            && version == Volatile.Read(ref _messageLoadVersion)
            && ReferenceEquals(SelectedConversation, conversation);
    }

    /// <summary>
    /// Runs one catch-up sync; failures are logged and never thrown, so callers may fire and
    /// forget it.
    /// </summary>
    private async Task SyncCurrentConversationMessagesSafelyAsync(ConversationItemViewModel conversation, int version, CancellationToken token)
    {
        try
        {
            await SyncCurrentConversationMessagesAsync(conversation, version, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("incremental-sync", exception);
        }
    }

    private async Task SyncCurrentConversationMessagesAsync(ConversationItemViewModel conversation, int version, CancellationToken token)
    {
        var locals = new IncrementalSyncLocal { version = version, vm = this, conversation = conversation };
        await RunOnUiThreadAsync(locals.CaptureSyncStart);
        if (!locals.isCurrentConversation || conversation.ChatType is not (1 or 2))
        {
            return;
        }

        var withGroupInfo = locals.needsGroupBootstrap;
        HistoryMessageItem? newestMessage = null;
        while (!token.IsCancellationRequested)
        {
            var afterSeq = locals.afterSeqValue.ToString(CultureInfo.InvariantCulture);
            var page = conversation.ChatType == 2
                ? await _messageService.GetGroupSyncAsync(_session, conversation.TargetId, afterSeq, IncrementalSyncPageSize, token, withGroupInfo)
                : await _messageService.GetPrivateSyncAsync(_session, conversation.TargetId, afterSeq, IncrementalSyncPageSize, token);
            withGroupInfo = false;
            var advanced = locals.groupProgress is { } progress
                ? progress.ApplyPage(page)
                : AdvancePrivateSync(locals, page);
            if (page.Messages.Count > 0 && await StoreLocalMessagesAsync(page.Messages, token))
            {
                newestMessage = page.Messages.MaxBy(item => ParseConversationSeq(item.ConversationSeq));
            }

            await RunOnUiThreadAsync(() => MergeSyncedMessages(conversation, version, page));
            if (conversation.ChatType == 2)
            {
                await RunOnUiThreadAsync(locals.RefreshGroupProgress);
            }

            if (!advanced || !page.HasMore || page.Messages.Count == 0 || !IsCurrentMessageLoad(conversation, version))
            {
                break;
            }
        }

        if (newestMessage is not null)
        {
            await PersistMessageCursorAsync(newestMessage, token, forceCursorUpdate: true);
        }

        await RunOnUiThreadAsync(locals.QueueReadReport);
    }

    private static bool AdvancePrivateSync(IncrementalSyncLocal locals, HistoryMessagesPage page)
    {
        var previous = locals.afterSeqValue;
        locals.afterSeqValue = Math.Max(Math.Max(locals.afterSeqValue, page.NextSequence), ResolveMaxConversationSeq(page.Messages));
        return locals.afterSeqValue > previous;
    }

    /// <summary>
    /// Adds the page's new messages to the open chat in sequence order and moves the
    /// conversation's preview to the newest of them.
    /// </summary>
    private void MergeSyncedMessages(ConversationItemViewModel conversation, int version, HistoryMessagesPage page)
    {
        if (!IsCurrentMessageLoad(conversation, version))
        {
            return;
        }

        if (conversation.ChatType == 2 && page.GroupInfo is not null)
        {
            ApplyChatGroupDetail(page.GroupInfo, conversation);
        }

        var appended = false;
        foreach (var message in page.Messages.OrderBy(item => ParseConversationSeq(item.ConversationSeq)))
        {
            if (!RememberMessage(message))
            {
                continue;
            }

            var viewModel = CreateChatMessageViewModel(EnsureGroupMessageRoleBadgeData(message, conversation), _session.UserId);
            ApplySingleChatDeliveryStatus(viewModel, message, _session.UserId, page.PeerLastReadSeq);
            InsertMessageInConversationOrder(viewModel);
            appended = true;
        }

        if (!appended)
        {
            return;
        }

        var newest = page.Messages.MaxBy(item => ParseConversationSeq(item.ConversationSeq));
        if (newest is not null)
        {
            UpdateConversationPreview(newest);
        }

        _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
        RemoveHistoryEndTip();
        MessageStatusText = string.Empty;
        RefreshMessageState();
        RealtimeMessageAppendedRequested?.Invoke(this, EventArgs.Empty);
    }
}
