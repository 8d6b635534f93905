using System.Collections.ObjectModel;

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
            if (SetProperty(ref _conversationSearchText, value ?? string.Empty))
            {
                OnPropertyChanged(nameof(IsConversationSearchActive));
                _conversationFilterDirty = true;
                RefreshConversationFilter();
            }
        }
    }

    public bool IsConversationSearchActive => !string.IsNullOrWhiteSpace(_conversationSearchText);

    public bool IsConversationFilterActive => !string.Equals(_selectedConversationFilterId, "all", StringComparison.Ordinal);

    public string ConversationEmptyText
    {
        get
        {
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
        ApplyConversationFilterSelection();
    }

    private void SelectConversationFilter(object? parameter)
    {
        var id = parameter switch
        {
            ConversationFilterViewModel filter => filter.Id,
            string value => value,
            _ => null
        };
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
        var next = Conversations
            .Where(conversation => MatchesConversationFilter(conversation, _selectedConversationFilterId) && MatchesConversationSearch(conversation))
            .GroupBy(GetConversationCacheKey, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToList();
        CollectionReconciler.Apply(FilteredConversations, next, GetConversationCacheKey);
        _conversationFilterDirty = false;

        foreach (var filter in ConversationFilters)
        {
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
}
