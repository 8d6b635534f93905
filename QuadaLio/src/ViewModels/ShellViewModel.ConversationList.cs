/*
 * Keeps FilteredConversations in step with Conversations, narrowed by the selected tab id and the
 * search text, and recounts the unread badge of each tab. Typing refilters locally at once and
 * queues a debounced server message search. The keys of conversations with hits join the local
 * matches, and later pages reuse the same cancellation source. The selected id, the search text,
 * the remote hit sets and the dirty flags are shared state that every refresh reads and clears.
 */
using System.Collections.ObjectModel;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// The conversation list as shown: the filter tabs (all, unread, private, group), the search box
/// and the list they narrow.
/// </summary>
public sealed partial class ShellViewModel
{
    public ObservableCollection<ConversationFilterViewModel> ConversationFilters { get; } = [];

    public ObservableCollection<ConversationItemViewModel> FilteredConversations { get; } = [];

    public string ConversationSearchText
    {
        get => _conversationSearchText;
        set
        {
            // SetProperty reports a change only for a new value, and null is stored as empty so
            // the later Trim calls never see null. The local refilter runs before the remote
            // search is queued, so the list reacts to each keystroke.
            if (SetProperty(ref _conversationSearchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsConversationSearchActive));
                _conversationFilterDirty = true;
                RefreshConversationFilter();
                // Passed untrimmed; the queue trims it, so "ab" and "ab " lead to the same server
                // keyword.
                QueueRemoteConversationSearch(_conversationSearchText);
            }
        }
    }

    public bool IsConversationSearchActive => !string.IsNullOrWhiteSpace(_conversationSearchText);

    public bool IsConversationFilterActive => !string.Equals(_selectedConversationFilterId, "all", StringComparison.Ordinal);

    public string ConversationEmptyText
    {
        get
        {
            // The search message wins over the status text, because an empty result during a
            // search says nothing about loading.
            if (IsConversationSearchActive)
            {
                return T("没有找到相关会话");
            }

            return !string.IsNullOrWhiteSpace(ConversationStatusText) ? ConversationStatusText : T("暂无会话");
        }
    }

    private void InitializeConversationFilters()
    {
        ConversationFilters.Clear();
        ConversationFilters.Add(new ConversationFilterViewModel("all", T("全部")));
        ConversationFilters.Add(new ConversationFilterViewModel("unread", T("未读")));
        ConversationFilters.Add(new ConversationFilterViewModel("private", T("单聊")));
        ConversationFilters.Add(new ConversationFilterViewModel("group", T("群聊")));
        // Runs after the four tabs exist, so a stored id that names none of them is reset here.
        ApplyConversationFilterSelection();
    }

    private void SelectConversationFilter(object? parameter)
    {
        // A command may pass the tab row or just its id string; any other parameter yields null
        // and is ignored below.
        var id = parameter switch
        {
            ConversationFilterViewModel filter => filter.Id,
            string value => value,
            _ => null
        };
        // Picking the tab that is already selected does no work.
        if (string.IsNullOrWhiteSpace(id) || string.Equals(id, _selectedConversationFilterId, StringComparison.Ordinal))
        {
            return;
        }

        _selectedConversationFilterId = id;
        ApplyConversationFilterSelection();
        _conversationFilterDirty = true;
        RefreshConversationFilter();
    }

    /// <summary>
    /// Marks the selected tab; an unknown id falls back to "all".
    /// </summary>
    private void ApplyConversationFilterSelection()
    {
        // The Count check keeps the stored id while no tabs exist yet; once they do, an id such as
        // "starred" that matches none becomes "all".
        if (ConversationFilters.Count > 0 && ConversationFilters.All(filter => filter.Id != _selectedConversationFilterId))
        {
            _selectedConversationFilterId = "all";
        }

        foreach (var filter in ConversationFilters)
        {
            filter.IsSelected = string.Equals(filter.Id, _selectedConversationFilterId, StringComparison.Ordinal);
        }

        OnPropertyChanged(nameof(IsConversationFilterActive));
    }

    private bool MatchesConversationFilter(ConversationItemViewModel conversation, string filterId)
    {
        // Any id other than the three named ones, "all" included, lets every conversation through.
        return filterId switch
        {
            "unread" => conversation.HasUnread,
            "private" => conversation.ChatType == 1,
            "group" => conversation.ChatType == 2,
            _ => true
        };
    }

    private bool MatchesConversationSearch(ConversationItemViewModel conversation)
    {
        var keyword = _conversationSearchText.Trim();
        if (keyword.Length == 0)
        {
            return true;
        }

        // A conversation with a server message hit matches even when its name, target id and last
        // message lack the keyword.
        if (_remoteConversationSearchKeys.Contains(GetConversationCacheKey(conversation)))
        {
            return true;
        }

        return ContainsKeyword(conversation.Name, keyword)
            || ContainsKeyword(conversation.TargetId, keyword)
            || ContainsKeyword(conversation.LastMessage, keyword);
    }

    /// <summary>
    /// Rebuilds the shown list from Conversations in its order, keeping row instances, and
    /// refreshes the unread badges of the filter tabs.
    /// </summary>
    private void RefreshConversationFilter()
    {
        // Grouping by cache key keeps only the first row with a given key, in Conversations order,
        // so a duplicated conversation is shown once.
        var next = Conversations
            .Where(conversation => MatchesConversationFilter(conversation, _selectedConversationFilterId) && MatchesConversationSearch(conversation))
            .GroupBy(GetConversationCacheKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        CollectionReconciler.Apply(FilteredConversations, next, GetConversationCacheKey);
        _conversationFilterDirty = false;

        foreach (var filter in ConversationFilters)
        {
            // Badges ignore the search text and skip muted rows; for example, an unread muted
            // group chat adds to neither the "all" badge nor the "group" badge.
            filter.BadgeCount = Conversations.Count(conversation =>
                conversation.HasUnread && !conversation.IsMuted && MatchesConversationFilter(conversation, filter.Id));
        }

        _conversationBadgesDirty = false;
        OnPropertyChanged(nameof(HasConversations));
        OnPropertyChanged(nameof(IsConversationStatusVisible));
        OnPropertyChanged(nameof(IsConversationEndTipVisible));
        OnPropertyChanged(nameof(ConversationEmptyText));
    }

    /// <summary>
    /// Brings everything derived from the conversation list up to date: the shown list, the tab
    /// badges, the group summaries and the unread total of the messages menu badge.
    /// </summary>
    private void RefreshConversationState()
    {
        RefreshConversationFilter();
        RefreshSessionGroupSummaries();
        // Channel rows (chat type 3) are counted separately in _channelUnreadCount, which the
        // badge adds on top.
        _totalUnreadCount = Conversations
            .Where(conversation => !conversation.IsMuted && conversation.ChatType != 3)
            .Sum(conversation => conversation.UnreadCount);
        RefreshTotalUnreadBadge();
    }

    /// <summary>
    /// Besides the local match on names and previews, a search also asks the server for messages
    /// containing the keyword; conversations with hits join the shown list. The request waits for
    /// typing to pause, and a newer keyword cancels the older search.
    /// </summary>
    private void QueueRemoteConversationSearch(string text)
    {
        // The old search is cancelled even when the box is emptied, so a pending request cannot
        // fill in stale hits.
        CancelAndDispose(ref _conversationSearchCts);
        var keyword = text.Trim();
        // Only a different trimmed keyword drops the collected hits; the hits for "ab" stay after
        // "ab" is typed again.
        if (!string.Equals(keyword, _remoteConversationSearchKeyword, StringComparison.Ordinal))
        {
            ClearRemoteConversationSearch();
        }

        if (keyword.Length == 0)
        {
            return;
        }

        // Linked to the shell lifetime, so closing the shell also stops the search; the source is
        // kept for LoadMoreConversationSearchAsync to reuse.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _conversationSearchCts = cts;
        // Not awaited; the method catches its own failures and cancellation.
        _ = RunRemoteConversationSearchAsync(keyword, 1, debounce: true, cts.Token);
    }

    private void ClearRemoteConversationSearch()
    {
        _remoteConversationSearchKeyword = null;
        _remoteConversationSearchKeys.Clear();
        _remoteConversationSearchOrderedKeys.Clear();
        _remoteConversationSearchTypes.Clear();
        _hasRemoteConversationSearchResults = false;
        _hasMoreConversationSearch = false;
        _isConversationSearchLoadingMore = false;
        _conversationSearchPage = 1;
        _conversationFilterDirty = true;
        RefreshConversationFilter();
    }

    /// <summary>
    /// The next page of message hits for the current keyword, when the list is scrolled to its
    /// end during a search.
    /// </summary>
    public async Task LoadMoreConversationSearchAsync()
    {
        var keyword = _remoteConversationSearchKeyword;
        // No page is loaded before a first page has confirmed the keyword, while another page is
        // loading, or after the server reported no more hits.
        if (!IsConversationSearchActive
            || string.IsNullOrEmpty(keyword)
            || !_hasMoreConversationSearch
            || _isConversationSearchLoadingMore
            || _conversationSearchCts is null)
        {
            return;
        }

        _isConversationSearchLoadingMore = true;
        try
        {
            // Uses the current search token, so typing a new keyword also cancels a page load in
            // flight.
            await RunRemoteConversationSearchAsync(keyword, _conversationSearchPage + 1, debounce: false, _conversationSearchCts.Token);
        }
        finally
        {
            // Cleared in finally so a failed or cancelled page does not block later loads.
            _isConversationSearchLoadingMore = false;
        }
    }

    private async Task RunRemoteConversationSearchAsync(string keyword, int page, bool debounce, CancellationToken token)
    {
        try
        {
            if (debounce)
            {
                // Each keystroke cancels the previous delay, so the request goes out only after
                // 300 ms without typing.
                await Task.Delay(300, token);
            }

            // Read once so the request and the peer keys below use the same session.
            var session = _session;
            var result = await _messageService.SearchMessagesAsync(session, keyword, page, RemoteConversationSearchPageSize, token);
            await RunOnUiThreadAsync(() =>
            {
                // Results for a keyword that is no longer in the box are dropped even when their
                // token was never cancelled.
                if (token.IsCancellationRequested
                    || !string.Equals(_conversationSearchText.Trim(), keyword, StringComparison.Ordinal))
                {
                    return;
                }

                _remoteConversationSearchKeyword = keyword;
                _conversationSearchPage = page;
                // A page with no messages ends paging even if the server claims more, so scrolling
                // cannot request empty pages forever.
                _hasMoreConversationSearch = result.HasMore && result.Messages.Count > 0;
                foreach (var message in result.Messages)
                {
                    // Only private (1) and group (2) hits become conversation keys.
                    if (message.ChatType is not (1 or 2))
                    {
                        continue;
                    }

                    var key = $"{message.ChatType}:{ConversationClearStore.Peer(session, message)}";
                    // Add returns false for a conversation already hit on an earlier page, so the
                    // ordered list keeps each key once, in first-hit order.
                    if (_remoteConversationSearchKeys.Add(key))
                    {
                        _remoteConversationSearchOrderedKeys.Add(key);
                        _remoteConversationSearchTypes[key] = "message";
                    }
                }

                _hasRemoteConversationSearchResults = _remoteConversationSearchKeys.Count > 0;
                _conversationFilterDirty = true;
                RefreshConversationFilter();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // The local matches stay; a failed remote search is only logged.
            AppDebugLog.Exception("conversation-search", exception);
        }
    }
}
