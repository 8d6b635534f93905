/*
 * Runs the contact "add" flows: a debounced user search for the add-friend dialog, sending friend
 * applications, a debounced server lookup that extends the contact search, and the create-group
 * dialog. Both searches cancel the previous token source, link a new one to ShellLifetimeToken and
 * wait SearchDebounceDelay. They check the token again on the UI thread before writing results, so
 * only the newest keyword lands. Friendship is judged from _pickerFriends: the user search marks
 * found users as friends, and the contact search keeps only friends. Both submits refuse to run
 * twice through their submitting flags and reset them in finally.
 */
using QuadaLio.Infrastructure.Friends;

namespace QuadaLio.ViewModels;

/// <summary>
/// The contacts "add" menu: finding users and sending friend applications, remote search of the
/// contact list, and creating a group from friends.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Each keystroke cancels the pending delay, so typing a word quickly sends one request, 350 ms
    /// after the last key.
    /// </summary>
    private static readonly TimeSpan SearchDebounceDelay = TimeSpan.FromMilliseconds(350);

    private void ToggleContactAddMenu()
    {
        IsContactAddMenuOpen = !IsContactAddMenuOpen;
    }

    private void OpenAddFriendDialog()
    {
        // The menu closes and the previous results are cleared, so the dialog opens empty.
        IsContactAddMenuOpen = false;
        FriendSearchResults.Clear();
        FriendSearchStatusText = string.Empty;
        AddFriendSearchText = string.Empty;
        IsAddFriendDialogOpen = true;
        RefreshFriendSearchState();
    }

    public void CloseAddFriendDialog()
    {
        // Cancelling the running search keeps a late response from refilling the results after the
        // dialog closes.
        CancelAndDispose(ref _friendSearchCts);
        IsAddFriendDialogOpen = false;
        IsFriendSearchLoading = false;
        FriendSearchResults.Clear();
        RefreshFriendSearchState();
    }

    /// <summary>
    /// Searches users after typing pauses; a newer keyword cancels the older search.
    /// </summary>
    private void QueueFriendSearch(string? keyword)
    {
        // The old search is cancelled even for empty text, so it can't refill the results after
        // the box is cleared.
        CancelAndDispose(ref _friendSearchCts);
        var text = (keyword ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            FriendSearchResults.Clear();
            FriendSearchStatusText = string.Empty;
            IsFriendSearchLoading = false;
            RefreshFriendSearchState();
            return;
        }

        // The linked token also ends the search when the shell's lifetime token is cancelled.
        _friendSearchCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _ = SearchFriendsAsync(text, _friendSearchCts.Token);
    }

    private async Task SearchFriendsAsync(string keyword, CancellationToken cancellationToken)
    {
        try
        {
            // A cancelled delay throws OperationCanceledException, which ends this search quietly
            // below.
            await Task.Delay(SearchDebounceDelay, cancellationToken);
            // The loading state is shown only once the debounce has passed.
            await RunOnUiThreadAsync(() => IsFriendSearchLoading = true);
            var users = await _friendService.SearchUsersAsync(_session, keyword, cancellationToken);
            await RunOnUiThreadAsync(() =>
            {
                // A newer keyword may have cancelled this search while the request was out; its
                // results are then dropped.
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                FriendSearchResults.Clear();
                foreach (var user in users)
                {
                    // Each result is flagged as the signed-in user when its id equals the session
                    // user id, and as a friend when it is in _pickerFriends.
                    FriendSearchResults.Add(new FriendSearchResultItemViewModel(
                        user,
                        _session.ApiBaseUrl,
                        string.Equals(user.Id, _session.UserId, StringComparison.Ordinal),
                        _pickerFriends.ContainsKey(user.Id)));
                }

                FriendSearchStatusText = FriendSearchResults.Count == 0 ? T("没有找到相关用户") : string.Empty;
                RefreshFriendSearchState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            var message = FormatExceptionMessage(exception);
            await RunOnUiThreadAsync(() => FriendSearchStatusText = message);
        }
        finally
        {
            // A cancelled search leaves the loading flag to the search that replaced it, or to the
            // close or empty-text path, which already reset it.
            if (!cancellationToken.IsCancellationRequested)
            {
                await RunOnUiThreadAsync(() => IsFriendSearchLoading = false);
            }
        }
    }

    /// <summary>
    /// Opens the greeting dialog for a found user.
    /// </summary>
    private void OpenFriendApplyDialog(object? parameter)
    {
        if (parameter is not FriendSearchResultItemViewModel target)
        {
            return;
        }

        PendingFriendApplyTarget = target;
        // An application from search results carries no source group or QR token from an earlier
        // flow.
        _pendingFriendApplySourceGroupId = null;
        _pendingFriendApplyQrToken = null;
        // The greeting is prefilled with a fixed lead-in and the user's display name, username or
        // id.
        FriendApplyMessage = "我是 " + FirstNonEmpty(_session.DisplayName, _session.Username, _session.UserId);
        IsFriendGreetingDialogOpen = true;
    }

    private void CancelFriendApplication()
    {
        // This is blocked while submitting, so the target isn't cleared under a running request.
        if (IsFriendApplySubmitting)
        {
            return;
        }

        IsFriendGreetingDialogOpen = false;
        PendingFriendApplyTarget = null;
        _pendingFriendApplySourceGroupId = null;
        _pendingFriendApplyQrToken = null;
    }

    /// <summary>
    /// Sends the application; one found through a friend QR code goes through that code.
    /// </summary>
    private async void SubmitFriendApplication()
    {
        var target = PendingFriendApplyTarget;
        var message = (FriendApplyMessage ?? string.Empty).Trim();
        // A message that is empty after trimming is not sent, and a submit already under way
        // blocks another.
        if (target is null || message.Length == 0 || IsFriendApplySubmitting)
        {
            return;
        }

        IsFriendApplySubmitting = true;
        try
        {
            var added = false;
            if (!string.IsNullOrWhiteSpace(_pendingFriendApplyQrToken))
            {
                // The QR path returns no added result, so added stays false and the toast reports
                // an application sent.
                await _qrCodeService.ApplyFriendAsync(_session, _pendingFriendApplyQrToken, message, ShellLifetimeToken);
            }
            else
            {
                added = await _friendService.SendApplicationAsync(_session, target.UserId, message, ShellLifetimeToken);
            }

            // The flag is cleared before CancelFriendApplication, because that method returns
            // early while submitting.
            IsFriendApplySubmitting = false;
            CancelFriendApplication();
            // A user who asks no verification is added at once: no application waits for them.
            _showToast(T(added ? "已添加为好友" : "好友申请已发送"));
        }
        catch (Exception exception)
        {
            // On failure the dialog stays open with the message kept for another try.
            _showToast(FormatExceptionMessage(exception));
        }
        finally
        {
            IsFriendApplySubmitting = false;
        }
    }

    /// <summary>
    /// Looks the contact search up on the server too, after typing pauses; friends it finds that
    /// the local list lacks are listed after the local matches.
    /// </summary>
    private void QueueContactSearch(string? keyword)
    {
        CancelAndDispose(ref _contactSearchCts);
        var text = (keyword ?? string.Empty).Trim();
        if (text.Length == 0)
        {
            // An empty keyword drops the stored remote keyword and friends.
            _remoteContactSearchKeyword = null;
            _remoteContactSearchFriends.Clear();
            return;
        }

        _contactSearchCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _contactSearchCts.Token;
        // The debounce and the request run on the thread pool; results are applied through
        // RunOnUiThreadAsync.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SearchDebounceDelay, token);
                var users = await _friendService.SearchUsersAsync(_session, text, token);
                // Only users already in _pickerFriends are kept, built from their merged picker
                // profile rather than from the search result.
                var friends = users
                    .Where(user => _pickerFriends.ContainsKey(user.Id))
                    .Select(user => new ContactFriendItemViewModel(MergeListFriendProfile(_pickerFriends[user.Id]), _session.ApiBaseUrl, false))
                    .ToList();
                await RunOnUiThreadAsync(() =>
                {
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }

                    // The keyword and results are replaced together, and the filter then runs
                    // again to show them.
                    _remoteContactSearchKeyword = text;
                    _remoteContactSearchFriends.Clear();
                    _remoteContactSearchFriends.AddRange(friends);
                    ApplyContactSearchFilter();
                });
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                // A failed lookup is only logged; the local matches stay as they were.
                QuadaLio.Shared.AppDebugLog.Exception("contact-search", exception);
            }
        }, token);
    }

    /// <summary>
    /// Shows the contacts' groups tab, where new groups are listed.
    /// </summary>
    private void ShowCreateGroupPlaceholder()
    {
        IsContactAddMenuOpen = false;
        // The current tab stays when no tab has the id "groups".
        SelectedContactTab = ContactTabs.FirstOrDefault(tab => tab.Id == "groups") ?? SelectedContactTab;
        ApplyContactSearchFilter();
    }

    /// <summary>
    /// Opens the create-group dialog with every friend to choose from.
    /// </summary>
    private void OpenCreateGroupDialog()
    {
        IsContactAddMenuOpen = false;
        CreateGroupName = string.Empty;
        CreateGroupDescription = string.Empty;
        CreateGroupMemberSearchText = string.Empty;
        CreateGroupStatusText = string.Empty;
        CreateGroupMembers.Clear();
        foreach (var friend in ContactFriends)
        {
            var member = new CreateGroupMemberItemViewModel(friend);
            // The handler recomputes the dialog state whenever a member changes, the bulk
            // selection changes included; the members and their handlers go when the list is
            // cleared.
            member.PropertyChanged += (_, _) => RefreshCreateGroupState();
            CreateGroupMembers.Add(member);
        }

        // The choices come from the loaded ContactFriends without a server call, so progress is
        // full at once.
        CreateGroupLoadProgress = 1;
        ApplyCreateGroupMemberFilter();
        IsCreateGroupDialogOpen = true;
    }

    public void CloseCreateGroupDialog()
    {
        // Closing is blocked while a create is running.
        if (IsCreateGroupSubmitting)
        {
            return;
        }

        IsCreateGroupDialogOpen = false;
        CreateGroupMembers.Clear();
        FilteredCreateGroupMembers.Clear();
        RefreshCreateGroupState();
    }

    private void ApplyCreateGroupMemberFilter()
    {
        var keyword = (_createGroupMemberSearchText ?? string.Empty).Trim();
        ReplaceItems(FilteredCreateGroupMembers, CreateGroupMembers.Where(member => member.Matches(keyword)));
        // An empty list with no keyword means there are no friends to choose; with a keyword it
        // means nothing matched.
        CreateGroupStatusText = FilteredCreateGroupMembers.Count == 0
            ? keyword.Length == 0 ? T("暂无可选择的好友") : T("没有匹配的好友")
            : string.Empty;
        RefreshCreateGroupState();
    }

    private void ToggleCreateGroupMember(object? parameter)
    {
        if (parameter is CreateGroupMemberItemViewModel member)
        {
            member.IsSelected = !member.IsSelected;
            RefreshCreateGroupState();
        }
    }

    /// <summary>
    /// Selects or clears the members the search shows.
    /// </summary>
    private void SetCreateGroupMembersSelection(bool selected)
    {
        // Only members the filter shows change. If a search shows 3 of 10 friends, those 3 are
        // selected and hidden choices stay as they were.
        foreach (var member in FilteredCreateGroupMembers)
        {
            member.IsSelected = selected;
        }

        RefreshCreateGroupState();
    }

    private void InvertCreateGroupMembersSelection()
    {
        foreach (var member in FilteredCreateGroupMembers)
        {
            member.IsSelected = !member.IsSelected;
        }

        RefreshCreateGroupState();
    }

    /// <summary>
    /// Creates the group with the chosen friends and opens its conversation.
    /// </summary>
    private async void SubmitCreateGroup()
    {
        if (!CanSubmitCreateGroup)
        {
            return;
        }

        var name = CreateGroupName.Trim();
        // Every selected member is sent, including ones the current filter hides.
        var memberIds = CreateGroupMembers.Where(member => member.IsSelected).Select(member => member.FriendId).ToArray();
        IsCreateGroupSubmitting = true;
        try
        {
            var group = await _groupService.CreateAsync(_session, name, memberIds, ShellLifetimeToken);
            // The description is sent in a separate update after the create; if it fails, only a
            // toast shows and the group is still opened.
            if (!string.IsNullOrWhiteSpace(CreateGroupDescription))
            {
                try
                {
                    group = await _groupService.UpdateInfoAsync(_session, group.Id, new { description = CreateGroupDescription.Trim() }, ShellLifetimeToken);
                }
                catch (Exception exception)
                {
                    _showToast(FormatExceptionMessage(exception));
                }
            }

            // The flag is cleared before CloseCreateGroupDialog, which returns early while
            // submitting.
            IsCreateGroupSubmitting = false;
            CloseCreateGroupDialog();
            _showToast(T("群聊已创建"));
            // The groups list reloads in the background.
            _ = LoadContactGroupsAsync(reset: true, ShellLifetimeToken);
            // The new group opens as chat type 2 under the server's name, or under the typed name
            // when the server's is empty.
            OpenConversationFromContact(2, group.Id, FirstNonEmpty(group.Name, name), QuadaLio.Infrastructure.Media.MediaUrlResolver.ResolveAvatarUrl(group.Avatar, _session.ApiBaseUrl), BuildAvatarText(FirstNonEmpty(group.Name, name)), false, false);
            // Switching to the messages menu brings the new conversation into view.
            SelectedMenuItem = MenuItems.FirstOrDefault(item => item.Id == "messages") ?? SelectedMenuItem;
        }
        catch (Exception exception)
        {
            // If the create fails, the dialog stays open and the error shows both in its status
            // line and as a toast.
            CreateGroupStatusText = FormatExceptionMessage(exception);
            _showToast(CreateGroupStatusText);
        }
        finally
        {
            IsCreateGroupSubmitting = false;
        }
    }
}
