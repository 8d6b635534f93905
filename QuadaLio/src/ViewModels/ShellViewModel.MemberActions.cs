/*
 * Decides which member actions the signed-in user may take in the open group, and carries them out
 * through the group service. The Can… checks gate every action, and each action checks them again
 * before calling the server. After a role change or a removal, the group detail is reloaded. A
 * mute change instead swaps the member's row in both member lists. A timer re-checks the composer
 * when the user's own mute ends, and reaction toggling hands off to the shared reaction setter.
 */
using QuadaLio.Infrastructure.Realtime;

namespace QuadaLio.ViewModels;

/// <summary>
/// Actions on a group member from the member menus: admin role, send mute, removal; the user's
/// own mute running out; and quick reactions on a message.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// An admin may act only on ordinary members, while the owner may also act on admins. Nobody
    /// may act on the owner, on themselves, or on a member with a blank id, and only while a group
    /// is open and the user manages it.
    /// </summary>
    private bool IsManageableGroupMember(GroupMemberItemViewModel member)
    {
        return SelectedConversation?.ChatType == ConversationChatType.Group
            && IsCurrentGroupManager
            && !member.IsOwner
            && !string.IsNullOrWhiteSpace(member.UserId)
            && !string.Equals(member.UserId, _session.UserId, StringComparison.Ordinal)
            && (_chatGroupRole == (int)GroupRole.Owner || !member.IsAdmin);
    }

    /// <summary>
    /// Only the owner makes or unmakes admins.
    /// </summary>
    public bool CanSetGroupMemberAdmin(GroupMemberItemViewModel member)
    {
        return _chatGroupRole == (int)GroupRole.Owner && IsManageableGroupMember(member);
    }

    public bool CanMuteGroupMember(GroupMemberItemViewModel member) => IsManageableGroupMember(member);

    /// <summary>
    /// Removal also needs the CanRemoveGroupMember flag, so a user who may mute a member may still
    /// be unable to remove them.
    /// </summary>
    public bool CanRemoveGroupMemberAction(GroupMemberItemViewModel member) => CanRemoveGroupMember && IsManageableGroupMember(member);

    public async void SetGroupMemberAdmin(GroupMemberItemViewModel member, bool admin)
    {
        var conversation = SelectedConversation;
        if (conversation is null || !CanSetGroupMemberAdmin(member))
        {
            return;
        }

        try
        {
            // The new role is sent as the numeric Admin or Member value, so unmaking an admin sets
            // the member back to Member.
            await _groupService.SetMemberRoleAsync(_session, conversation.TargetId, member.UserId, admin ? (int)GroupRole.Admin : (int)GroupRole.Member, ShellLifetimeToken);
            _showToast(admin ? T("已设置为管理员") : T("已取消管理员"));
            // The member list is rebuilt from the server instead of being patched here, so the row
            // shows the role the server stored.
            await ReloadGroupMembersAfterChangeAsync(conversation);
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    /// <summary>
    /// Mutes the member for the duration, or until lifted without one.
    /// </summary>
    public async void SetMemberMute(GroupMemberItemViewModel member, TimeSpan? duration)
    {
        var conversation = SelectedConversation;
        if (conversation is null || !CanMuteGroupMember(member))
        {
            return;
        }

        try
        {
            // Partial seconds are rounded up, so 1.5 s is sent as 2. With no duration, 0 is sent.
            var seconds = duration is { } value ? (long)Math.Ceiling(value.TotalSeconds) : 0L;
            await _groupService.MuteMemberAsync(_session, conversation.TargetId, member.UserId, seconds, string.Empty, ShellLifetimeToken);
            // With no duration, the local row shows a mute 100 years ahead, which keeps the member
            // shown as muted until the mute is lifted.
            var until = duration is { } length ? DateTimeOffset.Now + length : DateTimeOffset.Now.AddYears(100);
            // Only the row is replaced, with no reload. The swap runs on the UI thread because it
            // changes the lists the view shows.
            await RunOnUiThreadAsync(() => ReplaceRenderedGroupMember(member.UserId, member.WithSendMute(until, string.Empty)));
            _showToast(T("已禁言"));
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    public async void ClearGroupMemberSendMute(GroupMemberItemViewModel member)
    {
        var conversation = SelectedConversation;
        if (conversation is null || !CanMuteGroupMember(member))
        {
            return;
        }

        try
        {
            await _groupService.UnmuteMemberAsync(_session, conversation.TargetId, member.UserId, ShellLifetimeToken);
            // A null end time clears the mute shown on the row.
            await RunOnUiThreadAsync(() => ReplaceRenderedGroupMember(member.UserId, member.WithSendMute(null, string.Empty)));
            _showToast(T("已解除禁言"));
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    public void RequestRemoveGroupMember(GroupMemberItemViewModel member)
    {
        var conversation = SelectedConversation;
        if (conversation is null || !CanRemoveGroupMemberAction(member))
        {
            return;
        }

        // Nothing is sent until the user confirms, and the member list is reloaded only after the
        // server has accepted the removal.
        ShowConfirmDialog(
            T("移除群成员"),
            string.Format(T("确定将“{0}”移出群聊吗？"), member.DisplayName),
            T("移除"),
            async () =>
            {
                await _groupService.RemoveMembersAsync(_session, conversation.TargetId, [member.UserId], ShellLifetimeToken);
                await ReloadGroupMembersAfterChangeAsync(conversation);
            });
    }

    private async Task ReloadGroupMembersAfterChangeAsync(ConversationItemViewModel conversation)
    {
        await LoadChatGroupDetailOnceAsync(conversation, ShellLifetimeToken, true);
        // The member list is fetched again only while its drawer is open. Otherwise only the group
        // detail is refreshed.
        if (IsGroupMembersDrawerVisible)
        {
            await LoadGroupMembersAsync(conversation);
        }
    }

    /// <summary>
    /// A pushed mute change shows on the member's row in the open group.
    /// </summary>
    private void UpdateRenderedGroupMemberSendMute(GroupMemberSendMuteUpdatedNotification notification)
    {
        // A member with no loaded row is ignored, so a pushed change for an unseen member has no
        // effect.
        var current = ChatGroupMembers.FirstOrDefault(member => string.Equals(member.UserId, notification.UserId, StringComparison.Ordinal));
        if (current is not null)
        {
            ReplaceRenderedGroupMember(current.UserId, current.WithSendMute(notification.SendMutedUntil, notification.SendMuteReason));
        }
    }

    private void ReplaceRenderedGroupMember(string userId, GroupMemberItemViewModel replacement)
    {
        // Every row with the id is replaced, in both the full list and the filtered list, so the
        // two lists stay in step.
        for (var index = 0; index < ChatGroupMembers.Count; index++)
        {
            if (string.Equals(ChatGroupMembers[index].UserId, userId, StringComparison.Ordinal))
            {
                ChatGroupMembers[index] = replacement;
            }
        }

        for (var index = 0; index < FilteredChatGroupMembers.Count; index++)
        {
            if (string.Equals(FilteredChatGroupMembers[index].UserId, userId, StringComparison.Ordinal))
            {
                FilteredChatGroupMembers[index] = replacement;
            }
        }
    }

    /// <summary>
    /// When the user's own mute in the group runs out, the composer opens again.
    /// </summary>
    private void ScheduleSendMuteExpiryRefresh(DateTimeOffset? mutedUntil, string groupId)
    {
        // Any earlier timer is cancelled first, so at most one is pending. A null end time only
        // cancels it.
        CancelAndDispose(ref _sendMuteExpiryCts);
        if (mutedUntil is not { } until)
        {
            return;
        }

        var delay = until - DateTimeOffset.Now;
        // An end time already passed needs no timer. Delays over 24 days are skipped because
        // Task.Delay rejects anything beyond about 24.8 days.
        if (delay <= TimeSpan.Zero || delay > TimeSpan.FromDays(24))
        {
            return;
        }

        // The timer is linked to the shell lifetime, so it stops when the shell closes.
        _sendMuteExpiryCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        var token = _sendMuteExpiryCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                // The extra 200 ms makes the refresh run just after the end time, not on it.
                await Task.Delay(delay + TimeSpan.FromMilliseconds(200), token);
                await RunOnUiThreadAsync(() =>
                {
                    // The composer is refreshed only if the same group is still the open
                    // conversation.
                    if (SelectedConversation is { ChatType: 2 } conversation
                        && string.Equals(conversation.TargetId, groupId, StringComparison.Ordinal))
                    {
                        RefreshComposerPermissionState();
                    }
                });
            }
            catch (OperationCanceledException)
            {
            }
        }, token);
    }

    /// <summary>
    /// A quick reaction: choosing the one already given takes it back.
    /// </summary>
    public Task ToggleMessageReactionAsync(ChatMessageItemViewModel message, string reaction)
    {
        // toggleIfSame set to true is what makes choosing the same reaction again take it back.
        return SetMessageReactionInternalAsync(message, reaction, toggleIfSame: true);
    }
}
