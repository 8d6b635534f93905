/*
 * Holds the peer-detail and chat-header state of the shell view model: which conversation is
 * selected, the header and drawer texts derived from it, and the group settings a manager can
 * toggle. Selecting a conversation goes through one guarded setter, which swaps the active flag,
 * resets composer and pinned state, raises change notices for every dependent property, then
 * starts either message loading or channel selection. Most getters read private peer and group
 * fields filled elsewhere and fall back to fixed placeholder texts through FirstNonEmpty. Group
 * toggles never write their field directly; they hand the old and new values to
 * ChangeGroupBooleanSettingAsync and discard the task.
 */
using System;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// True only when all ten page flags below are false, so no named page claims the content area.
    /// </summary>
    public bool IsBlankPageVisible
    {
        get => !IsMessagesPageVisible
               && !IsSessionGroupsPageVisible
               && !IsContactsPageVisible
               && !IsSettingsPageVisible
               && !IsMyProfilePageVisible
               && !IsWalletPageVisible
               && !IsPointsPageVisible
               && !IsPrettyNumberPageVisible
               && !IsMomentsPageVisible
               && !IsChannelsPageVisible;
    }

    /// <summary>
    /// Changing this runs the whole conversation-switch sequence; the early returns keep the
    /// current selection in three cases: same instance, a reorder in progress, or an unwanted
    /// clear.
    /// </summary>
    public ConversationItemViewModel? SelectedConversation
    {
        get => _selectedConversation;
        set
        {
            if (ReferenceEquals(_selectedConversation, value))
            {
                return;
            }

            // While conversations are being reordered, any different value (including null) is
            // refused, so a selection jump caused by the list moving is ignored.
            if (_isReorderingConversations
                && _selectedConversation is not null
                && !ReferenceEquals(value, _selectedConversation))
            {
                return;
            }

            // A null assignment is ignored while the current conversation is still in
            // Conversations, unless _allowConversationClear is set; a clear only goes through once
            // the conversation has left the list.
            if (value is null
                && !_allowConversationClear
                && _selectedConversation is not null
                && Conversations.Contains(_selectedConversation))
            {
                return;
            }

            // Forward mode is tied to the old conversation, so it is cancelled and its dialog
            // cleared before the switch.
            if (IsForwardSelectionMode || IsForwardDialogOpen)
            {
                CancelForwardSelection(clearDialog: true);
            }

            // The old item loses its active flag before SetProperty; if SetProperty then reports
            // no change, that item stays inactive.
            if (_selectedConversation is not null)
            {
                _selectedConversation.IsActive = false;
            }

            if (SetProperty(ref _selectedConversation, value))
            {
                if (_selectedConversation is not null)
                {
                    _selectedConversation.IsActive = true;
                    // Unread counts are cleared locally for every chat type except 3; type 3 goes
                    // through the Channels branch below instead.
                    if (_selectedConversation.ChatType != 3)
                    {
                        ClearUnreadLocally(_selectedConversation);
                    }
                }

                // Each of these getters reads SelectedConversation, so each must be re-announced
                // by hand; a binding left out here would show the previous conversation's value.
                OnPropertyChanged(nameof(ChatTitle));
                OnPropertyChanged(nameof(ChatSubtitle));
                OnPropertyChanged(nameof(ChatPeerDisplayName));
                OnPropertyChanged(nameof(ChatPeerStatusText));
                OnPropertyChanged(nameof(ChatPeerMetaText));
                OnPropertyChanged(nameof(IsChatPeerStatusVisible));
                OnPropertyChanged(nameof(IsChatPeerMetaVisible));
                OnPropertyChanged(nameof(IsChatCopyButtonVisible));
                OnPropertyChanged(nameof(IsChatPeerActionVisible));
                OnPropertyChanged(nameof(IsAIAssistantConversation));
                OnPropertyChanged(nameof(IsAIAssistantControlBarVisible));
                OnPropertyChanged(nameof(IsStandardComposerToolbarVisible));
                OnPropertyChanged(nameof(ChatPeerIdText));
                OnPropertyChanged(nameof(HasSelectedConversation));
                OnPropertyChanged(nameof(IsSelectedSystemNoticeConversation));
                OnPropertyChanged(nameof(SelectedSystemNoticeBadgeText));
                OnPropertyChanged(nameof(SelectedSystemNoticeBadgeBackgroundBrush));
                OnPropertyChanged(nameof(SelectedSystemNoticeBadgeBorderBrush));
                OnPropertyChanged(nameof(SelectedSystemNoticeBadgeForegroundBrush));
                OnPropertyChanged(nameof(IsChatPlaceholderVisible));
                OnPropertyChanged(nameof(IsComposerVisible));
                OnPropertyChanged(nameof(IsPersonalTransferAvailable));
                // These resets run on every switch so quotes, edits, mention drafts, peer details
                // and pinned messages from the previous conversation never carry over.
                RefreshPrivateCallCommands();
                RestartGroupCallPresenceSubscription(_selectedConversation);
                ClearComposerMentionDrafts();
                ClearComposerQuote();
                ClearComposerEditing();
                ResetChatPeerDetail();
                HandleAIAssistantConversationSelected();
                RefreshComposerPermissionState();
                ResetPinnedMessages();

                // Notified after HandleAIAssistantConversationSelected and the other resets, so
                // these two page flags are re-read after that state has been updated.
                OnPropertyChanged(nameof(IsChannelsPageVisible));
                OnPropertyChanged(nameof(IsStandardChatPageVisible));

                // Chat type 3 is shown through Channels: peer polling is stopped, any message load
                // is cancelled, the load version is bumped, and the message list is emptied before
                // the channel row is chosen.
                if (_selectedConversation?.ChatType == 3)
                {
                    RestartChatPeerDetailPolling(null);
                    CancelAndDispose(ref _messageLoadCts);
                    _messageLoadVersion++;
                    ClearOlderMessagesPrefetch();
                    ResetMessageItemsForConversation();
                    // Picks the channel row whose Id equals the conversation's TargetId; with no
                    // match FirstOrDefault yields null and no channel is selected.
                    Channels.Selected = Channels.ConversationRows.FirstOrDefault(r => r.Id == _selectedConversation.TargetId);
                    RefreshChannelComposer();
                }
                else
                {
                    // For any other type, or for null, the channel selection is dropped first,
                    // then pinned messages, messages and peer-detail polling start for the new
                    // conversation.
                    Channels.Selected = null;
                    RefreshChannelComposer();
                    LoadPinnedMessagesAsync(_selectedConversation);
                    LoadMessagesAsync(_selectedConversation);
                    RestartChatPeerDetailPolling(_selectedConversation);
                }
            }
        }
    }

    public string ChatTitle => ChatPeerDisplayName;

    public string ChatPeerDisplayName
    {
        // Prefers the loaded peer name, then the conversation's own Name, and with nothing
        // selected a fixed placeholder text.
        get => string.IsNullOrWhiteSpace(_chatPeerDisplayName) ? SelectedConversation?.Name ?? "消息" : _chatPeerDisplayName;
    }

    public string ChatSubtitle => ChatPeerMetaText;

    public string ChatPeerStatusText => _chatPeerStatusText;

    public string ChatPeerMetaText
    {
        // Returns empty whenever nothing is selected, even if _chatPeerMetaText still holds text
        // from an earlier peer.
        get => SelectedConversation is null
            ? string.Empty
            : string.IsNullOrWhiteSpace(_chatPeerMetaText)
                ? string.Empty
                : _chatPeerMetaText;
    }

    /// <summary>
    /// Status shows only for chat type 1 with a non-blank status, and never for the AI assistant or
    /// a system notice conversation.
    /// </summary>
    public bool IsChatPeerStatusVisible =>
        SelectedConversation?.ChatType == 1 &&
        !IsAIAssistantConversation &&
        !IsSelectedSystemNoticeConversation &&
        !string.IsNullOrWhiteSpace(ChatPeerStatusText);

    public bool IsChatPeerMetaVisible =>
        !string.IsNullOrWhiteSpace(ChatPeerMetaText);

    public bool IsChatCopyButtonVisible => SelectedConversation is not null;

    public bool IsChatPeerActionVisible => SelectedConversation is not null && !IsSelectedSystemNoticeConversation;

    public bool IsChatPeerIdVisible => !IsAIAssistantConversation && !string.IsNullOrWhiteSpace(ChatPeerIdText);

    /// <summary>
    /// Builds the header ID label from TargetId: type 1 gets one prefix, type 2 a group prefix, and
    /// blank IDs or other types give empty; e.g. type 1 with TargetId "42" gives "ID：42".
    /// </summary>
    public string ChatPeerIdText => SelectedConversation switch
    {
        { ChatType: 1 } conversation when !string.IsNullOrWhiteSpace(conversation.TargetId) => $"ID：{conversation.TargetId}",
        { ChatType: 2 } conversation when !string.IsNullOrWhiteSpace(conversation.TargetId) => $"群ID：{conversation.TargetId}",
        _ => string.Empty,
    };

    /// <summary>
    /// Copy text falls back to the display name when no separate copy text is loaded.
    /// </summary>
    public string ChatCopyText => string.IsNullOrWhiteSpace(_chatCopyText) ? ChatPeerDisplayName : _chatCopyText;

    /// <summary>
    /// Changing the open flag also re-announces the overlay and modal flags so the view re-reads
    /// them.
    /// </summary>
    public bool IsPeerDetailDrawerOpen
    {
        get => _isPeerDetailDrawerOpen;
        private set
        {
            if (SetProperty(ref _isPeerDetailDrawerOpen, value))
            {
                OnPropertyChanged(nameof(IsPeerDetailOverlayVisible));
                OnPropertyChanged(nameof(IsChatDrawerModalVisible));
            }
        }
    }

    /// <summary>
    /// Visibility follows the drawer host flag, not IsPeerDetailDrawerOpen, and also requires a
    /// selected conversation.
    /// </summary>
    public bool IsPeerDetailOverlayVisible => _isPeerDetailDrawerHostVisible && SelectedConversation is not null;

    /// <summary>
    /// One modal layer serves both the peer-detail drawer and the AI assistant drawer; it is
    /// visible if either is.
    /// </summary>
    public bool IsChatDrawerModalVisible => IsPeerDetailOverlayVisible || IsAIAssistantDrawerVisible;

    /// <summary>
    /// The shared overlay uses the larger of the two opacities, e.g. peer 0.4 and assistant 0 gives
    /// 0.4.
    /// </summary>
    public double ChatDrawerModalOverlayOpacity => Math.Max(PeerDetailOverlayOpacity, AIAssistantDrawerOverlayOpacity);

    public double PeerDetailDrawerOffset
    {
        get => _peerDetailDrawerOffset;
        private set => SetProperty(ref _peerDetailDrawerOffset, value);
    }

    public double PeerDetailOverlayOpacity
    {
        get => _peerDetailOverlayOpacity;
        private set
        {
            if (SetProperty(ref _peerDetailOverlayOpacity, value))
            {
                OnPropertyChanged(nameof(ChatDrawerModalOverlayOpacity));
            }
        }
    }

    /// <summary>
    /// The management drawer needs its host flag, a type 2 conversation and the current user
    /// counting as a group manager.
    /// </summary>
    public bool IsGroupManagementDrawerVisible
        => _isGroupManagementDrawerHostVisible
            && SelectedConversation?.ChatType == 2
            && IsCurrentGroupManager;

    public double GroupManagementDrawerOffset
    {
        get => _groupManagementDrawerOffset;
        private set => SetProperty(ref _groupManagementDrawerOffset, value);
    }

    public bool IsGroupQrDrawerVisible
        => _isGroupQrDrawerHostVisible && SelectedConversation?.ChatType == 2;

    public bool IsGroupMembersDrawerVisible
        => _isGroupMembersDrawerHostVisible && SelectedConversation?.ChatType == 2;

    public double GroupQrDrawerOffset
    {
        get => _groupQrDrawerOffset;
        private set => SetProperty(ref _groupQrDrawerOffset, value);
    }

    public double GroupMembersDrawerOffset
    {
        get => _groupMembersDrawerOffset;
        private set => SetProperty(ref _groupMembersDrawerOffset, value);
    }

    public bool IsGroupQrLoading
    {
        get => _isGroupQrLoading;
        private set
        {
            if (SetProperty(ref _isGroupQrLoading, value))
            {
                OnPropertyChanged(nameof(IsGroupQrContentVisible));
            }
        }
    }

    /// <summary>
    /// Content shows only once loading has finished and an image exists; both setters below
    /// re-announce this flag.
    /// </summary>
    public bool IsGroupQrContentVisible => !IsGroupQrLoading && GroupQrImage is not null;

    public Bitmap? GroupQrImage
    {
        get => _groupQrImage;
        private set
        {
            if (SetProperty(ref _groupQrImage, value))
            {
                OnPropertyChanged(nameof(IsGroupQrContentVisible));
            }
        }
    }

    public string GroupQrName
    {
        get => _groupQrName;
        private set => SetProperty(ref _groupQrName, value);
    }

    public string GroupQrAvatarUrl
    {
        get => _groupQrAvatarUrl;
        private set => SetProperty(ref _groupQrAvatarUrl, value);
    }

    public string GroupQrAvatarText
    {
        get => _groupQrAvatarText;
        private set => SetProperty(ref _groupQrAvatarText, value);
    }

    public string GroupQrDescriptionText
    {
        get => _groupQrDescriptionText;
        private set => SetProperty(ref _groupQrDescriptionText, value);
    }

    public string GroupQrDownloadFileName
    {
        get => _groupQrDownloadFileName;
        private set => SetProperty(ref _groupQrDownloadFileName, value);
    }

    /// <summary>
    /// Toggling loading refreshes the member list state and the search box flag, which both depend
    /// on it.
    /// </summary>
    public bool IsGroupMembersLoading
    {
        get => _isGroupMembersLoading;
        private set
        {
            if (SetProperty(ref _isGroupMembersLoading, value))
            {
                RefreshGroupMembersListState();
                OnPropertyChanged(nameof(IsGroupMembersSearchVisible));
            }
        }
    }

    public bool IsGroupMemberActionBusy
    {
        get => _isGroupMemberActionBusy;
        private set => SetProperty(ref _isGroupMemberActionBusy, value);
    }

    public double GroupMembersLoadProgress
    {
        get => _groupMembersLoadProgress;
        private set => SetProperty(ref _groupMembersLoadProgress, value);
    }

    public string GroupMembersLoadProgressText
    {
        get => _groupMembersLoadProgressText;
        private set => SetProperty(ref _groupMembersLoadProgressText, value);
    }

    /// <summary>
    /// Null is stored as empty, and the member filter is re-run only when the text actually
    /// changes.
    /// </summary>
    public string GroupMemberSearchText
    {
        get => _groupMemberSearchText;
        set
        {
            if (SetProperty(ref _groupMemberSearchText, value ?? string.Empty))
            {
                ApplyGroupMemberFilter();
            }
        }
    }

    /// <summary>
    /// Has-members and empty-state flags are exclusive while not loading and both false during a
    /// load.
    /// </summary>
    public bool HasGroupMembers => !IsGroupMembersLoading && FilteredChatGroupMembers.Count > 0;

    public bool IsGroupMembersEmptyVisible => !IsGroupMembersLoading && FilteredChatGroupMembers.Count == 0;

    public bool IsGroupMembersSearchVisible => !IsGroupMembersLoading;

    public string GroupMembersStatusText
    {
        get => _groupMembersStatusText;
        private set => SetProperty(ref _groupMembersStatusText, value);
    }

    /// <summary>
    /// Avatar URL prefers the loaded peer avatar and falls back to the conversation's own avatar.
    /// </summary>
    public string PeerDetailAvatarUrl => FirstNonEmpty(_chatPeerAvatarUrl, SelectedConversation?.AvatarUrl ?? string.Empty);

    /// <summary>
    /// With no loaded avatar text, initials are derived from the current display name.
    /// </summary>
    public string PeerDetailAvatarText => FirstNonEmpty(_chatPeerAvatarText, BuildAvatarText(ChatPeerDisplayName));

    public string PeerDetailDrawerTitle => SelectedConversation?.ChatType == 2 ? T("群聊资料") : T("好友资料");

    public string PeerDetailDisplayName => ChatPeerDisplayName;

    public string PeerDetailIdText => SelectedConversation?.TargetId ?? string.Empty;

    public string PeerDetailGroupIdText => string.IsNullOrWhiteSpace(PeerDetailIdText) ? string.Empty : T("群ID：") + PeerDetailIdText;

    /// <summary>
    /// The group QR entry needs a type 2 conversation and the group's QR setting enabled.
    /// </summary>
    public bool IsPeerDetailGroupQrVisible => SelectedConversation?.ChatType == 2 && _chatGroupEnableGroupQRCode;

    public bool CanViewAllGroupMembers => SelectedConversation?.ChatType == 2 && IsCurrentGroupManager;

    /// <summary>
    /// Managers can always add members; other members can only when the group allows member
    /// invites.
    /// </summary>
    public bool CanAddGroupMember => SelectedConversation?.ChatType == 2 && (IsCurrentGroupManager || _chatGroupAllowMemberInvite);

    public bool CanRemoveGroupMember => SelectedConversation?.ChatType == 2 && IsCurrentGroupManager;

    /// <summary>
    /// Outside groups this depends only on not being a system notice; in a group it waits until the
    /// friend-restriction setting has been loaded.
    /// </summary>
    public bool CanOpenMessageSenderProfile => !IsSelectedSystemNoticeConversation && (SelectedConversation?.ChatType != 2 || _chatGroupFriendRestrictionLoaded);

    /// <summary>
    /// Avatar editing is tied directly to roles 2 and 3, not to IsCurrentGroupManager.
    /// </summary>
    public bool CanEditGroupAvatar => SelectedConversation?.ChatType == 2 && _chatGroupRole is 2 or 3;

    public bool CanEditGroupDescription => SelectedConversation?.ChatType == 2 && IsCurrentGroupManager;

    public bool CanEditGroupNotice => SelectedConversation?.ChatType == 2 && IsCurrentGroupManager;

    public string PeerDetailUsernameText => FirstNonEmpty(_chatPeerUsername, "暂无");

    public string PeerDetailAccountText => SelectedConversation?.ChatType == 2 ? FirstNonEmpty(_chatGroupMemberCountText, "群聊") : (string.IsNullOrWhiteSpace(_chatPeerUsername) ? "@-" : "@" + _chatPeerUsername.Trim().TrimStart('@'));

    public bool IsPeerDetailFriendSectionVisible => SelectedConversation?.ChatType == 1;

    public bool IsPeerDetailGroupSectionVisible => SelectedConversation?.ChatType == 2;

    public bool IsPeerDetailStatusVisible => SelectedConversation?.ChatType == 1;

    public string PeerDetailStatusText => BuildPeerDetailStatusText(ChatPeerStatusText);

    /// <summary>
    /// Only an exact ordinal match on this one status label selects the online brushes; any other
    /// text, including differently cased or padded text, gets the offline ones.
    /// </summary>
    public IBrush PeerDetailStatusDotBrush => string.Equals(PeerDetailStatusText, "在线", StringComparison.Ordinal) ? OnlineDotBrush : OfflineDotBrush;

    public IBrush PeerDetailStatusCapsuleBrush => string.Equals(PeerDetailStatusText, "在线", StringComparison.Ordinal) ? OnlineCapsuleBrush : OfflineCapsuleBrush;

    public IBrush PeerDetailStatusForegroundBrush => string.Equals(PeerDetailStatusText, "在线", StringComparison.Ordinal) ? OnlineStatusTextBrush : OfflineStatusTextBrush;

    public string PeerDetailMetaText => string.IsNullOrWhiteSpace(ChatPeerMetaText) ? "暂无登录信息" : ChatPeerMetaText;

    public string PeerDetailRemarkText => FirstNonEmpty(_chatPeerRemark, "暂无备注");

    public string PeerDetailNicknameText => FirstNonEmpty(_chatPeerNickname, "暂无昵称");

    /// <summary>
    /// The nickname row appears only when both a remark and a nickname are present.
    /// </summary>
    public bool IsPeerDetailNicknameVisible => !string.IsNullOrWhiteSpace(_chatPeerRemark) && !string.IsNullOrWhiteSpace(_chatPeerNickname);

    public string PeerDetailMobileText => FirstNonEmpty(_chatPeerMobile, "-");

    public string PeerDetailGenderText => GenderPresentation.Text(_chatPeerGender, T);

    public string PeerDetailGenderIconText => GenderPresentation.Icon(_chatPeerGender);

    /// <summary>
    /// Gender 0 hides the badge; text, icon and brushes for other values come from
    /// GenderPresentation.
    /// </summary>
    public bool HasPeerDetailGender => _chatPeerGender != 0;

    public IBrush PeerDetailGenderBadgeBrush => GenderPresentation.BackgroundBrush(_chatPeerGender);
    public IBrush PeerDetailGenderIconBrush => GenderPresentation.ForegroundBrush(_chatPeerGender);

    public string PeerDetailSignatureText => FirstNonEmpty(_chatPeerBio, "暂无签名");

    public string PeerDetailTagsText => FirstNonEmpty(_chatPeerTagsText, "暂未设置标签");

    public string PeerDetailGroupOwnerIdText => FirstNonEmpty(_chatGroupOwnerId, "-");

    public string PeerDetailGroupTypeText => FirstNonEmpty(_chatGroupTypeText, "群聊");

    public string PeerDetailGroupRoleText => FirstNonEmpty(_chatGroupRoleText, "群成员");

    public string PeerDetailGroupMemberCountText => FirstNonEmpty(_chatGroupMemberCountText, "成员数未公开");

    /// <summary>
    /// Roles 3, 2 and 1 map to fixed texts; any other role uses the loaded role text, or the plain
    /// member text if that is blank.
    /// </summary>
    public string PeerDetailGroupManagementText => _chatGroupRole switch
    {
        3 => "我是群主",
        2 => "我是群管理",
        1 => "我是群成员",
        _ => FirstNonEmpty(_chatGroupRoleText, "我是群成员"),
    };

    public bool IsPeerDetailGroupManagementVisible => SelectedConversation?.ChatType == 2 && IsCurrentGroupManager;

    /// <summary>
    /// Type 2 selects one label and every other value the other label.
    /// </summary>
    public string PeerDetailGroupTypeSwitchText => _chatGroupType == 2 ? "私密群聊" : "公开群聊";

    public string PeerDetailGroupMemberLimitText => FirstNonEmpty(_chatGroupMemberLimitText, "人数上限未设置");

    public string PeerDetailGroupDescriptionText => FirstNonEmpty(_chatGroupDescription, "暂无群简介");

    /// <summary>
    /// Entering or leaving edit mode re-announces the display and edit-button flags that derive
    /// from it.
    /// </summary>
    public bool IsGroupDescriptionEditing
    {
        get => _isGroupDescriptionEditing;
        private set
        {
            if (SetProperty(ref _isGroupDescriptionEditing, value))
            {
                OnPropertyChanged(nameof(IsGroupDescriptionDisplayVisible));
                OnPropertyChanged(nameof(IsGroupDescriptionEditButtonVisible));
            }
        }
    }

    public bool IsGroupDescriptionDisplayVisible => !IsGroupDescriptionEditing;

    /// <summary>
    /// The edit button needs both edit permission and the display (not editing) state.
    /// </summary>
    public bool IsGroupDescriptionEditButtonVisible => CanEditGroupDescription && IsGroupDescriptionDisplayVisible;

    public bool IsGroupDescriptionSaving
    {
        get => _isGroupDescriptionSaving;
        private set => SetProperty(ref _isGroupDescriptionSaving, value);
    }

    public string GroupDescriptionEditText
    {
        get => _groupDescriptionEditText;
        set => SetProperty(ref _groupDescriptionEditText, value ?? string.Empty);
    }

    public string PeerDetailGroupNoticeText => FirstNonEmpty(_chatGroupNotice, "暂无群公告");

    /// <summary>
    /// The notice banner needs a type 2 conversation and a non-blank notice.
    /// </summary>
    public bool IsGroupNoticeBannerVisible => SelectedConversation?.ChatType == 2 && !string.IsNullOrWhiteSpace(_chatGroupNotice);

    public string ChatGroupNoticeText => _chatGroupNotice.Trim();

    /// <summary>
    /// The ticker shows the notice flattened by NormalizeSingleLineText, while ChatGroupNoticeText
    /// keeps it only trimmed.
    /// </summary>
    public string ChatGroupNoticeTickerText => NormalizeSingleLineText(_chatGroupNotice);

    public bool IsGroupNoticeDialogVisible
    {
        get => _isGroupNoticeDialogVisible;
        private set => SetProperty(ref _isGroupNoticeDialogVisible, value);
    }

    /// <summary>
    /// Entering or leaving notice edit mode re-announces the display and edit-button flags that
    /// derive from it.
    /// </summary>
    public bool IsGroupNoticeEditing
    {
        get => _isGroupNoticeEditing;
        private set
        {
            if (SetProperty(ref _isGroupNoticeEditing, value))
            {
                OnPropertyChanged(nameof(IsGroupNoticeDisplayVisible));
                OnPropertyChanged(nameof(IsGroupNoticeEditButtonVisible));
            }
        }
    }

    public bool IsGroupNoticeDisplayVisible => !IsGroupNoticeEditing;

    public bool IsGroupNoticeEditButtonVisible => CanEditGroupNotice && IsGroupNoticeDisplayVisible;

    public bool IsGroupNoticeSaving
    {
        get => _isGroupNoticeSaving;
        private set => SetProperty(ref _isGroupNoticeSaving, value);
    }

    public string GroupNoticeEditText
    {
        get => _groupNoticeEditText;
        set => SetProperty(ref _groupNoticeEditText, value ?? string.Empty);
    }

    public string PeerDetailGroupStatusText => FirstNonEmpty(_chatGroupStatusText, "正常");

    public string PeerDetailGroupUpdatedAtText => FirstNonEmpty(_chatGroupUpdatedAtText, "-");

    public string PeerDetailGroupPreviewMembersText => FirstNonEmpty(_chatGroupPreviewMembersText, "暂无可展示成员");

    /// <summary>
    /// Role 3 gets the dissolve label; every other role gets the leave label.
    /// </summary>
    public string GroupLeaveOrDissolveText => _chatGroupRole == 3 ? "解散此群" : "退出此群";

    /// <summary>
    /// The getter reports type 2; the setter only starts ChangeGroupTypeAsync and discards the
    /// task, leaving _chatGroupType to that method.
    /// </summary>
    public bool PeerDetailGroupIsPrivate
    {
        get => _chatGroupType == 2;
        set => _ = ChangeGroupTypeAsync(value);
    }

    /// <summary>
    /// Each toggle below passes its property name, current field value, requested value, a delegate
    /// that writes the field, and a builder for the request body; the setter itself never writes
    /// the field, so the getter keeps the old value until ChangeGroupBooleanSettingAsync calls the
    /// assign delegate.
    /// </summary>
    public bool PeerDetailGroupJoinRequiresApproval
    {
        get => _chatGroupJoinRequiresApproval;
        // The body member name differs from the property name here; requireAgree carries the
        // approval flag.
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupJoinRequiresApproval),
            _chatGroupJoinRequiresApproval,
            value,
            enabled => _chatGroupJoinRequiresApproval = enabled,
            enabled => new { requireAgree = enabled });
    }

    /// <summary>
    /// Same pattern as above; the request body carries allMuted.
    /// </summary>
    public bool PeerDetailGroupAllMuted
    {
        get => _chatGroupAllMuted;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupAllMuted),
            _chatGroupAllMuted,
            value,
            enabled => _chatGroupAllMuted = enabled,
            enabled => new { allMuted = enabled });
    }

    /// <summary>
    /// Same pattern; the loaded value also feeds CanAddGroupMember above.
    /// </summary>
    public bool PeerDetailGroupAllowMemberInvite
    {
        get => _chatGroupAllowMemberInvite;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupAllowMemberInvite),
            _chatGroupAllowMemberInvite,
            value,
            enabled => _chatGroupAllowMemberInvite = enabled,
            enabled => new { allowMemberInvite = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries forbidMemberAddFriend.
    /// </summary>
    public bool PeerDetailGroupForbidMemberAddFriend
    {
        get => _chatGroupForbidMemberAddFriend;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupForbidMemberAddFriend),
            _chatGroupForbidMemberAddFriend,
            value,
            enabled => _chatGroupForbidMemberAddFriend = enabled,
            enabled => new { forbidMemberAddFriend = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries allowMemberRevoke.
    /// </summary>
    public bool PeerDetailGroupAllowMemberRevoke
    {
        get => _chatGroupAllowMemberRevoke;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupAllowMemberRevoke),
            _chatGroupAllowMemberRevoke,
            value,
            enabled => _chatGroupAllowMemberRevoke = enabled,
            enabled => new { allowMemberRevoke = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries forbidLinks.
    /// </summary>
    public bool PeerDetailGroupForbidLinks
    {
        get => _chatGroupForbidLinks;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupForbidLinks),
            _chatGroupForbidLinks,
            value,
            enabled => _chatGroupForbidLinks = enabled,
            enabled => new { forbidLinks = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries screenshotNoticeEnabled.
    /// </summary>
    public bool PeerDetailGroupScreenshotNoticeEnabled
    {
        get => _chatGroupScreenshotNoticeEnabled;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupScreenshotNoticeEnabled),
            _chatGroupScreenshotNoticeEnabled,
            value,
            enabled => _chatGroupScreenshotNoticeEnabled = enabled,
            enabled => new { screenshotNoticeEnabled = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries showMemberCount.
    /// </summary>
    public bool PeerDetailGroupShowMemberCount
    {
        get => _chatGroupShowMemberCount;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupShowMemberCount),
            _chatGroupShowMemberCount,
            value,
            enabled => _chatGroupShowMemberCount = enabled,
            enabled => new { showMemberCount = enabled });
    }

    /// <summary>
    /// Same pattern; the same field gates IsPeerDetailGroupQrVisible above.
    /// </summary>
    public bool PeerDetailGroupEnableGroupQRCode
    {
        get => _chatGroupEnableGroupQRCode;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupEnableGroupQRCode),
            _chatGroupEnableGroupQRCode,
            value,
            enabled => _chatGroupEnableGroupQRCode = enabled,
            enabled => new { enableGroupQRCode = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries newMemberHistoryEnabled.
    /// </summary>
    public bool PeerDetailGroupNewMemberHistoryEnabled
    {
        get => _chatGroupNewMemberHistoryEnabled;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupNewMemberHistoryEnabled),
            _chatGroupNewMemberHistoryEnabled,
            value,
            enabled => _chatGroupNewMemberHistoryEnabled = enabled,
            enabled => new { newMemberHistoryEnabled = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries ownerAdminInviteTipEnabled.
    /// </summary>
    public bool PeerDetailGroupOwnerAdminInviteTipEnabled
    {
        get => _chatGroupOwnerAdminInviteTipEnabled;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupOwnerAdminInviteTipEnabled),
            _chatGroupOwnerAdminInviteTipEnabled,
            value,
            enabled => _chatGroupOwnerAdminInviteTipEnabled = enabled,
            enabled => new { ownerAdminInviteTipEnabled = enabled });
    }

    /// <summary>
    /// Same pattern; the request body carries ownerAdminRemoveTipHiddenEnabled.
    /// </summary>
    public bool PeerDetailGroupOwnerAdminRemoveTipHiddenEnabled
    {
        get => _chatGroupOwnerAdminRemoveTipHiddenEnabled;
        set => _ = ChangeGroupBooleanSettingAsync(
            nameof(PeerDetailGroupOwnerAdminRemoveTipHiddenEnabled),
            _chatGroupOwnerAdminRemoveTipHiddenEnabled,
            value,
            enabled => _chatGroupOwnerAdminRemoveTipHiddenEnabled = enabled,
            enabled => new { ownerAdminRemoveTipHiddenEnabled = enabled });
    }
}
