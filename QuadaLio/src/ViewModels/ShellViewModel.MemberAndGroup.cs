/*
 * Loads friend or group details for the selected conversation and turns them into chat header and
 * detail-panel state. A load fetches the detail, drops the result if the conversation is no longer
 * selected, and then, inside a RunOnUiThreadAsync callback, writes the private _chat* fields. It
 * then pushes profile and mute/pin state back into the conversation item, repositions it, and
 * raises change notifications through RefreshChatHeaderState. Group details also rebuild the
 * preview member slots, which hold at most eight members followed by add/remove action slots. The
 * rest are static helpers that format tags, titles, counts, times and QR bitmaps, and that pull
 * login IP and region text out of plain, pipe-separated or JSON strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;
using QRCoder;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// Fetches a friend's detail once and applies it to the chat header. Cancellation and every
    /// other failure are swallowed, so the header keeps whatever it showed before the call.
    /// </summary>
    private async Task LoadChatPeerDetailOnceAsync(ConversationItemViewModel conversation, CancellationToken cancellationToken)
    {
        try
        {
            var detail = await _friendService.GetDetailAsync(_session, conversation.TargetId, cancellationToken);
            // The response is dropped if the token was cancelled or the user switched to another
            // conversation during the await, so a slow reply cannot overwrite a newer selection.
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(SelectedConversation, conversation))
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                // Display name falls back to the conversation name when the detail has none; the
                // copy text prefers remark, then nickname, then the conversation name.
                _chatPeerDisplayName = FirstNonEmpty(detail.DisplayName, conversation.Name);
                _chatCopyText = FirstNonEmpty(detail.Remark, detail.Nickname, conversation.Name);
                _chatPeerAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl);
                // An unresolvable avatar keeps the conversation's existing avatar URL instead of
                // blanking it.
                if (string.IsNullOrWhiteSpace(_chatPeerAvatarUrl))
                {
                    _chatPeerAvatarUrl = conversation.AvatarUrl;
                }

                _chatPeerAvatarText = BuildAvatarText(_chatPeerDisplayName);
                _chatPeerUsername = detail.Username;
                _chatPeerNickname = detail.Nickname;
                _chatPeerRemark = detail.Remark;
                _chatPeerMobile = detail.Mobile;
                _chatPeerBio = detail.Bio;
                _chatPeerGender = GenderPresentation.Normalize(detail.Gender);
                _chatPeerTagsText = BuildFriendTagsText(detail.Tags);
                var mute = conversation.IsMuted;
                var pin = conversation.IsPinned;
                // Locally cached mute/pin overrides, looked up by the conversation's cache key,
                // can replace the server-side flags before they are stored and pushed back to the
                // conversation item.
                ApplyConversationStateOverride(GetConversationCacheKey(conversation), ref mute, ref pin);
                _chatPeerIsPinned = pin;
                _chatPeerIsMuted = mute;
                _chatPeerIsBlack = detail.IsBlack;
                conversation.ApplyProfileSnapshot(_chatPeerDisplayName, _chatPeerAvatarText, _chatPeerAvatarUrl);
                conversation.ApplySessionState(_chatPeerIsMuted, _chatPeerIsPinned);
                // Repositioning follows ApplySessionState because a changed pin flag can move the
                // conversation in the list.
                RepositionConversation(conversation);
                _chatPeerMetaText = BuildFriendMetaText(detail);
                RefreshChatHeaderState();
            });
        }
        catch (Exception ex) when (ex is OperationCanceledException or TaskCanceledException)
        {
            // ignore canceled detail refresh
        }
        catch
        {
            // keep current chat UI state if detail load fails
        }
    }

    /// <summary>
    /// Group counterpart of the friend loader. includePreviewMembers forces a full rebuild of the
    /// preview slots instead of only refreshing the action buttons.
    /// </summary>
    private async Task LoadChatGroupDetailOnceAsync(
        ConversationItemViewModel conversation,
        CancellationToken cancellationToken,
        bool includePreviewMembers = false)
    {
        // Read before the request is sent, so the message-rate snapshot is applied against the
        // revision that was current when the fetch started.
        var messageRateRevision = _groupMessageRateRevision;
        try
        {
            var detail = await _groupService.GetDetailAsync(_session, conversation.TargetId, cancellationToken);
            if (cancellationToken.IsCancellationRequested || !ReferenceEquals(SelectedConversation, conversation))
            {
                return;
            }

            await RunOnUiThreadAsync(() =>
            {
                // The selection is checked again inside the callback because it can change between
                // the end of the await and the moment the callback runs.
                if (cancellationToken.IsCancellationRequested || !ReferenceEquals(SelectedConversation, conversation))
                {
                    return;
                }

                ApplyChatGroupDetail(detail, conversation, includePreviewMembers, messageRateRevision);
            });
        }
        catch (Exception ex) when (ex is OperationCanceledException or TaskCanceledException)
        {
            // ignore canceled detail refresh
        }
        catch
        {
            // keep current chat UI state if detail load fails
        }
    }

    /// <summary>
    /// Writes a group detail into the chat fields. It can also be called without a revision, in
    /// which case null is handed on to ApplyGroupMessageRateSnapshot.
    /// </summary>
    private void ApplyChatGroupDetail(
        GroupListItem detail,
        ConversationItemViewModel conversation,
        bool includePreviewMembers = false,
        long? messageRateRevision = null)
    {
        // A detail with a blank Id is still accepted. A non-blank Id must match the conversation's
        // TargetId exactly (ordinal), otherwise the detail belongs to another group and is
        // ignored.
        if (!ReferenceEquals(SelectedConversation, conversation)
            || (!string.IsNullOrWhiteSpace(detail.Id)
                && !string.Equals(detail.Id, conversation.TargetId, StringComparison.Ordinal)))
        {
            return;
        }

        var resolvedName = FirstNonEmpty(detail.Name, conversation.Name, conversation.TargetId);
        // Yields an empty string for a blank or "0" count, so the title shows no count; "12"
        // produces "Name（12）".
        var groupMemberCount = NormalizeGroupMemberCountNumber(detail.MemberCount);
        _chatPeerDisplayName = BuildGroupTitle(resolvedName, groupMemberCount);
        _chatCopyText = resolvedName;
        _chatPeerAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(detail.Avatar, _session.ApiBaseUrl);
        if (string.IsNullOrWhiteSpace(_chatPeerAvatarUrl))
        {
            _chatPeerAvatarUrl = conversation.AvatarUrl;
        }

        _chatPeerAvatarText = BuildAvatarText(resolvedName);
        _chatGroupMemberCountText = BuildGroupMemberCountText(groupMemberCount);
        // A detail without management settings only refreshes name and avatar; owner, notice,
        // role, permissions and preview slots keep their previous values.
        if (!detail.HasManagementSettings)
        {
            conversation.ApplyProfileSnapshot(resolvedName, _chatPeerAvatarText, _chatPeerAvatarUrl);
            RefreshChatHeaderState();
            return;
        }

        _chatGroupOwnerId = detail.OwnerId;
        _chatGroupDescription = detail.Description;
        // A null MyNickname means the field was not sent. While a nickname save is running, the
        // returned value is not applied over the local edit.
        if (detail.MyNickname is not null && !_isMyGroupNicknameSaving)
        {
            ApplyMyGroupNickname(detail.MyNickname);
        }

        _chatGroupNotice = detail.Notice;
        // An empty notice also closes the notice dialog, since there is nothing to show.
        if (string.IsNullOrWhiteSpace(_chatGroupNotice))
        {
            IsGroupNoticeDialogVisible = false;
        }
        // The role is resolved before its label, because the label falls back to the text derived
        // from this role number.
        var groupRole = ResolveCurrentGroupRole(detail);
        var roleText = ResolveCurrentGroupRoleLabel(detail, groupRole);
        _chatGroupType = detail.GroupType;
        _chatGroupRole = groupRole;
        // A server-provided type label wins (trimmed); otherwise the numeric type is mapped, where
        // 2 reads private and any other value reads public.
        _chatGroupTypeText = string.IsNullOrWhiteSpace(detail.GroupTypeLabel)
            ? ResolveGroupTypeText(detail.GroupType)
            : detail.GroupTypeLabel.Trim();
        _chatGroupRoleText = roleText;
        _chatGroupMemberCountText = BuildGroupMemberCountText(groupMemberCount);
        // Zero or negative limits are shown as not set.
        _chatGroupMemberLimitText = detail.MemberLimit > 0
            ? $"上限 {detail.MemberLimit} 人"
            : "人数上限未设置";
        // Only status 1 reads as normal; any other value reads as unavailable.
        _chatGroupStatusText = detail.Status == 1 ? "正常" : "不可用";
        _chatGroupUpdatedAtText = FormatGroupTime(detail.UpdatedAt);
        _chatGroupPreviewMembersText = BuildGroupPreviewMembersText(detail.PreviewMembers);
        _chatGroupJoinRequiresApproval = detail.JoinRequiresApproval;
        _chatGroupAllMuted = detail.AllMuted;
        ApplyGroupMessageRateSnapshot(detail, messageRateRevision);
        _chatGroupAllowMemberInvite = detail.AllowMemberInvite;
        _chatGroupForbidMemberAddFriend = detail.ForbidMemberAddFriend;
        // Set only on the full-detail path, so details without management settings leave this flag
        // untouched.
        _chatGroupFriendRestrictionLoaded = true;
        _chatGroupAllowMemberRevoke = detail.AllowMemberRevoke;
        _chatGroupForbidLinks = detail.ForbidLinks;
        _chatGroupScreenshotNoticeEnabled = detail.ScreenshotNoticeEnabled;
        _chatGroupShowMemberCount = detail.ShowMemberCount;
        _chatGroupEnableGroupQRCode = detail.EnableGroupQRCode;
        _chatGroupNewMemberHistoryEnabled = detail.NewMemberHistoryEnabled;
        _chatGroupOwnerAdminInviteTipEnabled = detail.GroupOwnerAdminInviteTipEnabled;
        _chatGroupOwnerAdminRemoveTipHiddenEnabled = detail.GroupOwnerAdminRemoveTipHiddenEnabled;
        _chatGroupOwnerAdminSendMuteTipHiddenEnabled = detail.GroupOwnerAdminSendMuteTipHiddenEnabled;
        _chatGroupMySendMutedUntil = detail.MySendMutedUntil;
        _chatGroupMySendMuteReason = detail.MySendMuteReason;
        // Scheduled with the group id so the expiry refresh can be tied to this group.
        ScheduleSendMuteExpiryRefresh(_chatGroupMySendMutedUntil, conversation.TargetId);
        // When the group QR code is disabled, an open QR drawer is closed so it cannot keep
        // showing a code.
        if (!_chatGroupEnableGroupQRCode)
        {
            CloseGroupQrCodeDrawer();
        }
        // For users who are not managers, any unsaved description or notice edit is discarded and
        // the management and members drawers are closed.
        if (!IsCurrentGroupManager)
        {
            IsGroupDescriptionEditing = false;
            GroupDescriptionEditText = string.Empty;
            IsGroupNoticeEditing = false;
            GroupNoticeEditText = string.Empty;
            CloseGroupManagementDrawer();
            CloseGroupMembersDrawer();
        }
        var groupMute = conversation.IsMuted;
        var groupPin = conversation.IsPinned;
        ApplyConversationStateOverride(GetConversationCacheKey(conversation), ref groupMute, ref groupPin);
        _chatPeerIsPinned = groupPin;
        _chatPeerIsMuted = groupMute;
        // Groups carry no friend meta line or gender, so values left over from a previously viewed
        // friend are cleared.
        _chatPeerMetaText = string.Empty;
        _chatPeerGender = 0;
        // A full rebuild is done when preview members were requested or when the detail's members
        // differ from the member slots (a member joined, left or was removed). Otherwise the
        // existing member slots are kept and only the add and remove buttons are rebuilt for the
        // current permissions.
        if (includePreviewMembers
            || (detail.PreviewMembers is { Count: > 0 } previewMembers
                && !previewMembers.Take(8).Select(member => member.UserId)
                    .SequenceEqual(ChatGroupPreviewSlots.Where(slot => slot.IsMember).Select(slot => slot.UserId))))
        {
            RefreshGroupPreviewSlots(detail.PreviewMembers);
        }
        else
        {
            RefreshGroupPreviewActionSlots();
        }
        // The conversation item is updated last, after all chat fields are set, and the header
        // notifications are raised after the reposition.
        conversation.ApplyProfileSnapshot(resolvedName, _chatPeerAvatarText, _chatPeerAvatarUrl);
        conversation.ApplySessionState(_chatPeerIsMuted, _chatPeerIsPinned);
        RepositionConversation(conversation);
        RefreshChatHeaderState();
    }

    /// <summary>
    /// Keeps the existing member slots and rebuilds only the trailing action slots. Removal walks
    /// backwards so RemoveAt does not shift indices still to be visited. Example: slots [A, B, add,
    /// remove] with only add permitted become [A, B, add].
    /// </summary>
    private void RefreshGroupPreviewActionSlots()
    {
        if (ChatGroupPreviewSlots.Count == 0)
        {
            return;
        }

        for (var index = ChatGroupPreviewSlots.Count - 1; index >= 0; index--)
        {
            if (!ChatGroupPreviewSlots[index].IsMember)
            {
                ChatGroupPreviewSlots.RemoveAt(index);
            }
        }

        if (CanAddGroupMember)
        {
            ChatGroupPreviewSlots.Add(GroupPreviewSlotViewModel.AddAction());
        }
        if (CanRemoveGroupMember)
        {
            ChatGroupPreviewSlots.Add(GroupPreviewSlotViewModel.RemoveAction());
        }
    }

    /// <summary>
    /// Full rebuild: clears all slots, adds up to eight members in server order, then appends the
    /// action slots that the current permissions allow.
    /// </summary>
    private void RefreshGroupPreviewSlots(IReadOnlyList<GroupPreviewMemberItem>? members)
    {
        ChatGroupPreviewSlots.Clear();
        if (members is not null)
        {
            foreach (var member in members.Take(8))
            {
                // Nickname falls back to the user id. The role label comes from the server label
                // if present, otherwise from the role number, and is then normalised to the shared
                // wording.
                var displayName = FirstNonEmpty(member.Nickname, member.UserId);
                var roleText = NormalizeGroupRoleText(string.IsNullOrWhiteSpace(member.RoleLabel)
                    ? ResolveGroupRoleText(member.Role)
                    : member.RoleLabel.Trim());
                ChatGroupPreviewSlots.Add(GroupPreviewSlotViewModel.Member(
                    member.UserId,
                    displayName,
                    MediaUrlResolver.ResolveAvatarUrl(member.Avatar, _session.ApiBaseUrl),
                    roleText));
            }
        }
        if (CanAddGroupMember)
        {
            ChatGroupPreviewSlots.Add(GroupPreviewSlotViewModel.AddAction());
        }
        if (CanRemoveGroupMember)
        {
            ChatGroupPreviewSlots.Add(GroupPreviewSlotViewModel.RemoveAction());
        }
    }

    /// <summary>
    /// HasGroupMembers and IsGroupMembersEmptyVisible are computed properties, so they need
    /// explicit notifications whenever the member lists change.
    /// </summary>
    private void RefreshGroupMembersListState()
    {
        OnPropertyChanged(nameof(HasGroupMembers));
        OnPropertyChanged(nameof(IsGroupMembersEmptyVisible));
    }

    /// <summary>
    /// Rebuilds the filtered list from the full member list on every call, using each member's
    /// Matches against the current search text.
    /// </summary>
    private void ApplyGroupMemberFilter()
    {
        FilteredChatGroupMembers.Clear();
        foreach (var member in ChatGroupMembers.Where(member => member.Matches(GroupMemberSearchText)))
        {
            FilteredChatGroupMembers.Add(member);
        }

        // An empty result shows a "no members" text when the search is blank and a "no match" text
        // otherwise; a non-empty result clears the status.
        GroupMembersStatusText = FilteredChatGroupMembers.Count == 0
            ? string.IsNullOrWhiteSpace(GroupMemberSearchText) ? "暂无可展示成员" : "没有匹配的群成员"
            : string.Empty;
        RefreshGroupMembersListState();
    }

    /// <summary>
    /// The chat and detail fields are written directly rather than through property setters, so
    /// every computed property derived from them is announced here. Callers invoke this after they
    /// finish writing fields.
    /// </summary>
    private void RefreshChatHeaderState()
    {
        OnPropertyChanged(nameof(ChatTitle));
        OnPropertyChanged(nameof(ChatSubtitle));
        OnPropertyChanged(nameof(ChatPeerDisplayName));
        OnPropertyChanged(nameof(IsSelectedSystemNoticeConversation));
        OnPropertyChanged(nameof(SelectedSystemNoticeBadgeText));
        OnPropertyChanged(nameof(SelectedSystemNoticeBadgeBackgroundBrush));
        OnPropertyChanged(nameof(SelectedSystemNoticeBadgeBorderBrush));
        OnPropertyChanged(nameof(SelectedSystemNoticeBadgeForegroundBrush));
        OnPropertyChanged(nameof(ChatPeerStatusText));
        OnPropertyChanged(nameof(ChatPeerMetaText));
        OnPropertyChanged(nameof(IsChatPeerStatusVisible));
        OnPropertyChanged(nameof(IsChatPeerMetaVisible));
        OnPropertyChanged(nameof(IsChatCopyButtonVisible));
        OnPropertyChanged(nameof(IsChatPeerActionVisible));
        OnPropertyChanged(nameof(ChatPeerIdText));
        OnPropertyChanged(nameof(ChatCopyText));
        OnPropertyChanged(nameof(PeerDetailAvatarUrl));
        OnPropertyChanged(nameof(PeerDetailAvatarText));
        OnPropertyChanged(nameof(PeerDetailDrawerTitle));
        OnPropertyChanged(nameof(PeerDetailDisplayName));
        OnPropertyChanged(nameof(PeerDetailIdText));
        OnPropertyChanged(nameof(PeerDetailGroupIdText));
        OnPropertyChanged(nameof(IsPeerDetailGroupQrVisible));
        OnPropertyChanged(nameof(IsGroupQrDrawerVisible));
        OnPropertyChanged(nameof(IsGroupMembersDrawerVisible));
        OnPropertyChanged(nameof(IsAddGroupMembersDrawerVisible));
        OnPropertyChanged(nameof(IsRemoveGroupMembersDrawerVisible));
        OnPropertyChanged(nameof(CanViewAllGroupMembers));
        OnPropertyChanged(nameof(CanAddGroupMember));
        OnPropertyChanged(nameof(CanRemoveGroupMember));
        OnPropertyChanged(nameof(CanOpenMessageSenderProfile));
        OnPropertyChanged(nameof(CanEditGroupAvatar));
        OnPropertyChanged(nameof(CanEditGroupDescription));
        OnPropertyChanged(nameof(CanEditGroupNotice));
        OnPropertyChanged(nameof(IsGroupDescriptionEditButtonVisible));
        OnPropertyChanged(nameof(IsGroupNoticeEditButtonVisible));
        OnPropertyChanged(nameof(PeerDetailUsernameText));
        OnPropertyChanged(nameof(PeerDetailAccountText));
        OnPropertyChanged(nameof(IsPeerDetailFriendSectionVisible));
        OnPropertyChanged(nameof(IsPeerDetailGroupSectionVisible));
        OnPropertyChanged(nameof(IsPeerDetailStatusVisible));
        OnPropertyChanged(nameof(PeerDetailStatusText));
        OnPropertyChanged(nameof(PeerDetailStatusDotBrush));
        OnPropertyChanged(nameof(PeerDetailStatusCapsuleBrush));
        OnPropertyChanged(nameof(PeerDetailStatusForegroundBrush));
        OnPropertyChanged(nameof(PeerDetailMetaText));
        OnPropertyChanged(nameof(PeerDetailRemarkText));
        OnPropertyChanged(nameof(PeerDetailNicknameText));
        OnPropertyChanged(nameof(IsPeerDetailNicknameVisible));
        OnPropertyChanged(nameof(IsPeerRemarkEditing));
        OnPropertyChanged(nameof(IsPeerRemarkDisplayVisible));
        OnPropertyChanged(nameof(IsPeerRemarkSaving));
        OnPropertyChanged(nameof(PeerRemarkEditText));
        OnPropertyChanged(nameof(PeerDetailMobileText));
        OnPropertyChanged(nameof(PeerDetailGenderText));
        OnPropertyChanged(nameof(PeerDetailGenderIconText));
        OnPropertyChanged(nameof(HasPeerDetailGender));
        OnPropertyChanged(nameof(PeerDetailGenderBadgeBrush));
        OnPropertyChanged(nameof(PeerDetailGenderIconBrush));
        OnPropertyChanged(nameof(PeerDetailSignatureText));
        OnPropertyChanged(nameof(PeerDetailTagsText));
        OnPropertyChanged(nameof(PeerDetailGroupOwnerIdText));
        OnPropertyChanged(nameof(PeerDetailGroupTypeText));
        OnPropertyChanged(nameof(PeerDetailGroupRoleText));
        OnPropertyChanged(nameof(PeerDetailGroupMemberCountText));
        OnPropertyChanged(nameof(PeerDetailGroupManagementText));
        OnPropertyChanged(nameof(IsPeerDetailGroupManagementVisible));
        OnPropertyChanged(nameof(PeerDetailGroupTypeSwitchText));
        OnPropertyChanged(nameof(PeerDetailGroupMemberLimitText));
        OnPropertyChanged(nameof(PeerDetailGroupDescriptionText));
        OnPropertyChanged(nameof(IsGroupDescriptionEditing));
        OnPropertyChanged(nameof(IsGroupDescriptionDisplayVisible));
        OnPropertyChanged(nameof(IsGroupDescriptionEditButtonVisible));
        OnPropertyChanged(nameof(IsGroupDescriptionSaving));
        OnPropertyChanged(nameof(GroupDescriptionEditText));
        OnPropertyChanged(nameof(PeerDetailGroupNoticeText));
        OnPropertyChanged(nameof(IsGroupNoticeBannerVisible));
        OnPropertyChanged(nameof(ChatGroupNoticeText));
        OnPropertyChanged(nameof(ChatGroupNoticeTickerText));
        OnPropertyChanged(nameof(IsGroupNoticeDialogVisible));
        OnPropertyChanged(nameof(IsGroupNoticeEditing));
        OnPropertyChanged(nameof(IsGroupNoticeDisplayVisible));
        OnPropertyChanged(nameof(IsGroupNoticeEditButtonVisible));
        OnPropertyChanged(nameof(IsGroupNoticeSaving));
        OnPropertyChanged(nameof(GroupNoticeEditText));
        OnPropertyChanged(nameof(PeerDetailGroupStatusText));
        OnPropertyChanged(nameof(PeerDetailGroupUpdatedAtText));
        OnPropertyChanged(nameof(PeerDetailGroupPreviewMembersText));
        OnPropertyChanged(nameof(GroupLeaveOrDissolveText));
        OnPropertyChanged(nameof(PeerDetailGroupIsPrivate));
        OnPropertyChanged(nameof(PeerDetailGroupJoinRequiresApproval));
        OnPropertyChanged(nameof(PeerDetailGroupAllMuted));
        RefreshGroupMessageRateState();
        OnPropertyChanged(nameof(PeerDetailGroupAllowMemberInvite));
        OnPropertyChanged(nameof(PeerDetailGroupForbidMemberAddFriend));
        OnPropertyChanged(nameof(PeerDetailGroupAllowMemberRevoke));
        OnPropertyChanged(nameof(PeerDetailGroupForbidLinks));
        OnPropertyChanged(nameof(PeerDetailGroupScreenshotNoticeEnabled));
        OnPropertyChanged(nameof(PeerDetailGroupShowMemberCount));
        OnPropertyChanged(nameof(PeerDetailGroupEnableGroupQRCode));
        OnPropertyChanged(nameof(PeerDetailGroupNewMemberHistoryEnabled));
        OnPropertyChanged(nameof(PeerDetailGroupOwnerAdminInviteTipEnabled));
        OnPropertyChanged(nameof(PeerDetailGroupOwnerAdminRemoveTipHiddenEnabled));
        OnPropertyChanged(nameof(PeerDetailGroupOwnerAdminSendMuteTipHiddenEnabled));
        OnPropertyChanged(nameof(PeerDetailGroupTypeCapsuleBrush));
        OnPropertyChanged(nameof(PeerDetailGroupTypeTextBrush));
        OnPropertyChanged(nameof(PeerDetailGroupRoleCapsuleBrush));
        OnPropertyChanged(nameof(PeerDetailGroupRoleTextBrush));
        OnPropertyChanged(nameof(IsPeerTagsEditing));
        OnPropertyChanged(nameof(IsPeerTagsDisplayVisible));
        OnPropertyChanged(nameof(IsPeerTagsSaving));
        OnPropertyChanged(nameof(PeerTagsEditText));
        OnPropertyChanged(nameof(PeerDetailIsPinned));
        OnPropertyChanged(nameof(PeerDetailIsMuted));
        OnPropertyChanged(nameof(PeerDetailIsBlack));
        RefreshMemberProfileActionState();
        RefreshComposerPermissionState();
    }

    /// <summary>
    /// Composer enablement, watermark and colours depend on the group's mute and permission state,
    /// so they are re-announced together whenever the header changes.
    /// </summary>
    private void RefreshComposerPermissionState()
    {
        OnPropertyChanged(nameof(IsComposerInputEnabled));
        OnPropertyChanged(nameof(IsComposerToolbarEnabled));
        OnPropertyChanged(nameof(IsComposerInputDisabled));
        OnPropertyChanged(nameof(ComposerWatermark));
        OnPropertyChanged(nameof(IsComposerEmojiPreviewVisible));
        OnPropertyChanged(nameof(ComposerInputForeground));
        OnPropertyChanged(nameof(ComposerInputCaretBrush));
    }

    /// <summary>
    /// Blank tag names are skipped and the others trimmed, then joined with the Chinese enumeration
    /// comma; a null or all-blank list yields an empty string.
    /// </summary>
    private static string BuildFriendTagsText(IEnumerable<FriendTagItem>? tags)
    {
        if (tags is null)
        {
            return string.Empty;
        }

        var values = new List<string>();
        foreach (var tag in tags)
        {
            if (!string.IsNullOrWhiteSpace(tag.Name))
            {
                values.Add(tag.Name.Trim());
            }
        }

        return values.Count == 0 ? string.Empty : string.Join("、", values);
    }

    /// <summary>
    /// Splits user-typed tags on Chinese and ASCII commas and semicolons, the enumeration comma and
    /// line breaks or tabs. Inner runs of spaces collapse to one, and case-insensitive duplicates
    /// keep their first spelling. Example: "Work, work ；  Family  Friends" gives ["Work", "Family
    /// Friends"].
    /// </summary>
    private static IReadOnlyList<string> ParseTagNames(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return Array.Empty<string>();
        }

        var tags = new List<string>();
        var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var parts = value.Split(new[] { '、', ',', '，', ';', '；', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            var normalized = string.Join(" ", part.Split(' ', StringSplitOptions.RemoveEmptyEntries)).Trim();
            if (normalized.Length == 0 || !existing.Add(normalized))
            {
                continue;
            }
            tags.Add(normalized);
        }

        return tags;
    }

    /// <summary>
    /// Any status that begins with the online or offline word is shortened to that word; blank
    /// becomes unknown, and other text passes through unchanged.
    /// </summary>
    private static string BuildPeerDetailStatusText(string? statusText)
    {
        if (string.IsNullOrWhiteSpace(statusText))
        {
            return "未知";
        }

        if (statusText.StartsWith("在线", StringComparison.Ordinal))
        {
            return "在线";
        }

        if (statusText.StartsWith("离线", StringComparison.Ordinal))
        {
            return "离线";
        }

        return statusText;
    }

    /// <summary>
    /// Joins the cleaned IP (with its label) and region with " · ". Either part is omitted when
    /// empty, and the result is empty when both are.
    /// </summary>
    private static string BuildFriendMetaText(FriendDetail detail)
    {
        var segments = new List<string>();
        var ip = NormalizeIpText(detail.LastLoginIp);
        var region = NormalizeRegionText(detail.LastLoginRegion);
        if (!string.IsNullOrWhiteSpace(ip))
        {
            segments.Add($"IP：{ip}");
        }
        if (!string.IsNullOrWhiteSpace(region))
        {
            segments.Add(region);
        }

        return segments.Count == 0 ? string.Empty : string.Join(" · ", segments);
    }

    /// <summary>
    /// Joins whichever of type, member count and role text are non-blank with " · ".
    /// </summary>
    private string BuildGroupMetaText()
    {
        var segments = new List<string>();
        if (!string.IsNullOrWhiteSpace(_chatGroupTypeText))
        {
            segments.Add(_chatGroupTypeText);
        }
        if (!string.IsNullOrWhiteSpace(_chatGroupMemberCountText))
        {
            segments.Add(_chatGroupMemberCountText);
        }
        if (!string.IsNullOrWhiteSpace(_chatGroupRoleText))
        {
            segments.Add(_chatGroupRoleText);
        }

        return string.Join(" · ", segments);
    }

    /// <summary>
    /// Uses full-width parentheses around the count and a generic group label when the name is
    /// blank.
    /// </summary>
    private static string BuildGroupTitle(string? name, string? memberCount)
    {
        var resolvedName = FirstNonEmpty(name, "群聊");
        if (string.IsNullOrWhiteSpace(memberCount))
        {
            return resolvedName;
        }

        return $"{resolvedName}（{memberCount}）";
    }

    /// <summary>
    /// Only the exact text "0" (after trimming) counts as no count; "00" or "-1" are kept as given.
    /// </summary>
    private static string NormalizeGroupMemberCountNumber(string? memberCount)
    {
        var value = (memberCount ?? string.Empty).Trim();
        return string.IsNullOrWhiteSpace(value) || value == "0"
            ? string.Empty
            : value;
    }

    private static string BuildGroupMemberCountText(string? memberCount)
    {
        var value = NormalizeGroupMemberCountNumber(memberCount);
        return string.IsNullOrWhiteSpace(value) ? "成员数未公开" : value + "人";
    }

    /// <summary>
    /// Returns null for blank content. Otherwise it encodes the trimmed text at error-correction
    /// level Q, renders a PNG at 8 pixels per module with the given foreground and background RGB
    /// colours, and decodes it into an Avalonia bitmap.
    /// </summary>
    private static Bitmap? CreateGroupQrBitmap(string? content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return null;
        }

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(content.Trim(), QRCodeGenerator.ECCLevel.Q);
        var pngBytes = new PngByteQRCode(data).GetGraphic(8, [17, 24, 39], [255, 255, 255], true);
        using var pngStream = new MemoryStream(pngBytes);
        return new Bitmap(pngStream);
    }

    /// <summary>
    /// Without an expiry the text defers to the server; with one, the expiry is shown in local time
    /// to the minute.
    /// </summary>
    private static string BuildGroupQrDescriptionText(DateTimeOffset? expiresAt)
    {
        if (!expiresAt.HasValue)
        {
            return "使用手机扫码加入群聊，二维码有效期以服务端为准。";
        }

        var localExpiresAt = expiresAt.Value.ToLocalTime();
        return $"使用手机扫码加入群聊，二维码有效期至 {localExpiresAt:yyyy-MM-dd HH:mm}。";
    }

    /// <summary>
    /// Characters that are invalid in file names split the name, and the pieces are joined with
    /// "_", so "A/B" becomes "A_B". A name made only of invalid characters falls back to the
    /// generic group label.
    /// </summary>
    private static string BuildGroupQrDownloadFileName(string? groupName)
    {
        var safeBaseName = string.Join("_", FirstNonEmpty(groupName, "群聊").Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim();
        return $"{FirstNonEmpty(safeBaseName, "群聊")}-群二维码.png";
    }

    /// <summary>
    /// Names are nickname or user id. Blanks are dropped before taking eight, so up to eight
    /// visible names are joined.
    /// </summary>
    private static string BuildGroupPreviewMembersText(IReadOnlyList<GroupPreviewMemberItem>? members)
    {
        if (members is null || members.Count == 0)
        {
            return string.Empty;
        }

        var names = members
            .Select(member => FirstNonEmpty(member.Nickname, member.UserId))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Take(8)
            .ToArray();
        return names.Length == 0 ? string.Empty : string.Join("、", names);
    }

    private static string ResolveGroupTypeText(int groupType)
    {
        return groupType switch
        {
            2 => "私密群聊",
            _ => "公开群聊"
        };
    }

    private static string ResolveGroupRoleText(int role)
    {
        return role switch
        {
            3 => "群主",
            2 => "管理员",
            1 => "群成员",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Role precedence: MyRole, then Role, then owner (3) when OwnerId matches the session user.
    /// Failing all of these, the previously stored role is kept if positive, else 0. Example:
    /// MyRole 0, Role 2 gives 2.
    /// </summary>
    private int ResolveCurrentGroupRole(GroupListItem detail)
    {
        if (detail.MyRole > 0)
        {
            return detail.MyRole;
        }

        if (detail.Role > 0)
        {
            return detail.Role;
        }

        if (!string.IsNullOrWhiteSpace(detail.OwnerId) && string.Equals(detail.OwnerId, _session.UserId, StringComparison.Ordinal))
        {
            return 3;
        }

        return _chatGroupRole > 0 ? _chatGroupRole : 0;
    }

    /// <summary>
    /// Label precedence mirrors the role order: the server's own label, then the generic label,
    /// then text derived from the effective role, and finally the previous role text.
    /// </summary>
    private string ResolveCurrentGroupRoleLabel(GroupListItem detail, int effectiveRole)
    {
        return NormalizeGroupRoleText(FirstNonEmpty(
            detail.MyRoleLabel,
            detail.RoleLabel,
            ResolveGroupRoleText(effectiveRole),
            _chatGroupRoleText));
    }

    /// <summary>
    /// Maps alternative server wordings onto the labels used by ResolveGroupRoleText, so both
    /// sources display identically.
    /// </summary>
    private static string NormalizeGroupRoleText(string roleText)
    {
        return roleText switch
        {
            "群管理" => "管理员",
            "成员" => "群成员",
            _ => roleText,
        };
    }

    /// <summary>
    /// Missing times show "-". Times in the current local year omit the year, and older ones
    /// include it.
    /// </summary>
    private static string FormatGroupTime(DateTimeOffset? time)
    {
        if (!time.HasValue)
        {
            return "-";
        }

        var localTime = time.Value.ToLocalTime();
        return localTime.Year == DateTimeOffset.Now.Year
            ? localTime.ToString("MM-dd HH:mm")
            : localTime.ToString("yyyy-MM-dd HH:mm");
    }

    /// <summary>
    /// Cleans placeholders, then looks for an IP under several JSON keys. JSON without any of those
    /// keys yields an empty string rather than raw JSON; non-JSON text is returned as is.
    /// </summary>
    private static string NormalizeIpText(string? raw)
    {
        var value = CleanRawMetaText(raw);
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (TryReadJsonString(value, out var extracted, "ip", "client_ip", "clientIP", "query", "address"))
        {
            return extracted;
        }

        return LooksLikeJson(value) ? string.Empty : value;
    }

    /// <summary>
    /// Tries JSON first, then pipe-separated lookup strings, and finally plain text; unrecognised
    /// JSON is suppressed.
    /// </summary>
    private static string NormalizeRegionText(string? raw)
    {
        var value = CleanRawMetaText(raw);
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (TryReadRegionFromJson(value, out var extracted))
        {
            return extracted;
        }

        if (value.Contains('|', StringComparison.Ordinal))
        {
            return CompactPipeRegion(value);
        }

        return LooksLikeJson(value) ? string.Empty : value;
    }

    /// <summary>
    /// Treats "", "-", "0" and the unknown word as no value, after trimming.
    /// </summary>
    private static string CleanRawMetaText(string? raw)
    {
        var value = (raw ?? string.Empty).Trim();
        return value is "" or "-" or "0" or "未知" ? string.Empty : value;
    }

    /// <summary>
    /// Only checks matching outer braces or brackets; it does not parse, so malformed JSON still
    /// passes here and is handled by the parse step.
    /// </summary>
    private static bool LooksLikeJson(string value)
    {
        value = value.Trim();
        return value.StartsWith('{') && value.EndsWith('}') || value.StartsWith('[') && value.EndsWith(']');
    }

    /// <summary>
    /// Keys are tried in the order given, and the first one whose value reads as non-blank text
    /// wins. Array roots and parse errors return false with an empty value.
    /// </summary>
    private static bool TryReadJsonString(string raw, out string value, params string[] keys)
    {
        value = string.Empty;
        if (!LooksLikeJson(raw))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            if (document.RootElement.ValueKind == JsonValueKind.String)
            {
                value = CleanRawMetaText(document.RootElement.GetString());
                return !string.IsNullOrWhiteSpace(value);
            }

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (var key in keys)
            {
                if (document.RootElement.TryGetProperty(key, out var element))
                {
                    value = ReadElementAsText(element);
                    if (!string.IsNullOrWhiteSpace(value))
                    {
                        return true;
                    }
                }
            }
        }
        catch (JsonException)
        {
        }

        // Reset because a key may have matched with a blank value before falling through.
        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Strings, numbers and booleans as text; placeholders and other kinds count as empty.
    /// </summary>
    private static string ReadElementAsText(JsonElement element)
    {
        var text = element.ValueKind switch
        {
            JsonValueKind.String => element.GetString(),
            JsonValueKind.Number => element.GetRawText(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            _ => null,
        };
        return CleanRawMetaText(text);
    }

    /// <summary>
    /// A region stored as a JSON object from an IP lookup: a ready-made region string under one
    /// of the usual keys wins; otherwise country, province and city are joined, skipping repeats
    /// (so "中国 / 北京 / 北京" reads "中国 北京").
    /// </summary>
    private static bool TryReadRegionFromJson(string raw, out string region)
    {
        region = string.Empty;
        if (TryReadJsonString(raw, out var direct, "region_text", "location", "address", "addr", "region"))
        {
            region = direct.Contains('|', StringComparison.Ordinal) ? CompactPipeRegion(direct) : direct;
            // A direct value that is itself JSON text is rejected, so the code moves on to the
            // country/province/city keys.
            if (!string.IsNullOrWhiteSpace(region) && !LooksLikeJson(region))
            {
                return true;
            }
        }

        var parts = new List<string>();
        // Each inner array is tried in turn; within it the first key with a usable value supplies
        // that level of the region.
        foreach (var keys in new[]
                 {
                     new[] { "country", "country_name", "countryName" },
                     new[] { "province", "regionName", "region_name", "pro", "state" },
                     new[] { "city", "city_name", "cityName" },
                 })
        {
            if (TryReadJsonString(raw, out var part, keys) && !parts.Contains(part, StringComparer.Ordinal))
            {
                parts.Add(part);
            }
        }

        region = string.Join(" ", parts);
        return region.Length > 0;
    }

    /// <summary>
    /// Compacts "country|area|province|city|ISP" strings such as "中国|0|广东省|深圳市|电信" to
    /// "中国 广东省 深圳市": placeholder parts and repeats are dropped, and the trailing ISP of a
    /// five-part value is left out.
    /// </summary>
    private static string CompactPipeRegion(string value)
    {
        var parts = value.Split('|');
        // Anything with five or more parts is cut to the first four, so a sixth or later part is
        // dropped as well as the fifth.
        if (parts.Length >= 5)
        {
            parts = parts[..4];
        }

        var kept = new List<string>();
        foreach (var part in parts)
        {
            var cleaned = CleanRawMetaText(part);
            if (cleaned.Length > 0 && !kept.Contains(cleaned, StringComparer.Ordinal))
            {
                kept.Add(cleaned);
            }
        }

        return string.Join(" ", kept);
    }
}
