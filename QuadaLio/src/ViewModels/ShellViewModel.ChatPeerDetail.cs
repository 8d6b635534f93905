using System;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel
{
    /// <summary>
    /// How often the header detail of the open chat (peer profile or group detail) is reloaded
    /// while the chat stays selected.
    /// </summary>
    private static readonly TimeSpan ChatPeerDetailPollInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Called on every conversation switch, before anything for the new chat loads: the header and
    /// detail panels fall back to what the conversation row itself knows, and every peer or group
    /// value of the previous chat is dropped, so nothing of it shows until the new detail arrives.
    /// </summary>
    private void ResetChatPeerDetail()
    {
        var conversation = SelectedConversation;
        _chatPeerDisplayName = conversation?.Name ?? string.Empty;
        _chatCopyText = conversation?.Name;
        _chatPeerAvatarUrl = conversation?.AvatarUrl ?? string.Empty;
        _chatPeerAvatarText = conversation is null ? string.Empty : BuildAvatarText(conversation.Name);
        _chatPeerStatusText = string.Empty;
        _chatPeerMetaText = string.Empty;
        _chatPeerUsername = string.Empty;
        _chatPeerNickname = string.Empty;
        _chatPeerRemark = string.Empty;
        _chatPeerMobile = string.Empty;
        _chatPeerBio = string.Empty;
        _chatPeerGender = 2;
        _chatPeerTagsText = string.Empty;
        _chatPeerIsPinned = conversation?.IsPinned ?? false;
        _chatPeerIsMuted = conversation?.IsMuted ?? false;
        _chatPeerIsBlack = false;

        _chatGroupOwnerId = string.Empty;
        _chatGroupDescription = string.Empty;
        _chatGroupNotice = string.Empty;
        _chatGroupTypeText = string.Empty;
        _chatGroupRoleText = string.Empty;
        _chatGroupMemberCountText = string.Empty;
        _chatGroupMemberLimitText = string.Empty;
        _chatGroupStatusText = string.Empty;
        _chatGroupUpdatedAtText = string.Empty;
        _chatGroupPreviewMembersText = string.Empty;
        _chatGroupType = 0;
        _chatGroupRole = 0;
        _chatGroupJoinRequiresApproval = false;
        _chatGroupAllMuted = false;
        _chatGroupAllowMemberInvite = true;
        _chatGroupForbidMemberAddFriend = false;
        _chatGroupFriendRestrictionLoaded = false;
        _chatGroupAllowMemberRevoke = false;
        _chatGroupForbidLinks = false;
        _chatGroupScreenshotNoticeEnabled = false;
        _chatGroupShowMemberCount = true;
        _chatGroupEnableGroupQRCode = true;
        _chatGroupNewMemberHistoryEnabled = false;
        _chatGroupOwnerAdminInviteTipEnabled = false;
        _chatGroupOwnerAdminRemoveTipHiddenEnabled = false;
        _chatGroupOwnerAdminSendMuteTipHiddenEnabled = false;
        _chatGroupMySendMutedUntil = null;
        _chatGroupMySendMuteReason = null;
        ResetGroupMessageRate();

        // Edit drafts belong to the previous peer or group and are never carried over.
        IsPeerRemarkEditing = false;
        PeerRemarkEditText = string.Empty;
        IsPeerTagsEditing = false;
        PeerTagsEditText = string.Empty;
        IsGroupDescriptionEditing = false;
        GroupDescriptionEditText = string.Empty;
        IsGroupNoticeEditing = false;
        GroupNoticeEditText = string.Empty;
        IsGroupNoticeDialogVisible = false;
        ChatGroupMembers.Clear();
        FilteredChatGroupMembers.Clear();
        ChatGroupPreviewSlots.Clear();
        // The assistant drawer belongs to the assistant chat; switching away hides it at once.
        if (_isAIAssistantDrawerHostVisible)
        {
            _isAIAssistantDrawerOpen = false;
            _isAIAssistantDrawerHostVisible = false;
            AIAssistantDrawerOffset = AIAssistantDrawerWidth;
            AIAssistantDrawerOverlayOpacity = 0;
            _aiAssistantDrawerMode = "Welcome";
            _aiAssistantDrawerMessage = null;
            OnPropertyChanged(nameof(IsAIAssistantDrawerOpen));
            RaiseAIAssistantDrawerContentChanged();
        }

        RefreshChatHeaderState();
    }

    /// <summary>
    /// Stops the detail polling of the previous chat and, for a private or group chat, loads the
    /// header detail now and again every <see cref="ChatPeerDetailPollInterval"/> until another
    /// chat is selected. Presence is followed for the same chat. Passing null (or a channel, a
    /// system notice or the assistant) only stops polling.
    /// </summary>
    private void RestartChatPeerDetailPolling(ConversationItemViewModel? conversation)
    {
        CancelAndDispose(ref _friendDetailCts);
        RestartChatPeerPresenceSubscription(conversation);
        if (conversation is null
            || conversation.IsSystemNotice
            || conversation.IsAIAssistant
            || conversation.ChatType is not (1 or 2))
        {
            return;
        }

        var cts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        _friendDetailCts = cts;
        _ = PollChatPeerDetailAsync(conversation, cts.Token);
    }

    private async Task PollChatPeerDetailAsync(ConversationItemViewModel conversation, CancellationToken token)
    {
        // The first pass for a group includes preview members, so the member strip is filled;
        // later passes keep the slots unless the group's members changed.
        var first = true;
        try
        {
            while (!token.IsCancellationRequested && ReferenceEquals(SelectedConversation, conversation))
            {
                if (conversation.ChatType == 2)
                {
                    await LoadChatGroupDetailOnceAsync(conversation, token, includePreviewMembers: first);
                }
                else
                {
                    await LoadChatPeerDetailOnceAsync(conversation, token);
                }

                first = false;
                await Task.Delay(ChatPeerDetailPollInterval, token);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("chat-peer-detail-poll", exception);
        }
    }
}
