/*
 * Contact-side behaviour of the shell view model: paged loading of groups, friend applications,
 * tags and tag members into observable collections, plus the member profile dialog, friend
 * deletion and opening a chat from a contact. Each loader fetches a page from the group or friend
 * service first, then switches to the UI thread to merge the results. The merge skips blank ids
 * and ids already listed, and records the returned page number and has-more flag that the next
 * load-more call builds on. The load-more entry points share _isMoreContactsLoading, so a call is
 * skipped while another is in flight. Profile requests share _memberProfileCts, so opening a new
 * profile cancels the previous fetch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Requests page 1 on reset, otherwise the page after the last recorded one; with
    /// _contactGroupPage at 3, a non-reset call requests page 4 of size 100. The fetch finishes
    /// before the UI callback runs, so the list is cleared only once new data has arrived, and a
    /// failed fetch leaves the current list intact. Exceptions propagate to the caller.
    /// </summary>
    private async Task LoadContactGroupsAsync(bool reset, CancellationToken cancellationToken)
    {
        var page = reset ? 1 : _contactGroupPage + 1;
        var groupPage = await _groupService.GetMyGroupsPageAsync(_session, page, pageSize: 100, cancellationToken);
        await RunOnUiThreadAsync(() =>
        {
            // Reset also clears the selection, because the selected group object is no longer in
            // the rebuilt list.
            if (reset)
            {
                ContactGroups.Clear();
                SelectedContactGroup = null;
                _contactGroupPage = 1;
                _hasMoreContactGroups = true;
            }

            // Groups with blank ids are dropped, and an id already listed (ordinal comparison) is
            // skipped, so overlapping pages cannot produce duplicate rows.
            foreach (var group in groupPage.Groups.Where(group => !string.IsNullOrWhiteSpace(group.Id)))
            {
                if (ContactGroups.Any(item => string.Equals(item.GroupId, group.Id, StringComparison.Ordinal)))
                {
                    continue;
                }

                ContactGroups.Add(new ContactGroupItemViewModel(group, _session.ApiBaseUrl));
            }

            // Stores the page number the server reports rather than the one requested; the next
            // non-reset call increments this value.
            _contactGroupPage = groupPage.PageInfo.Page;
            _hasMoreContactGroups = groupPage.HasMore;
            // The empty-state text appears only when nothing at all is loaded, so any non-empty
            // page clears it.
            ContactStatusText = ContactGroups.Count == 0 ? "暂无群组" : string.Empty;
            // The filter and notifications run after the collection changes, so visible rows and
            // the empty and tab flags reflect the merged data.
            ApplyContactSearchFilter();
            RefreshContactState();
        });
    }


    /// <summary>
    /// Incremental load for the groups list. It does nothing while a full contact load or another
    /// load-more is running, when the server reported no further pages, or when the groups tab is
    /// hidden. Errors become a toast instead of propagating, and the finally block releases the
    /// shared flag on both success and failure. It passes CancellationToken.None, so the page
    /// request is not cancellable.
    /// </summary>
    public async Task LoadMoreContactGroupsAsync()
    {
        if (IsContactLoading || _isMoreContactsLoading || !_hasMoreContactGroups || !IsContactGroupsTabVisible)
        {
            return;
        }

        try
        {
            _isMoreContactsLoading = true;
            await LoadContactGroupsAsync(reset: false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            _isMoreContactsLoading = false;
        }
    }

    /// <summary>
    /// Same paging pattern as the group loader, but for friend applications with a page size of 20;
    /// a reset clears the list without touching any selection.
    /// </summary>
    private async Task LoadApplicationsAsync(bool reset, CancellationToken cancellationToken)
    {
        var page = reset ? 1 : _contactApplicationPage + 1;
        var applicationsPage = await _friendService.GetApplicationsPageAsync(_session, page, pageSize: 20, cancellationToken);
        await RunOnUiThreadAsync(() =>
        {
            if (reset)
            {
                ContactApplications.Clear();
                _contactApplicationPage = 1;
                _hasMoreApplications = true;
            }

            foreach (var application in applicationsPage.Applications.Where(
                application => !string.IsNullOrWhiteSpace(application.Id)))
            {
                if (ContactApplications.Any(item => string.Equals(item.ApplicationId, application.Id, StringComparison.Ordinal)))
                {
                    continue;
                }

                ContactApplications.Add(new ContactApplicationItemViewModel(application, _session.UserId, _session.ApiBaseUrl));
            }

            _contactApplicationPage = applicationsPage.PageInfo.Page;
            _hasMoreApplications = applicationsPage.HasMore;
            ContactStatusText = ContactApplications.Count == 0 ? "暂无好友申请" : string.Empty;
            ApplyContactSearchFilter();
            RefreshContactState();
        });
    }

    /// <summary>
    /// Same guard as the group load-more, gated on the applications tab and _hasMoreApplications.
    /// It shares _isMoreContactsLoading, so a group load-more in flight also blocks this one.
    /// </summary>
    public async Task LoadMoreContactApplicationsAsync()
    {
        if (IsContactLoading || _isMoreContactsLoading || !_hasMoreApplications || !IsContactApplicationsTabVisible)
        {
            return;
        }

        try
        {
            _isMoreContactsLoading = true;
            await LoadApplicationsAsync(reset: false, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            _isMoreContactsLoading = false;
        }
    }

    /// <summary>
    /// Tags are not paged: each call replaces the whole tag list. The tag member list and the
    /// selected tag are cleared with it, because those members belong to a tag that may no longer
    /// be listed. Tags with blank ids are dropped, but duplicate ids are not filtered here.
    /// </summary>
    private async Task LoadTagsAsync(CancellationToken cancellationToken)
    {
        var tags = await _friendService.GetTagsAsync(_session, cancellationToken);
        await RunOnUiThreadAsync(() =>
        {
            ContactTags.Clear();
            ContactTagFriends.Clear();
            SelectedContactTag = null;
            foreach (var tag in tags)
            {
                if (!string.IsNullOrWhiteSpace(tag.Id))
                {
                    ContactTags.Add(new ContactTagItemViewModel(tag));
                }
            }

            ContactStatusText = ContactTags.Count == 0 ? "暂无好友标签" : string.Empty;
            ApplyContactSearchFilter();
            RefreshContactState();
        });
    }

    /// <summary>
    /// Loads one page of members for the tag selected when the call starts, and returns at once if
    /// no tag is selected. Unlike the other loaders, it catches its own errors and shows a toast.
    /// It sets the shared load-more flag only for non-reset calls, while the finally block clears
    /// it in every case.
    /// </summary>
    private async Task LoadTagFriendsAsync(bool reset)
    {
        // Captured locally so the UI callback can tell whether the selection changed while the
        // request was pending.
        var tag = SelectedContactTag;
        if (tag is null)
        {
            return;
        }

        var page = reset ? 1 : _contactTagFriendPage + 1;
        try
        {
            if (!reset)
            {
                _isMoreContactsLoading = true;
            }

            var friendsPage = await _friendService.GetTagFriendsPageAsync(_session, tag.TagId, page, pageSize: 40, CancellationToken.None);
            await RunOnUiThreadAsync(() =>
            {
                // If another tag was picked during the fetch, this page belongs to a stale
                // selection and is discarded, so members of two tags never mix in one list.
                if (!ReferenceEquals(SelectedContactTag, tag))
                {
                    return;
                }

                if (reset)
                {
                    ContactTagFriends.Clear();
                    _contactTagFriendPage = 1;
                    _hasMoreTagFriends = true;
                }

                foreach (var friend in friendsPage.Friends.Where(friend => !string.IsNullOrWhiteSpace(friend.FriendId)))
                {
                    if (ContactTagFriends.Any(item => string.Equals(item.FriendId, friend.FriendId, StringComparison.Ordinal)))
                    {
                        continue;
                    }

                    var friendItem = new ContactFriendItemViewModel(friend, _session.ApiBaseUrl);
                    // Whether a row shows its initial header is decided against the row currently
                    // last in the list, before this row is added; see
                    // ShouldShowContactInitialHeader.
                    friendItem.SetInitialHeaderVisible(ShouldShowContactInitialHeader(ContactTagFriends, friendItem.Initial));
                    ContactTagFriends.Add(friendItem);
                }

                _contactTagFriendPage = friendsPage.PageInfo.Page;
                _hasMoreTagFriends = friendsPage.HasMore;
                ApplyContactSearchFilter();
                RefreshContactState();
            });
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            _isMoreContactsLoading = false;
        }
    }

    /// <summary>
    /// Uses the same guard as the other load-more entry points and also requires a selected tag.
    /// Returning a completed task skips the work without making this method async.
    /// </summary>
    public Task LoadMoreContactTagFriendsAsync()
    {
        return IsContactLoading || _isMoreContactsLoading || !_hasMoreTagFriends || !IsContactTagsTabVisible || SelectedContactTag is null
            ? Task.CompletedTask
            : LoadTagFriendsAsync(reset: false);
    }

    /// <summary>
    /// Approves or rejects a friend application passed as a command parameter; other parameter
    /// types and items that cannot be handled are ignored. Because it is async void, it catches its
    /// own errors: it resets the busy flag and shows a toast. After an approval it starts a contact
    /// refresh without awaiting it, so the new friend is picked up in the background.
    /// </summary>
    private async void HandleFriendApplication(object? parameter, bool approved)
    {
        if (parameter is not ContactApplicationItemViewModel item || !item.CanHandle)
        {
            return;
        }

        // Set before the request so the row shows as busy during the call; both the success and
        // failure paths clear it on the UI thread.
        item.IsHandling = true;
        try
        {
            await _friendService.HandleApplicationAsync(_session, item.ApplicationId, approved, CancellationToken.None);
            await RunOnUiThreadAsync(() =>
            {
                // Status 1 marks an approved application and 2 a rejected one;
                // TryOpenApplicationConversation requires 1 before it will open a chat.
                item.Status = approved ? 1 : 2;
                item.IsHandling = false;
                ApplyContactSearchFilter();
            });
            if (approved)
            {
                RefreshContactsAsync(false);
            }
        }
        catch (Exception ex)
        {
            await RunOnUiThreadAsync(() => item.IsHandling = false);
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Opens a chat with the friend selected in the contacts pane; does nothing when no friend is
    /// selected.
    /// </summary>
    private void StartContactFriendChat()
    {
        if (SelectedContactFriend is not null)
        {
            OpenFriendConversation(SelectedContactFriend);
        }
    }

    /// <summary>
    /// Opens a chat with the group selected in the contacts pane; does nothing when no group is
    /// selected.
    /// </summary>
    private void StartContactGroupChat()
    {
        if (SelectedContactGroup is not null)
        {
            OpenGroupConversation(SelectedContactGroup);
        }
    }

    /// <summary>
    /// Opens a chat with the other party of an approved application (status 1) that has a peer id.
    /// If that peer is in the friends list, the friend row is used, which carries its mute and pin
    /// state. Otherwise a type 1 conversation opens from the application's name and avatar with
    /// mute and pin off.
    /// </summary>
    private void TryOpenApplicationConversation(ContactApplicationItemViewModel application)
    {
        if (application.Status != 1 || string.IsNullOrWhiteSpace(application.PeerId))
        {
            return;
        }

        var friend = ContactFriends.FirstOrDefault(friend => string.Equals(friend.FriendId, application.PeerId, StringComparison.Ordinal));
        if (friend is not null)
        {
            OpenFriendConversation(friend);
            return;
        }

        OpenConversationFromContact(
            1,
            application.PeerId,
            application.Name,
            application.AvatarUrl,
            application.AvatarText,
            false,
            false);
    }

    /// <summary>
    /// Friend chats use chat type 1, matching the "1:" identity prefix used when looking up and
    /// removing friend conversations on delete.
    /// </summary>
    private void OpenFriendConversation(ContactFriendItemViewModel friend)
    {
        if (string.IsNullOrWhiteSpace(friend.FriendId))
        {
            return;
        }

        OpenConversationFromContact(
            1,
            friend.FriendId,
            friend.Name,
            friend.AvatarUrl,
            friend.AvatarText,
            friend.IsMuted,
            friend.IsPinned);
    }

    /// <summary>
    /// Opens the profile dialog for the sender of a chat message. Assistant senders go to their own
    /// drawer. Own messages, blank sender ids, the fixed id 10002 and the session user are ignored.
    /// The dialog appears at once with fallback data from the message, then fills in from the
    /// friend service.
    /// </summary>
    private async void OpenMessageSenderProfile(object? parameter)
    {
        if (parameter is ChatMessageItemViewModel { IsAIAssistantSender: true })
        {
            OpenAIAssistantDetailDrawer();
            return;
        }

        if (parameter is not ChatMessageItemViewModel message ||
            message.IsMine ||
            string.IsNullOrWhiteSpace(message.SenderUserId) ||
            string.Equals(message.SenderUserId.Trim(), "10002", StringComparison.Ordinal) ||
            string.Equals(message.SenderUserId, _session.UserId, StringComparison.Ordinal))
        {
            return;
        }

        // In a group chat (type 2) the profile stays closed until the group's friend restriction
        // has loaded. When that restriction forbids adding friends, the profile opens only for a
        // current group manager or a sender whose resolved role is at least 2. For example, with
        // the restriction loaded and set, a non-manager and a sender with no role info (resolved
        // to 1) get nothing, while a sender with role 2 proceeds.
        if (SelectedConversation?.ChatType == 2 &&
            (!_chatGroupFriendRestrictionLoaded ||
             (_chatGroupForbidMemberAddFriend && !IsCurrentGroupManager && ResolveMessageSenderGroupRole(message) < 2)))
        {
            return;
        }

        // Cancels any profile fetch still running and creates a fresh token, so only the latest
        // request can write into the shared _memberProfile fields.
        _memberProfileCts?.Cancel();
        _memberProfileCts = new CancellationTokenSource();
        var cancellationToken = _memberProfileCts.Token;
        // Fallback values are written before the dialog becomes visible, so it never shows the
        // previous profile's data while loading.
        SetMemberProfileFallback(message);
        IsMemberProfileDialogVisible = true;
        IsMemberProfileLoading = true;
        RefreshMemberProfileActionState();

        try
        {
            var detail = await _friendService.GetDetailAsync(_session, message.SenderUserId, cancellationToken);
            // Checked after the await because cancellation can arrive after the service has
            // already returned; without this check, a superseded result would overwrite the newer
            // profile.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                // Each field prefers the server detail and falls back to what the message carried.
                // A blank DisplayName with a sender name set uses the sender name; if both are
                // blank, the sender id is shown.
                var name = FirstNonEmpty(detail.DisplayName, message.SenderName, message.SenderUserId);
                _memberProfileUserId = FirstNonEmpty(detail.FriendId, message.SenderUserId);
                _memberProfileName = name;
                // A username such as " @abc " becomes "@abc": it is trimmed, a leading @ is
                // removed, and a single @ is prepended. Without a username the text takes the
                // "ID：" form, and OpenMemberProfileApplyDialog tells the two forms apart by the
                // leading @.
                _memberProfileAccountText = string.IsNullOrWhiteSpace(detail.Username)
                    ? "ID：" + _memberProfileUserId
                    : "@" + detail.Username.Trim().TrimStart('@');
                _memberProfileAvatarUrl = FirstNonEmpty(MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl), message.AvatarUrl);
                _memberProfileAvatarText = BuildAvatarText(name);
                _memberProfileMobileText = string.IsNullOrWhiteSpace(detail.Mobile)
                    ? "未设置手机号"
                    : detail.Mobile.Trim();
                _memberProfileBioText = string.IsNullOrWhiteSpace(detail.Bio)
                    ? "这个人还没有填写签名"
                    : detail.Bio.Trim();
                _memberProfileGender = GenderPresentation.Normalize(detail.Gender);
                _memberProfileStatusText = detail.IsOnline ? "在线" : "离线";
                // Friendship is judged from locally loaded data, not from the detail response.
                _memberProfileIsFriend = IsKnownFriend(_memberProfileUserId);
                IsMemberProfileLoading = false;
                RefreshMemberProfileState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure keeps the fallback data on screen and replaces only the status
            // text. A cancellation returns silently, because a newer request or a close now owns
            // the dialog.
            await RunOnUiThreadAsync(() =>
            {
                IsMemberProfileLoading = false;
                _memberProfileStatusText = "资料暂时不可用";
                RefreshMemberProfileState();
            });
        }
    }

    /// <summary>
    /// Same flow as the message sender profile, but for a contact card inside a message. Group
    /// cards go to OpenGroupCardProfile; personal cards load the card's user id, with the card's
    /// title and avatar as fallbacks. No group restriction check applies here, and the group role
    /// and source group keep the reset values from the four-argument fallback.
    /// </summary>
    private async void OpenPersonalCardProfile(object? parameter)
    {
        if (parameter is not ChatMessageItemViewModel message ||
            (!message.CanOpenPersonalCardProfile && !message.CanOpenGroupCardProfile))
        {
            return;
        }

        if (message.CanOpenGroupCardProfile)
        {
            OpenGroupCardProfile(message);
            return;
        }

        if (string.IsNullOrWhiteSpace(message.CardUserId))
        {
            return;
        }

        _memberProfileCts?.Cancel();
        _memberProfileCts = new CancellationTokenSource();
        var cancellationToken = _memberProfileCts.Token;
        SetMemberProfileFallback(message.CardUserId, message.CardTitle, message.CardAvatarUrl, message.CardAvatarText);
        IsMemberProfileDialogVisible = true;
        IsMemberProfileLoading = true;
        RefreshMemberProfileActionState();

        try
        {
            var detail = await _friendService.GetDetailAsync(_session, message.CardUserId, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                var name = FirstNonEmpty(detail.DisplayName, message.CardTitle, message.CardUserId);
                _memberProfileUserId = FirstNonEmpty(detail.FriendId, message.CardUserId);
                _memberProfileName = name;
                _memberProfileAccountText = string.IsNullOrWhiteSpace(detail.Username)
                    ? "ID：" + _memberProfileUserId
                    : "@" + detail.Username.Trim().TrimStart('@');
                _memberProfileAvatarUrl = FirstNonEmpty(MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl), message.CardAvatarUrl);
                _memberProfileAvatarText = BuildAvatarText(name);
                _memberProfileMobileText = string.IsNullOrWhiteSpace(detail.Mobile)
                    ? "未设置手机号"
                    : detail.Mobile.Trim();
                _memberProfileBioText = string.IsNullOrWhiteSpace(detail.Bio)
                    ? "这个人还没有填写签名"
                    : detail.Bio.Trim();
                _memberProfileGender = GenderPresentation.Normalize(detail.Gender);
                _memberProfileStatusText = detail.IsOnline ? "在线" : "离线";
                _memberProfileIsFriend = IsKnownFriend(_memberProfileUserId);
                IsMemberProfileLoading = false;
                RefreshMemberProfileState();
            });
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            await RunOnUiThreadAsync(() =>
            {
                IsMemberProfileLoading = false;
                _memberProfileStatusText = "资料暂时不可用";
                RefreshMemberProfileState();
            });
        }
    }

    /// <summary>
    /// Message sender variant: after the shared reset, it records the sender's resolved group role.
    /// Only when the open conversation is a group (type 2) does it record that group's id, which
    /// OpenMemberProfileApplyDialog forwards as the apply source.
    /// </summary>
    private void SetMemberProfileFallback(ChatMessageItemViewModel message)
    {
        SetMemberProfileFallback(message.SenderUserId, message.SenderName, message.AvatarUrl, message.AvatarText);
        _memberProfileGroupRole = ResolveMessageSenderGroupRole(message);
        _memberProfileSourceGroupId = SelectedConversation?.ChatType == 2
            ? SelectedConversation.TargetId
            : string.Empty;
        RefreshMemberProfileActionState();
    }

    /// <summary>
    /// Resets every profile field to placeholders, including the QR token, QR apply flag, group
    /// role and source group, so nothing from a previous profile carries over. The name falls back
    /// to the user id, and the avatar text to one built from that name.
    /// </summary>
    private void SetMemberProfileFallback(string userId, string name, string avatarUrl, string avatarText)
    {
        _memberProfileQrToken = string.Empty;
        _memberProfileQrCanApply = true;
        _memberProfileGroupRole = 0;
        _memberProfileSourceGroupId = string.Empty;
        _memberProfileUserId = userId;
        _memberProfileName = FirstNonEmpty(name, userId);
        _memberProfileAccountText = "ID：" + userId;
        _memberProfileAvatarUrl = avatarUrl;
        _memberProfileAvatarText = FirstNonEmpty(avatarText, BuildAvatarText(_memberProfileName));
        _memberProfileMobileText = "未设置手机号";
        _memberProfileBioText = "这个人还没有填写签名";
        _memberProfileGender = 0;
        _memberProfileStatusText = "正在加载资料";
        _memberProfileIsFriend = IsKnownFriend(userId);
        RefreshMemberProfileState();
    }

    /// <summary>
    /// Prefers the numeric role, then one derived from the role label; any value that is not
    /// positive becomes 1, so the result is always at least 1. For example, SenderRole 0 with a
    /// label that resolves to 0 gives 1.
    /// </summary>
    private static int ResolveMessageSenderGroupRole(ChatMessageItemViewModel message)
    {
        var role = message.SenderRole > 0
            ? message.SenderRole
            : ResolveGroupRoleFromLabel(message.SenderRoleLabel);
        return role > 0 ? role : 1;
    }

    /// <summary>
    /// Cancelling the token stops a pending detail fetch from repopulating the dialog after it
    /// closes. The QR token and apply flag are reset here as well as on open.
    /// </summary>
    private void CloseMemberProfileDialog()
    {
        _memberProfileCts?.Cancel();
        IsMemberProfileDialogVisible = false;
        IsMemberProfileLoading = false;
        _memberProfileQrToken = string.Empty;
        _memberProfileQrCanApply = true;
        RefreshMemberProfileActionState();
    }

    /// <summary>
    /// Mute and pin are passed as false. An existing conversation still keeps its own flags,
    /// because OpenConversationFromContact ORs them with the current state.
    /// </summary>
    private void OpenMemberProfileConversation()
    {
        if (!IsMemberProfileFriendActionVisible || string.IsNullOrWhiteSpace(_memberProfileUserId))
        {
            return;
        }

        var targetId = _memberProfileUserId;
        var name = MemberProfileName;
        var avatarUrl = MemberProfileAvatarUrl;
        var avatarText = MemberProfileAvatarText;
        CloseMemberProfileDialog();
        OpenConversationFromContact(
            1,
            targetId,
            name,
            avatarUrl,
            avatarText,
            false,
            false);
    }

    /// <summary>
    /// Builds a search-user record from the profile so the greeting dialog can send an add-friend
    /// request. A username is recovered only when the account text starts with @ (set from a real
    /// username); the "ID：" form yields an empty username. The source group and QR token are copied
    /// before the dialog closes, because closing clears _memberProfileQrToken.
    /// </summary>
    private void OpenMemberProfileApplyDialog()
    {
        if (!IsMemberProfileAddActionVisible || string.IsNullOrWhiteSpace(_memberProfileUserId))
        {
            return;
        }

        var target = new FriendSearchUser
        {
            Id = _memberProfileUserId,
            Username = _memberProfileAccountText.StartsWith('@') ? _memberProfileAccountText.TrimStart('@') : string.Empty,
            Nickname = _memberProfileName,
            Avatar = _memberProfileAvatarUrl,
            Bio = _memberProfileBioText,
            Gender = _memberProfileGender
        };

        PendingFriendApplyTarget = new FriendSearchResultItemViewModel(target, _session.ApiBaseUrl);
        _pendingFriendApplySourceGroupId = _memberProfileSourceGroupId;
        _pendingFriendApplyQrToken = _memberProfileQrToken;
        // The default greeting uses the first non-empty value among the session display name,
        // username, user id and the view model's DisplayName.
        var senderName = FirstNonEmpty(_session.DisplayName, _session.Username, _session.UserId, DisplayName).Trim();
        FriendApplyMessage = "我是 " + senderName;
        CloseMemberProfileDialog();
        IsFriendGreetingDialogOpen = true;
    }

    /// <summary>
    /// Asks for confirmation first. The id and name are captured now, so the confirm callback
    /// deletes this profile's friend even if the dialog later shows another one.
    /// </summary>
    private void RequestDeleteMemberProfileFriend()
    {
        if (!IsMemberProfileFriendActionVisible || string.IsNullOrWhiteSpace(_memberProfileUserId))
        {
            return;
        }

        var friendId = _memberProfileUserId;
        var friendName = MemberProfileName;
        ShowConfirmDialog(
            "删除好友",
            "确定删除好友“" + friendName + "”吗？删除后会话会从消息列表移除。",
            "删除",
            () => DeleteMemberProfileFriendAsync(friendId));
    }

    /// <summary>
    /// Deletes on the server first, then closes the dialog, removes the friend and its type 1
    /// conversation locally, and starts an unawaited contact refresh. On failure nothing local
    /// changes and a toast is shown. It passes false for the placeholder flag, unlike the contacts
    /// pane delete, which passes true.
    /// </summary>
    private async Task DeleteMemberProfileFriendAsync(string friendId)
    {
        try
        {
            await _friendService.DeleteFriendAsync(_session, friendId, CancellationToken.None);
            await RunOnUiThreadAsync(() =>
            {
                CloseMemberProfileDialog();
                RemoveContactFriendLocally(friendId);
                if (FindConversationByIdentity("1:" + friendId) is { } conversation)
                {
                    RemoveConversationLocally(conversation, selectContactPlaceholderWhenSelected: false);
                }

                RefreshContactState();
            });
            RefreshContactsAsync(false);
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// A user counts as a friend if the id appears in the friends list, the loaded tag members, or
    /// any type 1 conversation. Comparisons are ordinal, and a blank id is never a friend.
    /// </summary>
    private bool IsKnownFriend(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId))
        {
            return false;
        }

        return ContactFriends.Any(friend => string.Equals(friend.FriendId, userId, StringComparison.Ordinal)) ||
               ContactTagFriends.Any(friend => string.Equals(friend.FriendId, userId, StringComparison.Ordinal)) ||
               Conversations.Any(conversation =>
                   conversation.ChatType == 1 &&
                   string.Equals(conversation.TargetId, userId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Raises notifications for every profile-derived property, then the action state. Call it
    /// after changing any _memberProfile field, since those fields are assigned directly and raise
    /// nothing themselves.
    /// </summary>
    private void RefreshMemberProfileState()
    {
        OnPropertyChanged(nameof(MemberProfileUserId));
        OnPropertyChanged(nameof(MemberProfileUserIdText));
        OnPropertyChanged(nameof(MemberProfileName));
        OnPropertyChanged(nameof(MemberProfileAccountText));
        OnPropertyChanged(nameof(MemberProfileAvatarUrl));
        OnPropertyChanged(nameof(MemberProfileAvatarText));
        OnPropertyChanged(nameof(MemberProfileMobileText));
        OnPropertyChanged(nameof(MemberProfileBioText));
        OnPropertyChanged(nameof(MemberProfileGenderText));
        OnPropertyChanged(nameof(MemberProfileGenderIconText));
        OnPropertyChanged(nameof(HasMemberProfileGender));
        OnPropertyChanged(nameof(MemberProfileGenderBadgeBrush));
        OnPropertyChanged(nameof(MemberProfileGenderIconBrush));
        OnPropertyChanged(nameof(MemberProfileStatusText));
        RefreshMemberProfileActionState();
    }

    /// <summary>
    /// The two action visibility flags and the three profile commands are re-evaluated together, so
    /// the buttons and their can-execute state stay in step.
    /// </summary>
    private void RefreshMemberProfileActionState()
    {
        OnPropertyChanged(nameof(IsMemberProfileFriendActionVisible));
        OnPropertyChanged(nameof(IsMemberProfileAddActionVisible));
        MemberProfileSendMessageCommand.NotifyCanExecuteChanged();
        MemberProfileDeleteFriendCommand.NotifyCanExecuteChanged();
        MemberProfileAddFriendCommand.NotifyCanExecuteChanged();
    }

    private void OpenGroupConversation(ContactGroupItemViewModel group)
    {
        if (string.IsNullOrWhiteSpace(group.GroupId))
        {
            return;
        }

        OpenConversationFromContact(
            2,
            group.GroupId,
            group.Name,
            group.AvatarUrl,
            group.AvatarText,
            group.IsMuted,
            group.IsPinned);
    }

    /// <summary>
    /// Finds or creates the conversation keyed by "chatType:targetId" and selects it, switching to
    /// the messages menu item when one exists; a target " abc " in a group gives "2:abc".
    /// Non-positive chat types and blank ids are ignored.
    /// </summary>
    private void OpenConversationFromContact(
        int chatType,
        string targetId,
        string name,
        string avatarUrl,
        string avatarText,
        bool isMuted,
        bool isPinned)
    {
        var normalizedTargetId = (targetId ?? string.Empty).Trim();
        if (chatType <= 0 || string.IsNullOrWhiteSpace(normalizedTargetId))
        {
            return;
        }

        var identity = $"{chatType}:{normalizedTargetId}";
        var conversation = FindConversationByIdentity(identity);
        if (conversation is null)
        {
            // A new conversation starts with placeholder last-message text. It is registered in
            // _loadedConversationKeys under the same identity and then repositioned in the list.
            var displayName = FirstNonEmpty(name, normalizedTargetId);
            conversation = new ConversationItemViewModel(
                displayName,
                FirstNonEmpty(avatarText, BuildAvatarText(displayName)),
                avatarUrl,
                "暂无消息",
                string.Empty,
                0,
                chatType,
                normalizedTargetId,
                identity,
                0,
                isMuted,
                isPinned);
            ApplySessionGroupBindingToConversation(conversation);
            Conversations.Add(conversation);
            _loadedConversationKeys.Add(identity);
            RepositionConversation(conversation);
            RefreshConversationState();
        }
        else
        {
            // For an existing conversation the profile snapshot is refreshed, while mute and pin
            // are ORed with the current flags, so opening from a contact can set them but never
            // clear them.
            conversation.ApplyProfileSnapshot(name, FirstNonEmpty(avatarText, BuildAvatarText(name)), avatarUrl);
            conversation.ApplySessionState(isMuted || conversation.IsMuted, isPinned || conversation.IsPinned);
            ApplySessionGroupBindingToConversation(conversation);
            RepositionConversation(conversation);
        }

        var messageMenuItem = GetMessageMenuItem();
        if (messageMenuItem is not null)
        {
            SelectedMenuItem = messageMenuItem;
        }

        SelectedConversation = conversation;
    }

    /// <summary>
    /// Contacts pane delete: the confirm callback captures the selected friend object, so a later
    /// selection change does not redirect the deletion.
    /// </summary>
    private void RequestDeleteContactFriend()
    {
        var friend = SelectedContactFriend;
        if (friend is null)
        {
            return;
        }

        ShowConfirmDialog(
            "删除好友",
            "确定删除好友“" + friend.Name + "”吗？删除后会话会从消息列表移除。",
            "删除",
            () => DeleteContactFriendAsync(friend));
    }

    /// <summary>
    /// Same server-first order as the profile delete. Here the conversation removal may select the
    /// contact placeholder, and the detail status text is reset to its prompt.
    /// </summary>
    private async Task DeleteContactFriendAsync(ContactFriendItemViewModel friend)
    {
        try
        {
            await _friendService.DeleteFriendAsync(_session, friend.FriendId, CancellationToken.None);
            await RunOnUiThreadAsync(() =>
            {
                RemoveContactFriendLocally(friend.FriendId);
                if (FindConversationByIdentity("1:" + friend.FriendId) is { } conversation)
                {
                    RemoveConversationLocally(conversation, selectContactPlaceholderWhenSelected: true);
                }

                ContactDetailStatusText = "选择一位好友查看资料";
                RefreshContactState();
            });
            RefreshContactsAsync(false);
        }
        catch (Exception ex)
        {
            _showToast(FormatExceptionMessage(ex));
        }
    }

    /// <summary>
    /// Walks both lists backwards, so RemoveAt does not shift indexes still to be visited. It
    /// removes every entry with the id and clears any selection that pointed at a removed row.
    /// </summary>
    private void RemoveContactFriendLocally(string friendId)
    {
        for (var index = ContactFriends.Count - 1; index >= 0; index--)
        {
            if (!string.Equals(ContactFriends[index].FriendId, friendId, StringComparison.Ordinal))
            {
                continue;
            }

            var removed = ContactFriends[index];
            ContactFriends.RemoveAt(index);
            if (ReferenceEquals(SelectedContactFriend, removed))
            {
                SelectedContactFriend = null;
            }
        }

        for (var index = ContactTagFriends.Count - 1; index >= 0; index--)
        {
            if (!string.Equals(ContactTagFriends[index].FriendId, friendId, StringComparison.Ordinal))
            {
                continue;
            }

            var removed = ContactTagFriends[index];
            ContactTagFriends.RemoveAt(index);
            if (ReferenceEquals(SelectedContactTagFriend, removed))
            {
                SelectedContactTagFriend = null;
            }
        }

        // The empty-state text reflects only the main friends list, not the tag members.
        ContactStatusText = ContactFriends.Count == 0 ? "暂无好友" : string.Empty;
        ApplyContactSearchFilter();
    }

    /// <summary>
    /// Raises notifications for all contact tab, selection and empty-state properties, then
    /// refreshes the batch-send state; these derive from the collections and selections changed by
    /// the callers.
    /// </summary>
    private void RefreshContactState()
    {
        OnPropertyChanged(nameof(IsContactFriendsTabVisible));
        OnPropertyChanged(nameof(IsContactGroupsTabVisible));
        OnPropertyChanged(nameof(IsContactApplicationsTabVisible));
        OnPropertyChanged(nameof(IsContactTagsTabVisible));
        OnPropertyChanged(nameof(IsContactBatchSendTabVisible));
        OnPropertyChanged(nameof(HasContactFriends));
        OnPropertyChanged(nameof(IsContactFriendsFooterVisible));
        OnPropertyChanged(nameof(ContactFriendsFooterText));
        OnPropertyChanged(nameof(HasSelectedContactFriend));
        OnPropertyChanged(nameof(IsContactFriendPlaceholderVisible));
        OnPropertyChanged(nameof(IsContactEmptyVisible));
        OnPropertyChanged(nameof(HasContactGroups));
        OnPropertyChanged(nameof(HasSelectedContactGroup));
        OnPropertyChanged(nameof(IsContactGroupsEmptyVisible));
        OnPropertyChanged(nameof(IsContactGroupPlaceholderVisible));
        OnPropertyChanged(nameof(HasContactApplications));
        OnPropertyChanged(nameof(IsContactApplicationsEmptyVisible));
        OnPropertyChanged(nameof(HasContactTags));
        OnPropertyChanged(nameof(HasSelectedContactTag));
        OnPropertyChanged(nameof(IsContactTagPlaceholderVisible));
        OnPropertyChanged(nameof(HasContactTagFriends));
        OnPropertyChanged(nameof(IsContactTagsEmptyVisible));
        RefreshBatchSendState();
    }

    private void RefreshFriendSearchState()
    {
        OnPropertyChanged(nameof(IsFriendSearchPromptVisible));
        OnPropertyChanged(nameof(HasFriendSearchResults));
        OnPropertyChanged(nameof(IsFriendSearchEmptyVisible));
    }

    /// <summary>
    /// Notifies the member count and submit properties and re-queries the submit command, so the
    /// create button follows member selection.
    /// </summary>
    private void RefreshCreateGroupState()
    {
        OnPropertyChanged(nameof(SelectedCreateGroupMemberCount));
        OnPropertyChanged(nameof(SelectedCreateGroupMemberCountText));
        OnPropertyChanged(nameof(HasCreateGroupMembers));
        OnPropertyChanged(nameof(IsCreateGroupEmptyVisible));
        OnPropertyChanged(nameof(CanSubmitCreateGroup));
        SubmitCreateGroupCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// True for the first item, or when the last existing item's initial differs ignoring case.
    /// After an item with initial "a", a next initial of "A" gets no header but "B" does. Headers
    /// therefore group only adjacent items, so after A, B a later A shows a new header.
    /// </summary>
    private static bool ShouldShowContactInitialHeader(IReadOnlyList<ContactFriendItemViewModel> existing, string nextInitial)
    {
        return existing.Count == 0 ||
               !string.Equals(existing[existing.Count - 1].Initial, nextInitial, StringComparison.OrdinalIgnoreCase);
    }
}
