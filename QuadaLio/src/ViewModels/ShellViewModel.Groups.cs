/*
 * Runs the group side of the shell: the drawer for inviting friends into a group, member profile
 * pop-ups opened from the group preview, per-member status and role caching, and @-mentions typed
 * into the composer. Inviting follows a fixed order: open the drawer, start an invite
 * friend-picker scope, collect the ids already in the group, bind the friend list to
 * AddGroupMembers, then filter it into FilteredAddGroupMembers, which the view shows. Each async
 * step checks that its picker scope is still current and the same conversation is still selected,
 * so late results from an old drawer or conversation are dropped. Member status fetched from the
 * group service is written through CacheGroupMemberStatus, which updates both the status cache and
 * the loaded member lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Realtime;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    public string AddGroupMemberSearchText
    {
        get => _addGroupMemberSearchText;
        set
        {
            // A null search text is stored as empty, and the filter reruns only when the stored
            // value actually changes.
            if (SetProperty(ref _addGroupMemberSearchText, value ?? string.Empty))
            {
                ApplyAddGroupMemberFilter();
            }
        }
    }

    /// <summary>
    /// Counts over the full AddGroupMembers list, not the filtered one, so selections hidden by the
    /// current search still count.
    /// </summary>
    public int SelectedAddGroupMemberCount => AddGroupMembers.Count(static member => member.IsSelected);
    public string SelectedAddGroupMemberCountText => $"{T("已选择")} {SelectedAddGroupMemberCount} {T("人")}";
    /// <summary>
    /// This and the next property are both false while loading, so neither the list nor the empty
    /// message shows during a load.
    /// </summary>
    public bool HasAddGroupMembers => !IsAddGroupMembersLoading && FilteredAddGroupMembers.Count > 0;
    public bool IsAddGroupMembersEmptyVisible => !IsAddGroupMembersLoading && FilteredAddGroupMembers.Count == 0;
    /// <summary>
    /// Submitting needs a finished load, no submit already running and at least one selected
    /// candidate.
    /// </summary>
    public bool CanSubmitAddGroupMembers => !IsAddGroupMembersLoading && !IsAddGroupMembersSubmitting && SelectedAddGroupMemberCount > 0;

    /// <summary>
    /// Dispatches a tapped preview slot: the "add" and "remove" kinds open their drawers, member
    /// slots open a profile, and any other parameter or slot kind does nothing.
    /// </summary>
    private void HandleGroupPreviewSlot(object? parameter)
    {
        if (parameter is not GroupPreviewSlotViewModel slot)
        {
            return;
        }

        if (slot.Kind == "add")
        {
            OpenAddGroupMembersDrawer();
            return;
        }

        if (slot.Kind == "remove")
        {
            OpenRemoveGroupMembersDrawer();
            return;
        }

        if (slot.IsMember)
        {
            OpenGroupPreviewMemberProfile(slot);
        }
    }

    /// <summary>
    /// Shows a profile at once from the slot's own data, then fills in server detail when it
    /// arrives; async void, so every failure has to be handled here.
    /// </summary>
    private async void OpenGroupPreviewMemberProfile(GroupPreviewSlotViewModel slot)
    {
        if (string.IsNullOrWhiteSpace(slot.UserId))
        {
            return;
        }

        // In a chat of type 2 the profile stays closed while the friend restriction is not yet
        // loaded, or when the restriction is on, the current user is not a manager and the tapped
        // member's role resolves below 2.
        if (SelectedConversation?.ChatType == 2
            && (!_chatGroupFriendRestrictionLoaded
                || (_chatGroupForbidMemberAddFriend
                    && !IsCurrentGroupManager
                    && ResolveGroupRoleFromLabel(slot.RoleLabel) < 2)))
        {
            return;
        }

        // Cancels any profile load still running, so a slow earlier reply cannot overwrite the
        // profile opened now.
        _memberProfileCts?.Cancel();
        _memberProfileCts = new CancellationTokenSource();
        var cancellationToken = _memberProfileCts.Token;
        SetMemberProfileFallback(slot.UserId, slot.DisplayName, slot.AvatarUrl, slot.AvatarText);
        _memberProfileGroupRole = ResolveGroupRoleFromLabel(slot.RoleLabel);
        _memberProfileSourceGroupId = SelectedConversation?.ChatType == 2
            ? SelectedConversation.TargetId
            : string.Empty;
        RefreshMemberProfileActionState();
        IsMemberProfileDialogVisible = true;
        IsMemberProfileLoading = true;
        RefreshMemberProfileActionState();

        try
        {
            // After the await, the token is checked again because a newer profile may have
            // cancelled this one while the request ran.
            var detail = await _friendService.GetDetailAsync(_session, slot.UserId, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                // Server values win and slot values fill the gaps; for example a blank detail name
                // falls back to the slot name, then to the user id.
                var displayName = FirstNonEmpty(detail.DisplayName, slot.DisplayName, slot.UserId);
                _memberProfileUserId = FirstNonEmpty(detail.FriendId, slot.UserId);
                _memberProfileName = displayName;
                // A username such as " @bob" becomes "@bob" after trimming and stripping leading
                // @; with no username the text is "ID：" plus the user id.
                _memberProfileAccountText = string.IsNullOrWhiteSpace(detail.Username)
                    ? "ID：" + _memberProfileUserId
                    : "@" + detail.Username.Trim().TrimStart('@');
                _memberProfileAvatarUrl = FirstNonEmpty(
                    MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl),
                    slot.AvatarUrl);
                _memberProfileAvatarText = BuildAvatarText(displayName);
                _memberProfileMobileText = string.IsNullOrWhiteSpace(detail.Mobile) ? "未设置手机号" : detail.Mobile.Trim();
                _memberProfileBioText = string.IsNullOrWhiteSpace(detail.Bio) ? "这个人还没有填写签名" : detail.Bio.Trim();
                _memberProfileStatusText = detail.IsOnline ? "在线" : "离线";
                _memberProfileIsFriend = IsKnownFriend(_memberProfileUserId);
                IsMemberProfileLoading = false;
                RefreshMemberProfileState();
            });
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
        }
        catch
        {
            // Any other failure keeps the fallback data from the slot and only ends loading with
            // an unavailable status text.
            await RunOnUiThreadAsync(() =>
            {
                IsMemberProfileLoading = false;
                _memberProfileStatusText = "资料暂时不可用";
                RefreshMemberProfileState();
            });
        }
    }

    /// <summary>
    /// The drawer can only open for a chat of type 2 when adding members is allowed; the
    /// conversation is captured so later steps can tell whether the selection changed.
    /// </summary>
    private async void OpenAddGroupMembersDrawer()
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != 2 || !CanAddGroupMember)
        {
            return;
        }

        _isAddGroupMembersDrawerHostVisible = true;
        _isAddGroupMembersDrawerOpen = true;
        OnPropertyChanged(nameof(IsAddGroupMembersDrawerVisible));
        // Places the drawer at its off-screen offset before the short delay below; the offset is
        // set to 0 only after the delay.
        AddGroupMembersDrawerOffset = PeerDetailDrawerWidth;
        var opening = BeginFriendPicker(FriendPickerKind.Invite);
        // The opening scope stays current only while the same conversation object is still
        // selected.
        opening.IsContextCurrent = () => ReferenceEquals(SelectedConversation, conversation);
        await Task.Delay(16).ConfigureAwait(true);
        // Stops if another picker replaced this one or the drawer was closed during the delay.
        if (!IsCurrentFriendPicker(opening) || !_isAddGroupMembersDrawerOpen)
        {
            return;
        }

        AddGroupMembersDrawerOffset = 0;
        // Started without awaiting; LoadAddGroupMembersAsync handles its own errors and
        // cancellation.
        _ = LoadAddGroupMembersAsync(conversation);
    }

    private async void CloseAddGroupMembersDrawer()
    {
        if (!_isAddGroupMembersDrawerHostVisible)
        {
            return;
        }

        // Clearing the open flag first makes pending loads fail their context check, and ending
        // the picker stops in-flight work bound to it.
        _isAddGroupMembersDrawerOpen = false;
        EndFriendPicker(FriendPickerKind.Invite);
        IsAddGroupMembersLoading = false;
        AddGroupMembersDrawerOffset = PeerDetailDrawerWidth;

        // Waits out the slide-out animation; if the drawer was reopened meanwhile, the reset is
        // skipped so the new session's state survives.
        await Task.Delay(PeerDetailDrawerAnimationDuration).ConfigureAwait(true);
        if (_isAddGroupMembersDrawerOpen)
        {
            return;
        }

        ResetAddGroupMembersDrawerState();
    }

    private async Task LoadAddGroupMembersAsync(ConversationItemViewModel conversation)
    {
        // The reset ends the invite scope begun when the drawer opened, so this load runs under a
        // fresh scope whose context also requires the drawer to stay open.
        ResetAddGroupMembersCandidateState();
        var scope = BeginFriendPicker(FriendPickerKind.Invite);
        scope.IsContextCurrent = () => ReferenceEquals(SelectedConversation, conversation) && _isAddGroupMembersDrawerOpen;
        IsAddGroupMembersLoading = true;
        try
        {
            // Existing ids are read first so they can be stored in _addGroupMemberExistingIds on
            // the UI thread before the friend list is bound.
            var existing = await LoadExistingGroupMemberIdsAsync(conversation, scope.Token).ConfigureAwait(true);
            await EnsurePickerFriendsAsync(scope).ConfigureAwait(true);
            await OnFriendPickerUiAsync(scope, () => _addGroupMemberExistingIds = existing).ConfigureAwait(true);
            // Binds picker friends into AddGroupMembers keyed by FriendId, wrapping each new one
            // in a candidate view model and reading and writing selection through the given
            // delegates, then reapplies the filter.
            await this.BindFriendPickerAsync(scope, AddGroupMembers, static item => item.FriendId,
                item => new CreateGroupMemberItemViewModel(new ContactFriendItemViewModel(
                    item, _session.ApiBaseUrl, false)),
                static item => item.IsSelected, static (item, value) => item.IsSelected = value,
                ApplyAddGroupMemberFilter).ConfigureAwait(true);
            await OnFriendPickerUiAsync(scope, () =>
            {
                AddGroupMembersLoadProgress = 1;
                AddGroupMembersLoadProgressText = "100%";
                ApplyAddGroupMemberFilter();
            }).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            await OnFriendPickerUiAsync(scope, () => ReportFriendPickerError(scope, ex));
        }
        finally
        {
            // Clears the loading flag through the scope, so a replaced scope does not clear the
            // flag of a newer load.
            await OnFriendPickerUiAsync(scope, () => IsAddGroupMembersLoading = false);
        }
    }

    /// <summary>
    /// Non-managers get only the ids already known locally; managers also page through the full
    /// member list from the server, 50 per request.
    /// </summary>
    private async Task<HashSet<string>> LoadExistingGroupMemberIdsAsync(
        ConversationItemViewModel conversation,
        CancellationToken cancellationToken)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);
        AddKnownGroupMemberIds(result);
        if (!IsCurrentGroupManager)
        {
            return result;
        }

        var pageNumber = 1;
        var hasMore = true;
        var loaded = 0;
        var total = 0;
        while (hasMore)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Throws cancellation when the list can no longer be applied, the conversation changed
            // or the user lost manager rights mid-paging, so callers treat it like a cancelled
            // token.
            if (!CanApplyList || !ReferenceEquals(SelectedConversation, conversation) || !IsCurrentGroupManager)
            {
                throw new OperationCanceledException(cancellationToken);
            }

            var page = await _groupService.GetMembersPageAsync(
                    _session,
                    conversation.TargetId,
                    pageNumber,
                    50,
                    cancellationToken);
            foreach (var member in page.Members)
            {
                if (!string.IsNullOrWhiteSpace(member.UserId))
                {
                    result.Add(member.UserId.Trim());
                }
            }

            loaded += page.Members.Count;
            // Keeps the largest total reported so far, so a page reporting a smaller total cannot
            // push progress past the real count.
            total = Math.Max(total, page.PageInfo.Total);
            hasMore = page.HasMore;
            pageNumber++;

            // With a total, progress is loaded/total, for example 50 of 120 gives about 0.42;
            // without one it grows by pageNumber × 0.08, already incremented, so after page 1 it
            // is 0.16 and it caps at 0.95.
            var progress = total > 0
                ? Math.Clamp(loaded / (double)total, 0, 1)
                : hasMore ? Math.Min(0.95, pageNumber * 0.08) : 1;
            var scope = CurrentFriendPicker(FriendPickerKind.Invite);
            if (scope != null)
            {
                await OnFriendPickerUiAsync(scope, () =>
                {
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        // Member reading fills only the first 35% of the bar, so 0.42 shows as
                        // 15%.
                        UpdateAddGroupMembersProgress(T("正在读取群成员"), progress * 0.35);
                    }
                });
            }
        }

        return result;
    }

    public Task LoadMoreAddGroupMembersAsync()
    {
        return Task.CompletedTask;
    }

    private void ToggleAddGroupMember(object? parameter)
    {
        // Selection changes are ignored while loading or submitting, so the candidate set cannot
        // change under a running operation.
        if (parameter is not CreateGroupMemberItemViewModel item || IsAddGroupMembersLoading || IsAddGroupMembersSubmitting)
        {
            return;
        }

        item.IsSelected = !item.IsSelected;
        RefreshAddGroupMembersState();
    }

    private void SetAddGroupMembersSelection(bool selected)
    {
        if (IsAddGroupMembersLoading || IsAddGroupMembersSubmitting)
        {
            return;
        }

        // Only candidates matching the current search are selected or cleared; hidden ones keep
        // their state.
        foreach (var item in FilteredAddGroupMembers)
        {
            item.IsSelected = selected;
        }

        RefreshAddGroupMembersState();
    }

    private void InvertAddGroupMembersSelection()
    {
        if (IsAddGroupMembersLoading || IsAddGroupMembersSubmitting)
        {
            return;
        }

        // Inverts only the visible candidates; hidden selections stay as they were.
        foreach (var item in FilteredAddGroupMembers)
        {
            item.IsSelected = !item.IsSelected;
        }

        RefreshAddGroupMembersState();
    }

    /// <summary>
    /// The scope is read without starting a new one, so submitting requires the invite picker
    /// opened by the drawer to still be current.
    /// </summary>
    private async void SubmitAddGroupMembers()
    {
        var conversation = SelectedConversation;
        var scope = CurrentFriendPicker(FriendPickerKind.Invite);
        if (conversation?.ChatType != 2
            || !CanAddGroupMember
            || !CanSubmitAddGroupMembers
            || scope == null)
        {
            return;
        }

        IsAddGroupMembersSubmitting = true;
        // Selected ids are captured before any await, and Distinct keeps a friend bound twice from
        // being sent twice.
        var selectedIds = AddGroupMembers
            .Where(static item => item.IsSelected)
            .Select(static item => item.FriendId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        try
        {
            // Reloads the member ids right before adding, so people who joined since the drawer
            // opened can be caught by the availability check below.
            var existing = await LoadExistingGroupMemberIdsAsync(conversation, scope.Token).ConfigureAwait(true);
            if (!await RevalidateFriendPickerAsync(scope).ConfigureAwait(true))
            {
                return;
            }

            await OnFriendPickerUiAsync(scope, () =>
            {
                _addGroupMemberExistingIds = existing;
                // Passes the fresh member ids to the scope's Update callback, if one is set, on
                // the UI thread.
                scope.Update?.Invoke(existing.ToArray());
            }).ConfigureAwait(true);
            if (!IsCurrentFriendPicker(scope) || !CanAddGroupMember)
            {
                return;
            }

            // If any selected friend is no longer available to the invite picker the whole submit
            // stops; the generic catch below shows this message as a toast.
            if (selectedIds.Any(id => !IsPickerFriendAvailable(FriendPickerKind.Invite, id)))
            {
                throw new InvalidOperationException(T("所选好友或群成员已变化，请重新确认选择"));
            }

            if (selectedIds.Length == 0)
            {
                _showToast(T("请选择至少一位好友"));
                return;
            }

            await _groupService.AddMembersAsync(
                    _session,
                    conversation.TargetId,
                    selectedIds,
                    scope.Token);
            if (IsCurrentFriendPicker(scope))
            {
                // After a successful add the group detail is reloaded and the drawer closed, but
                // only if this picker is still current.
                await LoadChatGroupDetailOnceAsync(conversation, scope.Token, true);
                await OnFriendPickerUiAsync(scope, CloseAddGroupMembersDrawer);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors, including the availability check above, are shown as a toast on the UI
            // thread through the scope.
            await OnFriendPickerUiAsync(scope, () => _showToast(FormatExceptionMessage(ex)));
        }
        finally
        {
            // Runs on every path, including the early returns above, so the submitting flag is
            // always cleared through the scope.
            await OnFriendPickerUiAsync(scope, () => IsAddGroupMembersSubmitting = false);
        }
    }

    private void ApplyAddGroupMemberFilter()
    {
        // Rebuilds the visible list from all candidates with the current search text; an empty
        // search is passed through to MatchesPickerFriend unchanged.
        ReplacePickerItems(FilteredAddGroupMembers, AddGroupMembers.Where(x => MatchesPickerFriend(x.FriendId, AddGroupMemberSearchText)));
        // A picker error takes precedence; otherwise an empty result gets one message when there
        // is no search and another when the search matched nothing.
        AddGroupMembersStatusText = FriendPickerError(FriendPickerKind.Invite)
            ?? (FilteredAddGroupMembers.Count == 0
                ? (string.IsNullOrWhiteSpace(AddGroupMemberSearchText) ? T("暂无可邀请的好友") : T("没有匹配的好友"))
                : T("选择好友加入群聊"));
        RefreshAddGroupMembersState();
    }

    /// <summary>
    /// Gathers ids from the loaded member list, member preview slots and the session user, trimmed,
    /// with blanks skipped; the set deduplicates overlaps.
    /// </summary>
    private void AddKnownGroupMemberIds(HashSet<string> target)
    {
        foreach (var member in ChatGroupMembers)
        {
            if (!string.IsNullOrWhiteSpace(member.UserId))
            {
                target.Add(member.UserId.Trim());
            }
        }

        foreach (var slot in ChatGroupPreviewSlots.Where(static slot => slot.IsMember))
        {
            if (!string.IsNullOrWhiteSpace(slot.UserId))
            {
                target.Add(slot.UserId.Trim());
            }
        }

        if (!string.IsNullOrWhiteSpace(_session.UserId))
        {
            target.Add(_session.UserId.Trim());
        }
    }

    private void UpdateAddGroupMembersProgress(string prefix, double progress)
    {
        AddGroupMembersLoadProgress = progress;
        // Rounds to a whole percent and clamps to 0–100, so 0.1458 shows as "15%".
        AddGroupMembersLoadProgressText = $"{Math.Clamp((int)Math.Round(progress * 100), 0, 100)}%";
        AddGroupMembersStatusText = prefix + " " + AddGroupMembersLoadProgressText;
    }

    private void ResetAddGroupMembersCandidateState()
    {
        EndFriendPicker(FriendPickerKind.Invite);
        // Sets the backing field through SetProperty so the view is notified but the property
        // setter's filter is not triggered on a list being cleared.
        SetProperty(ref _addGroupMemberSearchText, string.Empty, nameof(AddGroupMemberSearchText));
        _addGroupMemberExistingIds.Clear();
        AddGroupMembers.Clear();
        FilteredAddGroupMembers.Clear();
        AddGroupMembersLoadProgress = 0;
        AddGroupMembersLoadProgressText = "0%";
        AddGroupMembersStatusText = T("正在加载好友");
        RefreshAddGroupMembersState();
    }

    /// <summary>
    /// Returns the drawer to its closed, hidden state and then clears all candidate data, raising
    /// the visibility change last.
    /// </summary>
    private void ResetAddGroupMembersDrawerState()
    {
        _isAddGroupMembersDrawerOpen = false;
        _isAddGroupMembersDrawerHostVisible = false;
        IsAddGroupMembersLoading = false;
        IsAddGroupMembersSubmitting = false;
        AddGroupMembersDrawerOffset = PeerDetailDrawerWidth;
        ResetAddGroupMembersCandidateState();
        OnPropertyChanged(nameof(IsAddGroupMembersDrawerVisible));
    }

    /// <summary>
    /// Raises change notifications for every derived property of the picker and re-queries the
    /// submit command, because their values come from the lists and are not stored.
    /// </summary>
    private void RefreshAddGroupMembersState()
    {
        OnPropertyChanged(nameof(HasAddGroupMembers));
        OnPropertyChanged(nameof(IsAddGroupMembersEmptyVisible));
        OnPropertyChanged(nameof(SelectedAddGroupMemberCount));
        OnPropertyChanged(nameof(SelectedAddGroupMemberCountText));
        OnPropertyChanged(nameof(CanSubmitAddGroupMembers));
        SubmitAddGroupMembersCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Runs when a conversation is entered; silently does nothing unless the chat has type 2, a
    /// target id and the current user is still a member.
    /// </summary>
    public async Task RefreshCurrentGroupMemberStatusOnEnterAsync(
        ConversationItemViewModel conversation,
        CancellationToken cancellationToken)
    {
        if (conversation.ChatType != 2 || string.IsNullOrWhiteSpace(conversation.TargetId))
        {
            return;
        }

        try
        {
            var status = await _groupService.GetMemberStatusAsync(
                    _session,
                    conversation.TargetId,
                    _session.UserId,
                    cancellationToken);
            // The reply is dropped if cancelled, if the user switched conversations, if the status
            // does not match the session user after normalizing, or if the user is no longer a
            // member.
            if (cancellationToken.IsCancellationRequested
                || !ReferenceEquals(SelectedConversation, conversation)
                || !NormalizeGroupMemberStatusUser(status, _session.UserId)
                || !status.IsMember)
            {
                return;
            }

            // Group detail is loaded only when the status carries no explicit role and no role is
            // known yet.
            if (!HasExplicitStatusRole(status) && _chatGroupRole <= 0)
            {
                await LoadChatGroupDetailOnceAsync(conversation, cancellationToken, false);
            }

            await RunOnUiThreadAsync(() =>
            {
                // Checked again on the UI thread because the conversation may have changed while
                // group detail was loading.
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                ApplyCurrentGroupMemberStatus(status, conversation);
            });
        }
        catch (Exception ex) when (ex is TaskCanceledException or OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    public bool ShouldQueryGroupMemberStatusForMenu(GroupMemberItemViewModel member)
    {
        return SelectedConversation?.ChatType == 2
               && IsCurrentGroupManager
               && !string.IsNullOrWhiteSpace(member.UserId)
               && !string.Equals(member.UserId, _session.UserId, StringComparison.Ordinal);
    }

    public bool CanShowGroupMemberManagementMenu(GroupMemberItemViewModel member)
    {
        return SelectedConversation?.ChatType == 2
               && IsCurrentGroupManager
               && !string.IsNullOrWhiteSpace(member.UserId)
               && !string.Equals(member.UserId, _session.UserId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when no group chat is selected or the member has no id, the member unchanged
    /// when the menu is not allowed for them, and a refreshed, cached copy when the server confirms
    /// they are still a member.
    /// </summary>
    public async Task<GroupMemberItemViewModel?> RefreshGroupMemberStatusForMenuAsync(
        GroupMemberItemViewModel member,
        bool showFailureToast)
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != 2 || string.IsNullOrWhiteSpace(member.UserId))
        {
            return null;
        }

        if (!CanShowGroupMemberManagementMenu(member))
        {
            return member;
        }

        try
        {
            var status = await _groupService.GetMemberStatusAsync(
                    _session,
                    conversation.TargetId,
                    member.UserId,
                    CancellationToken.None);
            // A status for a different user, or one that cannot be normalized, is treated as a
            // failure and only shows a toast when asked.
            if (!NormalizeGroupMemberStatusUser(status, member.UserId))
            {
                if (showFailureToast)
                {
                    _showToast(T("成员状态返回异常，请稍后重试"));
                }
                return null;
            }

            if (!status.IsMember)
            {
                return null;
            }

            var refreshed = member.WithStatus(status);
            CacheGroupMemberStatus(conversation.TargetId, refreshed);
            return refreshed;
        }
        catch (Exception ex)
        {
            if (showFailureToast)
            {
                _showToast(FormatExceptionMessage(ex));
            }
            return null;
        }
    }

    /// <summary>
    /// Looks up the sender in order: status cache, loaded member list (cached on a hit), then a
    /// member built from the message itself; returns null for own messages and messages outside a
    /// chat of type 2.
    /// </summary>
    public GroupMemberItemViewModel? ResolveMessageSenderGroupMember(ChatMessageItemViewModel message)
    {
        var conversation = SelectedConversation;
        if (conversation?.ChatType != 2
            || message.IsMine
            || string.IsNullOrWhiteSpace(message.SenderUserId)
            || string.Equals(message.SenderUserId, _session.UserId, StringComparison.Ordinal))
        {
            return null;
        }

        if (TryGetCachedGroupMemberStatus(conversation.TargetId, message.SenderUserId, out var cached))
        {
            return cached;
        }

        var loaded = ChatGroupMembers.FirstOrDefault(member => string.Equals(member.UserId, message.SenderUserId, StringComparison.Ordinal));
        if (loaded != null)
        {
            CacheGroupMemberStatus(conversation.TargetId, loaded);
            return loaded;
        }

        // A missing or zero sender role falls back to 1, the same default
        // ApplyGroupMemberRoleUpdate uses.
        var role = message.SenderRole > 0 ? message.SenderRole : 1;
        return new GroupMemberItemViewModel(new GroupMemberItem
        {
            GroupId = conversation.TargetId,
            UserId = message.SenderUserId,
            Nickname = FirstNonEmpty(message.SenderName, message.SenderUserId),
            Avatar = message.AvatarUrl,
            Role = role,
            RoleLabel = message.SenderRoleLabel
        }, _session.ApiBaseUrl);
    }

    public void MentionGroupMember(GroupMemberItemViewModel member)
    {
        if (!CanMentionGroupMember(member))
        {
            return;
        }

        // Uses the display name, falling back to the user id, trimmed; a name that is blank after
        // trimming inserts nothing.
        var mentionName = FirstNonEmpty(member.DisplayName, member.UserId).Trim();
        if (string.IsNullOrWhiteSpace(mentionName))
        {
            return;
        }

        AppendMentionText(mentionName);
        // Records the id against the inserted name in addition to the visible text.
        TrackComposerMention(member.UserId, mentionName);
    }

    public bool CanMentionGroupMember(GroupMemberItemViewModel member)
    {
        return SelectedConversation?.ChatType == 2
               && IsComposerInputEnabled
               && !string.IsNullOrWhiteSpace(member.UserId)
               && !string.Equals(member.UserId, _session.UserId, StringComparison.Ordinal);
    }

    public bool CanMentionAllFromComposer =>
        SelectedConversation?.ChatType == 2
        && IsCurrentGroupManager
        && IsComposerInputEnabled;

    public void InsertMentionAllFromComposer()
    {
        if (!CanMentionAllFromComposer)
        {
            return;
        }

        AppendMentionText("所有人");
    }

    private void AppendMentionText(string mentionName)
    {
        // Adds a space only when the composer has text not ending in whitespace: "hi" becomes "hi
        // @Ann ", "hi " becomes "hi @Ann ", and empty becomes "@Ann ".
        var spacer = string.IsNullOrWhiteSpace(ComposerText)
                     || char.IsWhiteSpace(ComposerText[^1])
            ? string.Empty
            : " ";
        ComposerText = ComposerText + spacer + "@" + mentionName + " ";
        IsExpressionPanelOpen = false;
    }

    /// <summary>
    /// Entries without a group or user id are not cached; otherwise the cache entry is overwritten
    /// and the member is replaced in both the full and filtered lists so open views show the new
    /// state.
    /// </summary>
    public void CacheGroupMemberStatus(string groupId, GroupMemberItemViewModel refreshed)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(refreshed.UserId))
        {
            return;
        }

        _groupMemberStatusCache[BuildGroupMemberStatusCacheKey(groupId, refreshed.UserId)] = refreshed;
        ReplaceGroupMember(ChatGroupMembers, refreshed);
        ReplaceGroupMember(FilteredChatGroupMembers, refreshed);
    }

    public GroupMemberItemViewModel CacheGroupMemberSendMuteState(
        string groupId,
        GroupMemberItemViewModel member,
        DateTimeOffset? mutedUntil,
        string reason)
    {
        var refreshed = member.WithSendMute(mutedUntil, reason);
        CacheGroupMemberStatus(groupId, refreshed);
        return refreshed;
    }

    /// <summary>
    /// Mute events only update members already cached or loaded for the selected group; other
    /// members are ignored until their status is fetched.
    /// </summary>
    public void CacheGroupMemberSendMuteFromEvent(string groupId, string userId, DateTimeOffset? mutedUntil, string reason)
    {
        if (string.IsNullOrWhiteSpace(groupId) || string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        if (TryGetCachedGroupMemberStatus(groupId, userId, out var cached))
        {
            CacheGroupMemberSendMuteState(groupId, cached, mutedUntil, reason);
            return;
        }

        var loaded = SelectedConversation?.ChatType == 2
                     && string.Equals(SelectedConversation.TargetId, groupId, StringComparison.Ordinal)
            ? ChatGroupMembers.FirstOrDefault(item => string.Equals(item.UserId, userId, StringComparison.Ordinal))
            : null;
        if (loaded != null)
        {
            CacheGroupMemberSendMuteState(groupId, loaded, mutedUntil, reason);
        }
    }

    /// <summary>
    /// Builds a status locally without a server call: role 2 with the admin label when enabled,
    /// role 1 otherwise, keeping the owner flag and mute details.
    /// </summary>
    public GroupMemberItemViewModel CacheGroupMemberAdminState(string groupId, GroupMemberItemViewModel member, bool enabled)
    {
        var refreshed = member.WithStatus(new GroupMemberStatus
        {
            UserId = member.UserId,
            IsMember = true,
            IsAdmin = enabled,
            IsOwner = member.IsOwner,
            Role = enabled ? 2 : 1,
            RoleLabel = enabled ? "管理员" : "群成员",
            IsSendMuted = member.IsMuted,
            SendMutedUntil = member.SendMutedUntil,
            SendMuteReason = member.SendMuteReason
        });
        CacheGroupMemberStatus(groupId, refreshed);
        return refreshed;
    }

    /// <summary>
    /// Confirms a change with the server afterwards; mismatched users, non-members and failures
    /// leave the cache as it is, and the update itself runs on the UI thread.
    /// </summary>
    public async Task RefreshGroupMemberStatusAfterMutationAsync(
        ConversationItemViewModel conversation,
        GroupMemberItemViewModel member)
    {
        if (conversation.ChatType != 2
            || string.IsNullOrWhiteSpace(conversation.TargetId)
            || string.IsNullOrWhiteSpace(member.UserId))
        {
            return;
        }

        try
        {
            var status = await _groupService.GetMemberStatusAsync(
                    _session,
                    conversation.TargetId,
                    member.UserId,
                    CancellationToken.None);
            if (!NormalizeGroupMemberStatusUser(status, member.UserId))
            {
                return;
            }

            if (!status.IsMember)
            {
                return;
            }

            var refreshed = member.WithStatus(status);
            await RunOnUiThreadAsync(() => CacheGroupMemberStatus(conversation.TargetId, refreshed));
        }
        catch
        {
        }
    }

    public void ApplyGroupMemberRoleUpdate(GroupMemberRoleUpdatedNotification notification)
    {
        // A non-positive role is taken as 1, and the label falls back to the text derived from the
        // role.
        var role = notification.Role > 0 ? notification.Role : 1;
        var roleText = NormalizeGroupRoleText(FirstNonEmpty(notification.RoleLabel, ResolveGroupRoleText(role)));
        // When the update is about the current user, their own role changes first, and the
        // management and members drawers close if they are no longer a manager.
        if (string.Equals(notification.UserId, _session.UserId, StringComparison.Ordinal))
        {
            _chatGroupRole = role;
            _chatGroupRoleText = roleText;
            if (!IsCurrentGroupManager)
            {
                CloseGroupManagementDrawer();
                CloseGroupMembersDrawer();
            }
        }

        // Only members already known are refreshed; for others only the current user's own role is
        // updated above.
        var known = ResolveKnownGroupMember(notification.GroupId, notification.UserId);
        if (known == null)
        {
            return;
        }

        // Role 2 sets the admin flag and role 3 the owner flag, while mute details are carried
        // over from the known member.
        var refreshed = known.WithStatus(new GroupMemberStatus
        {
            UserId = known.UserId,
            IsMember = true,
            IsAdmin = role == 2,
            IsOwner = role == 3,
            Role = role,
            RoleLabel = roleText,
            IsSendMuted = known.IsMuted,
            SendMutedUntil = known.SendMutedUntil,
            SendMuteReason = known.SendMuteReason
        });
        CacheGroupMemberStatus(notification.GroupId, refreshed);
    }
}
