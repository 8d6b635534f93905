using QuadaLio.Infrastructure.Friends;

namespace QuadaLio.ViewModels;

/// <summary>
/// The contacts page lists as shown: refresh from the server, the search box filter over every
/// tab, and friend rows merged with the newest list-sync profile.
/// </summary>
public sealed partial class ShellViewModel
{
    public bool IsContactBatchSendTabVisible => SelectedContactTab?.Id == "batch-send";

    /// <summary>
    /// The search box is hidden on the batch send tab, which has its own target search.
    /// </summary>
    public bool IsContactSearchVisible => !IsContactBatchSendTabVisible;

    /// <summary>
    /// Reloads the friend list and the data of the open tab. Only a manual refresh shows errors as
    /// a toast.
    /// </summary>
    private async Task RefreshContactsAsync(bool isManualRefresh)
    {
        await RunOnUiThreadAsync(() => IsContactLoading = true);
        try
        {
            await RefreshAccountListAsync("friends", isManualRefresh);
            if (IsContactGroupsTabVisible)
            {
                await LoadContactGroupsAsync(reset: true, ShellLifetimeToken);
            }
            else if (IsContactApplicationsTabVisible)
            {
                await LoadApplicationsAsync(reset: true, ShellLifetimeToken);
            }
            else if (IsContactTagsTabVisible)
            {
                await LoadTagsAsync(ShellLifetimeToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => ContactStatusText = message);
            if (isManualRefresh)
            {
                _showToast(message);
            }
        }
        finally
        {
            await RunOnUiThreadAsync(() =>
            {
                IsContactLoading = false;
                ApplyContactSearchFilter();
            });
        }
    }

    /// <summary>
    /// Rebuilds every filtered contacts list from its source with the current search text; friends
    /// found only by the server search are listed after the local matches.
    /// </summary>
    private void ApplyContactSearchFilter()
    {
        var keyword = (_contactSearchText ?? string.Empty).Trim();
        var friends = ContactFriends.Where(friend => MatchesContactFriend(friend, keyword)).ToList();
        if (keyword.Length > 0 && string.Equals(_remoteContactSearchKeyword, keyword, StringComparison.Ordinal))
        {
            var known = friends.Select(friend => friend.FriendId).ToHashSet(StringComparer.Ordinal);
            friends.AddRange(_remoteContactSearchFriends.Where(friend => known.Add(friend.FriendId)));
        }

        if (FilteredContactFriends is BulkObservableCollection<ContactFriendItemViewModel> bulkFriends)
        {
            bulkFriends.ReplaceAll(friends);
        }
        else
        {
            ReplaceItems(FilteredContactFriends, friends);
        }

        ReplaceItems(FilteredContactGroups, ContactGroups.Where(group =>
            keyword.Length == 0
            || ContainsKeyword(group.Name, keyword)
            || ContainsKeyword(group.GroupId, keyword)
            || ContainsKeyword(group.Description, keyword)));
        ReplaceItems(FilteredContactApplications, ContactApplications.Where(application =>
            keyword.Length == 0
            || ContainsKeyword(application.Name, keyword)
            || ContainsKeyword(application.AccountText, keyword)
            || ContainsKeyword(application.Message, keyword)));
        ReplaceItems(FilteredContactTags, ContactTags.Where(tag => keyword.Length == 0 || ContainsKeyword(tag.Name, keyword)));
        ReplaceItems(FilteredContactTagFriends, ContactTagFriends.Where(friend => MatchesContactFriend(friend, keyword)));
        RefreshContactState();
    }

    private static bool MatchesContactFriend(ContactFriendItemViewModel friend, string keyword)
    {
        return keyword.Length == 0
            || ContainsKeyword(friend.Name, keyword)
            || ContainsKeyword(friend.Remark, keyword)
            || ContainsKeyword(friend.Nickname, keyword)
            || ContainsKeyword(friend.Username, keyword)
            || ContainsKeyword(friend.FriendId, keyword)
            || ContainsKeyword(friend.Mobile, keyword)
            || ContainsKeyword(friend.Initial, keyword);
    }

    private static void ReplaceItems<T>(ICollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// The friend with the newest profile list sync has delivered for them, if any.
    /// </summary>
    private FriendListItem MergeListFriendProfile(FriendListItem source)
    {
        var id = FirstNonEmpty(source.FriendId, source.UserId, source.Id);
        return _listFriendProfiles.TryGetValue(id, out var profile)
            ? MergeListFriendProfile(source, profile)
            : source;
    }

    /// <summary>
    /// A copy of the raw list row with the profile's non-blank display fields and its flags
    /// taking over.
    /// </summary>
    private static FriendListItem MergeListFriendProfile(FriendListItem raw, FriendListItem profile)
    {
        return new FriendListItem
        {
            Id = FirstNonEmpty(raw.Id, profile.Id),
            UserId = FirstNonEmpty(raw.UserId, profile.UserId),
            FriendId = FirstNonEmpty(raw.FriendId, profile.FriendId),
            Username = FirstNonEmpty(profile.Username, raw.Username),
            Nickname = FirstNonEmpty(profile.Nickname, raw.Nickname),
            Remark = FirstNonEmpty(profile.Remark, raw.Remark),
            Avatar = FirstNonEmpty(profile.Avatar, raw.Avatar),
            Mobile = FirstNonEmpty(profile.Mobile, raw.Mobile),
            Bio = FirstNonEmpty(profile.Bio, raw.Bio),
            Initial = FirstNonEmpty(profile.Initial, raw.Initial),
            Gender = profile.Gender != 0 ? profile.Gender : raw.Gender,
            Status = profile.Status != 0 ? profile.Status : raw.Status,
            IsBlack = profile.IsBlack,
            IsMuted = profile.IsMuted,
            IsPinned = profile.IsPinned,
            OnlineStatus = profile.OnlineStatus,
            CreatedAt = raw.CreatedAt ?? profile.CreatedAt,
            UpdatedAt = profile.UpdatedAt ?? raw.UpdatedAt,
        };
    }

    /// <summary>
    /// Leaving the contacts page drops what was transient there: pending loads and searches are
    /// cancelled, the search box is emptied and no friend, group, tag or application stays
    /// selected. The loaded lists themselves are kept, so returning shows them at once.
    /// </summary>
    private void ResetContactsPageState()
    {
        CancelAndDispose(ref _contactLoadCts);
        CancelAndDispose(ref _contactSearchCts);
        IsContactLoading = false;
        _isMoreContactsLoading = false;
        if (!string.IsNullOrEmpty(ContactSearchText))
        {
            ContactSearchText = string.Empty;
        }

        SelectedContactFriend = null;
        SelectedContactGroup = null;
        SelectedContactTag = null;
        SelectedContactApplication = null;
    }
}
