using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// The open conversation's message list: which messages are known, their row view models, the
/// history end tip and the requests the chat view listens to.
/// </summary>
public sealed partial class ShellViewModel
{
    private static readonly HttpClient MediaDownloadHttpClient = new() { Timeout = TimeSpan.FromSeconds(60) };

    public event EventHandler? ScrollMessagesToBottomRequested;

    public event EventHandler? ShowMessagesRequested;

    public event EventHandler? RealtimeMessageAppendedRequested;

    public event EventHandler<MessageScrollTargetEventArgs>? ScrollMessageIntoViewRequested;

    public event EventHandler? PrepareMessagesReloadRequested;

    public event EventHandler? AIAssistantStreamUpdatedRequested;

    /// <summary>
    /// Raises every state the message pane derives from the message list.
    /// </summary>
    private void RefreshMessageState()
    {
        OnPropertyChanged(nameof(HasMessages));
        OnPropertyChanged(nameof(IsMessageStatusVisible));
        OnPropertyChanged(nameof(IsChatPlaceholderVisible));
        OnPropertyChanged(nameof(IsComposerVisible));
    }

    /// <summary>
    /// Records the message as shown; false when it was already known, so callers add each
    /// message once.
    /// </summary>
    private bool RememberMessage(HistoryMessageItem message)
    {
        var key = GetMessageKey(message);
        return string.IsNullOrWhiteSpace(key) || _loadedMessageKeys.Add(key);
    }

    private ChatMessageItemViewModel CreateChatMessageViewModel(HistoryMessageItem message, string currentUserId)
    {
        return new ChatMessageItemViewModel(message, currentUserId, ResolveStickerCatalogItemAsync);
    }

    /// <summary>
    /// Builds the row off the UI thread, where the constructor parses the message's content; the
    /// optional mutation (e.g. marking it as sending) runs before the row is handed out.
    /// </summary>
    private Task<ChatMessageItemViewModel> BuildMessageViewModelAsync(
        HistoryMessageItem message,
        string currentUserId,
        Action<ChatMessageItemViewModel>? mutateViewModel = null)
    {
        return Task.Run(() =>
        {
            var viewModel = CreateChatMessageViewModel(message, currentUserId);
            mutateViewModel?.Invoke(viewModel);
            return viewModel;
        });
    }

    /// <summary>
    /// Builds rows for the messages in order, from the given index on; the user's own private
    /// messages show their read or unread tick.
    /// </summary>
    private Task<List<ChatMessageItemViewModel>> BuildMessageViewModelsAsync(IReadOnlyList<HistoryMessageItem> messages, string currentUserId, int startIndex)
    {
        return Task.Run(() => messages
            .Skip(Math.Max(0, startIndex))
            .Select(message =>
            {
                var viewModel = CreateChatMessageViewModel(message, currentUserId);
                ApplySingleChatDeliveryStatus(viewModel, message, currentUserId);
                return viewModel;
            })
            .ToList());
    }

    /// <summary>
    /// Inserts the row by conversation sequence, after every row with a lower or equal one; rows
    /// without a sequence go to the end.
    /// </summary>
    private void InsertMessageInConversationOrder(ChatMessageItemViewModel message)
    {
        var sequence = ParseConversationSeq(message.ConversationSeq);
        var index = Messages.Count;
        if (sequence > 0)
        {
            while (index > 0)
            {
                var previous = Messages[index - 1];
                var previousSequence = ParseConversationSeq(previous.ConversationSeq);
                if (previous.IsTipMessage && previousSequence == 0 || previousSequence > sequence)
                {
                    index--;
                    continue;
                }

                break;
            }
        }

        Messages.Insert(index, message);
    }

    /// <summary>
    /// Shows the message as its conversation's latest; with promote the conversation also moves to
    /// its place at the top of the list.
    /// </summary>
    private void UpdateConversationPreview(HistoryMessageItem message, bool promote = false)
    {
        var conversation = FindConversationForMessage(message);
        if (conversation is null || message.SuppressSessionPreview)
        {
            return;
        }

        conversation.ApplyLatest(
            BuildConversationPreview(message),
            TimeLabelFormatter.FormatConversationTime(message.SendTimestamp),
            message.SendTimestamp,
            BuildMessageHighlightedMentions(message, _session.UserId),
            ParseConversationSeq(message.ConversationSeq));
        conversation.ApplyGameSummary(message.MessageType, message.RawContent);
        if (promote)
        {
            MoveConversationToTop(conversation);
        }

        RefreshConversationState();
    }

    private void RemoveHistoryEndTip()
    {
        if (!_isHistoryEndTipVisible)
        {
            return;
        }

        for (var index = Messages.Count - 1; index >= 0; index--)
        {
            if (string.Equals(Messages[index].MessageId, "history-end-tip", StringComparison.Ordinal))
            {
                Messages.RemoveAt(index);
            }
        }

        _isHistoryEndTipVisible = false;
        RefreshMessageState();
    }

    /// <summary>
    /// Puts the "all history loaded" tip above the oldest message, once.
    /// </summary>
    private void EnsureHistoryEndTip()
    {
        if (_isHistoryEndTipVisible || Messages.Count == 0 || SelectedConversation is null)
        {
            return;
        }

        Messages.Insert(0, ChatMessageItemViewModel.CreateHistoryEndTip());
        _isHistoryEndTipVisible = true;
        RefreshMessageState();
    }

    /// <summary>
    /// Clears the conversation's unread count and mention reminder in the list.
    /// </summary>
    private void ClearUnreadLocally(ConversationItemViewModel conversation)
    {
        if (!conversation.HasUnread)
        {
            return;
        }

        conversation.SetUnreadCount(0);
        RefreshConversationState();
    }

    /// <summary>
    /// Fetches the message's media into the local cache; returns the local path, or an empty
    /// string when the download failed.
    /// </summary>
    public async Task<string> RetryMessageMediaDownloadAsync(ChatMessageItemViewModel message)
    {
        if (!message.CanRetryMediaDownload)
        {
            return string.Empty;
        }

        message.BeginMediaDownload();
        string? path = null;
        try
        {
            path = await MediaDiskCache.GetFilePathAsync(message.DownloadableMediaUrl, MediaDownloadHttpClient, ShellLifetimeToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            message.CompleteMediaDownload(path);
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            _showToast(T("下载失败，请稍后重试"));
        }

        return path ?? string.Empty;
    }
}
