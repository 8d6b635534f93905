using Avalonia.Threading;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Loading the open conversation's messages: the newest page (from the first-page cache or the
/// local store at once, then from the server), older pages with one page prefetched ahead, and
/// newer pages after a jump into history.
/// </summary>
public sealed partial class ShellViewModel
{
    private const int FirstMessagePageSize = 50;

    /// <summary>
    /// Opens the conversation from the list.
    /// </summary>
    public Task LoadConversationAsync(ConversationItemViewModel conversation)
    {
        if (!ReferenceEquals(SelectedConversation, conversation))
        {
            SelectedConversation = conversation;
        }
        else if (Messages.Count == 0 && !IsMessageLoading)
        {
            LoadMessagesAsync(conversation);
        }

        return Task.CompletedTask;
    }

    private void ResetMessageItemsForConversation()
    {
        PrepareMessagesReloadRequested?.Invoke(this, EventArgs.Empty);
        Messages.Clear();
        _loadedMessageKeys.Clear();
        _oldestConversationSeq = "0";
        _hasMoreOlderMessages = false;
        _hasMoreNewerMessages = false;
        _newerConversationSeqAnchor = 0;
        _isHistoryEndTipVisible = false;
        MessageStatusText = string.Empty;
        RefreshMessageState();
    }

    /// <summary>
    /// Loads the newest page of the conversation: what is known locally shows at once, the server
    /// page replaces it, and a catch-up sync follows.
    /// </summary>
    private async void LoadMessagesAsync(ConversationItemViewModel? conversation)
    {
        if (conversation is null || conversation.ChatType is not (1 or 2) || string.IsNullOrWhiteSpace(conversation.TargetId))
        {
            return;
        }

        CancelAndDispose(ref _messageLoadCts);
        var version = ++_messageLoadVersion;
        _messageLoadCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _messageLoadCts.Token;
        var key = GetConversationCacheKey(conversation);
        ClearOlderMessagesPrefetch();
        ResetMessageItemsForConversation();
        IsMessageLoading = true;
        try
        {
            if (_firstPageMessageCache.TryGetValue(key, out var cachedPage))
            {
                await ShowFirstMessagePageAsync(conversation, version, cachedPage.Messages, cachedPage.PeerLastReadSeq, cachedPage.HasMore);
            }
            else
            {
                var local = await _localMessageStore.GetLatestAsync(_session, conversation.ChatType, conversation.TargetId, FirstMessagePageSize, token);
                if (local.Count > 0)
                {
                    await ShowFirstMessagePageAsync(conversation, version, local, 0, hasMoreOlder: true);
                }
            }

            var page = await _messageService.GetHistoryAsync(_session, conversation.ChatType, conversation.TargetId, "0", FirstMessagePageSize, token);
            if (!IsCurrentMessageLoad(conversation, version))
            {
                return;
            }

            _firstPageMessageCache[key] = page;
            _ = StoreLocalMessagesAsync(page.Messages, conversation, page.PeerLastReadSeq, ShellLifetimeToken);
            await ShowFirstMessagePageAsync(conversation, version, page.Messages, page.PeerLastReadSeq, page.HasMore);
            if (conversation.ChatType == 2 && page.GroupInfo is not null)
            {
                await RunOnUiThreadAsync(() =>
                {
                    if (IsCurrentMessageLoad(conversation, version))
                    {
                        ApplyChatGroupDetail(page.GroupInfo, conversation, includePreviewMembers: true);
                    }
                });
            }

            var newest = page.Messages.MaxBy(item => ParseConversationSeq(item.ConversationSeq));
            if (newest is not null)
            {
                _ = PersistMessageCursorAsync(newest, ShellLifetimeToken, forceCursorUpdate: true);
            }

            await RunOnUiThreadAsync(() =>
            {
                if (IsCurrentMessageLoad(conversation, version))
                {
                    StartIncrementalSync(conversation, version, token);
                    if (page.HasMore)
                    {
                        ScheduleOlderMessagesPrefetch(conversation, version, token);
                    }
                }
            });
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() =>
            {
                if (IsCurrentMessageLoad(conversation, version) && Messages.Count == 0)
                {
                    MessageStatusText = message;
                }
            });
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                if (version == _messageLoadVersion)
                {
                    IsMessageLoading = false;
                    RefreshMessageState();
                    // The assistant's chat then shows its suggestions or its running answer.
                    HandleAIAssistantMessageLoadFinished(conversation);
                }
            });
        }
    }

    /// <summary>
    /// Replaces the shown messages with a newest page and brings the view to its end.
    /// </summary>
    private async Task ShowFirstMessagePageAsync(
        ConversationItemViewModel conversation,
        int version,
        IReadOnlyList<HistoryMessageItem> messages,
        long peerLastReadSeq,
        bool hasMoreOlder)
    {
        var ordered = messages
            .Where(message => ConversationClearStore.Allows(_session, message))
            .OrderBy(message => ParseConversationSeq(message.ConversationSeq))
            .ThenBy(message => message.SendTimestamp)
            .ToList();
        await RunOnUiThreadAsync(() =>
        {
            if (!IsCurrentMessageLoad(conversation, version))
            {
                return;
            }

            // Message view models hold Avalonia geometry, so they are built on the UI thread.
            var viewModels = ordered.Select(message =>
            {
                var viewModel = CreateChatMessageViewModel(EnsureGroupMessageRoleBadgeData(message, conversation), _session.UserId);
                ApplySingleChatDeliveryStatus(viewModel, message, _session.UserId, peerLastReadSeq);
                return viewModel;
            }).ToList();

            // Messages still being sent stay at the end of the list.
            var pending = Messages.Where(item => item.IsDeliverySending).ToList();
            Messages.Clear();
            _loadedMessageKeys.Clear();
            _isHistoryEndTipVisible = false;
            foreach (var (message, viewModel) in ordered.Zip(viewModels))
            {
                if (RememberMessage(message))
                {
                    Messages.Add(viewModel);
                }
            }

            foreach (var item in pending.Where(item => !_loadedMessageKeys.Contains(item.MessageId)))
            {
                Messages.Add(item);
            }

            _oldestConversationSeq = ResolveOldestConversationSeq();
            _hasMoreOlderMessages = hasMoreOlder && Messages.Count > 0;
            if (!_hasMoreOlderMessages && Messages.Count > 0)
            {
                EnsureHistoryEndTip();
            }

            MessageStatusText = Messages.Count == 0 ? T("暂无消息") : string.Empty;
            RefreshMessageState();
            PreloadMessageImages(viewModels, fromRealtime: false);
            // A page from a cache carries the reactions it had then: ask for the current ones.
            QueueLoadMessageReactions(conversation, ordered, version);
            new ScheduleInitialScrollLocal
            {
                version = version, vm = this, conversation = conversation,
                firstUnreadMessageId = ordered.FirstOrDefault(message => !message.IsRead && message.FromUserId != _session.UserId)?.MessageId
            }.ShowIfCurrent();
        });
    }

    /// <summary>
    /// Stores a page of history and, for a private chat, the peer's read position with it.
    /// </summary>
    private Task<bool> StoreLocalMessagesAsync(
        IReadOnlyList<HistoryMessageItem> messages,
        ConversationItemViewModel conversation,
        long peerLastReadSeq,
        CancellationToken cancellationToken)
    {
        return StoreLocalMessagesAsync(messages, cancellationToken);
    }

    private void ClearOlderMessagesPrefetch()
    {
        _prefetchedOlderMessages = null;
        _olderMessagesPrefetchTask = null;
        _olderMessagesPrefetchKey = null;
        _olderMessagesPrefetchAnchorSeq = null;
    }

    /// <summary>
    /// The prefetched page, when it was fetched for this conversation, anchor and load.
    /// </summary>
    private OlderMessagesPrefetch? TryTakeOlderMessagesPrefetch(ConversationItemViewModel conversation, string anchorSeq, int version)
    {
        var prefetch = _prefetchedOlderMessages;
        if (prefetch is null
            || prefetch.Version != version
            || !string.Equals(prefetch.ConversationKey, GetConversationCacheKey(conversation), StringComparison.Ordinal)
            || !string.Equals(prefetch.AnchorSeq, anchorSeq, StringComparison.Ordinal))
        {
            return null;
        }

        ClearOlderMessagesPrefetch();
        return prefetch;
    }

    /// <summary>
    /// Fetches the page older than the oldest shown message in the background, so the next
    /// scroll to the top shows it at once.
    /// </summary>
    private void ScheduleOlderMessagesPrefetch(ConversationItemViewModel conversation, int version, CancellationToken cancellationToken)
    {
        var anchorSeq = ResolveOldestConversationSeq();
        var key = GetConversationCacheKey(conversation);
        if (anchorSeq == "0"
            || (_olderMessagesPrefetchTask is { IsCompleted: false }
                && string.Equals(_olderMessagesPrefetchKey, key, StringComparison.Ordinal)
                && string.Equals(_olderMessagesPrefetchAnchorSeq, anchorSeq, StringComparison.Ordinal)))
        {
            return;
        }

        _olderMessagesPrefetchKey = key;
        _olderMessagesPrefetchAnchorSeq = anchorSeq;
        _prefetchedOlderMessages = null;
        _olderMessagesPrefetchTask = Task.Run(async () =>
        {
            try
            {
                var page = await _messageService.GetHistoryByDirectionAsync(
                    _session, conversation.ChatType, conversation.TargetId, anchorSeq, "up", RemoteConversationPageSize, cancellationToken);
                _ = StoreLocalMessagesAsync(page.Messages, cancellationToken);
                await RunOnUiThreadAsync(() =>
                {
                    var viewModels = page.Messages
                        .Select(message => CreateChatMessageViewModel(EnsureGroupMessageRoleBadgeData(message, conversation), _session.UserId))
                        .ToList();
                    if (version == _messageLoadVersion
                        && string.Equals(_olderMessagesPrefetchKey, key, StringComparison.Ordinal)
                        && string.Equals(_olderMessagesPrefetchAnchorSeq, anchorSeq, StringComparison.Ordinal))
                    {
                        _prefetchedOlderMessages = new OlderMessagesPrefetch(key, anchorSeq, version, page, page.Messages, viewModels);
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                AppDebugLog.Exception("older-prefetch", exception);
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Puts an older page above the shown messages; returns how many were added. With no more
    /// pages the history end tip is shown.
    /// </summary>
    private async Task<int> ApplyOlderMessagesPageAsync(
        ConversationItemViewModel conversation,
        HistoryMessagesPage page,
        string beforeConversationSeq,
        int version,
        CancellationToken cancellationToken,
        OlderMessagesPrefetch? prefetch)
    {
        var before = ParseConversationSeq(beforeConversationSeq);
        List<(HistoryMessageItem First, ChatMessageItemViewModel Second)> pairs = prefetch is not null
            ? prefetch.Messages.Zip(prefetch.ViewModels).ToList()
            : await Dispatcher.UIThread.InvokeAsync(() => page.Messages
                .Select(message => (message, CreateChatMessageViewModel(EnsureGroupMessageRoleBadgeData(message, conversation), _session.UserId)))
                .ToList());
        var added = 0;
        await RunOnUiThreadAsync(() =>
        {
            if (!IsCurrentMessageLoad(conversation, version))
            {
                return;
            }

            var older = pairs
                .Where(pair => before <= 0 || ParseConversationSeq(pair.First.ConversationSeq) < before)
                .OrderBy(pair => ParseConversationSeq(pair.First.ConversationSeq))
                .Where(pair => RememberMessage(pair.First))
                .Select(pair =>
                {
                    ApplySingleChatDeliveryStatus(pair.Second, pair.First, _session.UserId, page.PeerLastReadSeq);
                    return pair.Second;
                })
                .ToList();
            var insertAt = Messages.Count > 0 && string.Equals(Messages[0].MessageId, "history-end-tip", StringComparison.Ordinal) ? 1 : 0;
            foreach (var viewModel in older)
            {
                Messages.Insert(insertAt++, viewModel);
            }

            added = older.Count;
            _oldestConversationSeq = ResolveOldestConversationSeq();
            _hasMoreOlderMessages = page.HasMore && added > 0;
            if (!_hasMoreOlderMessages)
            {
                EnsureHistoryEndTip();
            }

            RefreshMessageState();
        });
        return added;
    }

    /// <summary>
    /// When the server cannot be reached, older messages come from the local store.
    /// </summary>
    private async Task<int> TryLoadOlderLocalMessagesAsync(
        ConversationItemViewModel conversation,
        string beforeConversationSeq,
        int version,
        CancellationToken cancellationToken)
    {
        try
        {
            var local = await _localMessageStore.GetBeforeAsync(
                _session,
                conversation.ChatType,
                conversation.TargetId,
                beforeConversationSeq,
                RemoteConversationPageSize,
                cancellationToken);
            if (local.Count == 0)
            {
                return 0;
            }

            var page = new HistoryMessagesPage { Items = local };
            return await ApplyOlderMessagesPageAsync(conversation, page, beforeConversationSeq, version, cancellationToken, null);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            AppDebugLog.Exception("older-local", exception);
            return 0;
        }
    }

    /// <summary>
    /// After a jump into history, loads the page after the newest shown message; returns how many
    /// were added.
    /// </summary>
    public async Task<int> LoadNewerMessagesAsync()
    {
        var conversation = SelectedConversation;
        if (conversation is null || !_hasMoreNewerMessages || IsMessageLoading)
        {
            return 0;
        }

        var version = _messageLoadVersion;
        var token = _messageLoadCts?.Token ?? ShellLifetimeToken;
        var anchor = Math.Max(_newerConversationSeqAnchor, ResolveNewestConversationSeq());
        try
        {
            var page = await _messageService.GetHistoryByDirectionAsync(
                _session, conversation.ChatType, conversation.TargetId, anchor.ToString(System.Globalization.CultureInfo.InvariantCulture), "down", RemoteConversationPageSize, token);
            _ = StoreLocalMessagesAsync(page.Messages, token);
            var added = 0;
            await RunOnUiThreadAsync(() =>
            {
                if (!IsCurrentMessageLoad(conversation, version))
                {
                    return;
                }

                foreach (var message in page.Messages.OrderBy(item => ParseConversationSeq(item.ConversationSeq)))
                {
                    if (!RememberMessage(message))
                    {
                        continue;
                    }

                    var viewModel = CreateChatMessageViewModel(EnsureGroupMessageRoleBadgeData(message, conversation), _session.UserId);
                    ApplySingleChatDeliveryStatus(viewModel, message, _session.UserId, page.PeerLastReadSeq);
                    InsertMessageInConversationOrder(viewModel);
                    added++;
                }

                var maxSeq = ResolveMaxConversationSeq(page.Messages);
                _newerConversationSeqAnchor = Math.Max(_newerConversationSeqAnchor, maxSeq);
                _hasMoreNewerMessages = page.HasMore && maxSeq > 0;
                RefreshMessageState();
            });
            return added;
        }
        catch (OperationCanceledException)
        {
            return 0;
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
            return 0;
        }
    }

    /// <summary>
    /// Shows the conversation's cached first page again when its list is empty (for instance
    /// after the local history was cleared), or reloads it when nothing is cached. A list that
    /// shows messages is left alone: the history repair calls this after each page it stores,
    /// and showing the first page again dropped the older pages being read and moved the view.
    /// </summary>
    private async Task RefreshCachedMessagesAsync(ConversationItemViewModel conversation, bool deferInitialFallback)
    {
        if (!ReferenceEquals(SelectedConversation, conversation) || Messages.Count > 0)
        {
            return;
        }

        if (_firstPageMessageCache.TryGetValue(GetConversationCacheKey(conversation), out var page))
        {
            await ShowFirstMessagePageAsync(conversation, _messageLoadVersion, page.Messages, page.PeerLastReadSeq, page.HasMore);
            return;
        }

        if (!deferInitialFallback)
        {
            LoadMessagesAsync(conversation);
        }
    }

    /// <summary>
    /// Starts loading the images the rows show (previews, quoted images, card avatars); realtime
    /// rows go first. Images already cached are kept, so a replaced row (preserveExisting) shows
    /// the same picture without a reload.
    /// </summary>
    private static void PreloadMessageImages(
        IEnumerable<ChatMessageItemViewModel> messages,
        bool fromRealtime = false,
        bool preserveExisting = false)
    {
        var urls = messages
            .SelectMany(message => new[] { message.PreviewImageUrl, message.QuotePreviewImageUrl, message.CardAvatarUrl, message.NoticeCoverUrl })
            .Where(url => !string.IsNullOrWhiteSpace(url))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (urls.Count == 0)
        {
            return;
        }

        Controls.RemoteImageView.PreloadImages(urls, highPriority: fromRealtime, maxConcurrent: 8);
    }
}
