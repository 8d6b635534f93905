/*
 * Exposes the shell's bindable state: the user's profile, the endpoint settings dialog and node
 * switching, the connection status capsule, the list and command surfaces, whether the message
 * composer accepts input, and the state of the personal transfer dialog. Stored properties write
 * through SetProperty. Only when the value really changes do they raise notifications for the
 * computed properties that depend on them and re-query the related commands' CanExecute. Computed
 * properties read private state such as _activeEndpoint, _shellTopConnectionState and _listSync on
 * every get. Code that changes those fields must raise notifications for them, or bound views keep
 * showing stale values.
 */
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using AnimatedImage;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;
using QuadaLio.Infrastructure.Wallet;
using VlcMediaPlayer = LibVLCSharp.Shared.MediaPlayer;
using MediaPlayerState = LibVLCSharp.Shared.VLCState;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Read straight from _session on every get, with no backing field. No change notification is
    /// raised for it in this part of the class.
    /// </summary>
    public string SessionToken => _session.Token;

    public string DisplayName
    {
        get => _displayName;
        private set => SetProperty(ref _displayName, value);
    }

    public string AccountSummary
    {
        get => _accountSummary;
        // SetProperty returns false for an equal value, so ShellTopAccountText is re-announced
        // only on a real change.
        private set
        {
            if (SetProperty(ref _accountSummary, value))
            {
                OnPropertyChanged(nameof(ShellTopAccountText));
            }
        }
    }

    public string UserAvatarUrl
    {
        get => _userAvatarUrl;
        private set => SetProperty(ref _userAvatarUrl, value);
    }

    public string UserAvatarText
    {
        get => _userAvatarText;
        private set => SetProperty(ref _userAvatarText, value);
    }

    public string EndpointButtonText => T("入口设置");

    public string EndpointEntryUrl
    {
        get => _endpointEntryUrl;
        // A changed entry URL also re-announces EndpointSummaryText, so bindings re-read the
        // summary whenever the entry is replaced.
        private set
        {
            if (SetProperty(ref _endpointEntryUrl, value))
            {
                OnPropertyChanged(nameof(EndpointSummaryText));
            }
        }
    }

    /// <summary>
    /// Has a public setter, unlike EndpointEntryUrl, so the dialog's input can write it two-way. It
    /// is kept apart from the saved entry URL.
    /// </summary>
    public string EndpointDialogUrl
    {
        get => _endpointDialogUrl;
        set => SetProperty(ref _endpointDialogUrl, value);
    }

    /// <summary>
    /// The `== true` turns a null _activeEndpoint into the default label. The endpoint's display
    /// name appears only when an endpoint object exists and reports at least one endpoint.
    /// </summary>
    public string EndpointSummaryText => _activeEndpoint?.HasAnyEndpoint == true
        ? $"{T("入口")}：{_activeEndpoint.DisplayName}"
        : T("默认入口");

    /// <summary>
    /// Recomputed on every read from ResolveCurrentEndpointDisplayName. Callers that change the
    /// current node must raise this property themselves.
    /// </summary>
    public string CurrentEndpointNodeText => $"{T("当前节点")}：{ResolveCurrentEndpointDisplayName()}";

    /// <summary>
    /// Falls back to the session's API base URL when there is no active endpoint or it holds none.
    /// For example, with _activeEndpoint null the session's value is shown.
    /// </summary>
    public string EndpointApiBaseUrlText => _activeEndpoint is null || !_activeEndpoint.HasAnyEndpoint
        ? _session.ApiBaseUrl
        : _activeEndpoint.ApiBaseUrl;

    /// <summary>
    /// Three cases fall back to the automatic-selection label: no endpoint object, an endpoint with
    /// nothing configured, or a TcpBaseUrl that is null, empty or whitespace only.
    /// </summary>
    public string EndpointTcpBaseUrlText => _activeEndpoint is null
        || !_activeEndpoint.HasAnyEndpoint
        || string.IsNullOrWhiteSpace(_activeEndpoint.TcpBaseUrl)
        ? T("自动选择")
        : _activeEndpoint.TcpBaseUrl;

    public string EndpointStatusText
    {
        get => _endpointStatusText;
        private set => SetProperty(ref _endpointStatusText, value);
    }

    public bool IsEndpointSettingsOpen
    {
        get => _isEndpointSettingsOpen;
        private set => SetProperty(ref _isEndpointSettingsOpen, value);
    }

    public bool IsResolvingEndpoint
    {
        get => _isResolvingEndpoint;
        // On a change this refreshes the button caption and the aggregate busy flag. It then
        // re-queries five endpoint commands, so their buttons re-check CanExecute the moment
        // detection starts or ends.
        private set
        {
            if (SetProperty(ref _isResolvingEndpoint, value))
            {
                OnPropertyChanged(nameof(ApplyEndpointButtonText));
                OnPropertyChanged(nameof(IsEndpointNodeBusy));
                ApplyEndpointSettingsCommand.NotifyCanExecuteChanged();
                CloseEndpointSettingsCommand.NotifyCanExecuteChanged();
                SwitchEndpointCommand.NotifyCanExecuteChanged();
                OpenEndpointNodeListCommand.NotifyCanExecuteChanged();
                SelectEndpointNodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string ApplyEndpointButtonText => IsResolvingEndpoint ? T("正在检测...") : T("保存并检测");

    /// <summary>
    /// Same pattern as IsResolvingEndpoint, but the set of re-queried commands differs:
    /// CloseEndpointSettingsCommand is not among them here.
    /// </summary>
    public bool IsSwitchingEndpoint
    {
        get => _isSwitchingEndpoint;
        private set
        {
            if (SetProperty(ref _isSwitchingEndpoint, value))
            {
                OnPropertyChanged(nameof(SwitchEndpointButtonText));
                OnPropertyChanged(nameof(IsEndpointNodeBusy));
                SwitchEndpointCommand.NotifyCanExecuteChanged();
                OpenEndpointNodeListCommand.NotifyCanExecuteChanged();
                SelectEndpointNodeCommand.NotifyCanExecuteChanged();
                ApplyEndpointSettingsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string SwitchEndpointButtonText => IsSwitchingEndpoint ? T("切换中") : T("切换节点");

    public bool IsAutoSwitchingEndpoint
    {
        get => _isAutoSwitchingEndpoint;
        // Besides the busy flag and commands, a change here re-announces
        // IsEndpointMaintenanceOverlayVisible, which depends on this flag.
        private set
        {
            if (SetProperty(ref _isAutoSwitchingEndpoint, value))
            {
                OnPropertyChanged(nameof(IsEndpointMaintenanceOverlayVisible));
                OnPropertyChanged(nameof(IsEndpointNodeBusy));
                CloseEndpointSettingsCommand.NotifyCanExecuteChanged();
                ApplyEndpointSettingsCommand.NotifyCanExecuteChanged();
                SwitchEndpointCommand.NotifyCanExecuteChanged();
                OpenEndpointNodeListCommand.NotifyCanExecuteChanged();
                SelectEndpointNodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Visible while an automatic switch runs or while the top connection state is Retrying. Only
    /// IsAutoSwitchingEndpoint's setter raises it here, so code that changes
    /// _shellTopConnectionState has to raise it separately.
    /// </summary>
    public bool IsEndpointMaintenanceOverlayVisible =>
        IsAutoSwitchingEndpoint || _shellTopConnectionState == ShellTopConnectionState.Retrying;

    /// <summary>
    /// Public setter so the view can close the node list through a two-way binding.
    /// </summary>
    public bool IsEndpointNodeListOpen
    {
        get => _isEndpointNodeListOpen;
        set => SetProperty(ref _isEndpointNodeListOpen, value);
    }

    public bool IsLoadingEndpointNodes
    {
        get => _isLoadingEndpointNodes;
        // Loading nodes affects only the list button caption and the two node-list commands, plus
        // the aggregate busy flag.
        private set
        {
            if (SetProperty(ref _isLoadingEndpointNodes, value))
            {
                OnPropertyChanged(nameof(IsEndpointNodeBusy));
                OnPropertyChanged(nameof(EndpointNodeListButtonText));
                OpenEndpointNodeListCommand.NotifyCanExecuteChanged();
                SelectEndpointNodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public bool IsSelectingEndpointNode
    {
        get => _isSelectingEndpointNode;
        private set
        {
            if (SetProperty(ref _isSelectingEndpointNode, value))
            {
                OnPropertyChanged(nameof(IsEndpointNodeBusy));
                OpenEndpointNodeListCommand.NotifyCanExecuteChanged();
                SelectEndpointNodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// True when any of the five flags is set. Each of those setters raises this property on
    /// change, so it stays in step without its own field.
    /// </summary>
    public bool IsEndpointNodeBusy => IsLoadingEndpointNodes || IsSelectingEndpointNode || IsResolvingEndpoint || IsSwitchingEndpoint || IsAutoSwitchingEndpoint;

    public string EndpointNodeStatusText
    {
        get => _endpointNodeStatusText;
        private set => SetProperty(ref _endpointNodeStatusText, value);
    }

    public string EndpointNodeListButtonText => IsLoadingEndpointNodes ? T("检测中") : T("节点列表");

    /// <summary>
    /// Online is refined by list sync. A failed session recovery is tested before receiving
    /// sessions, so it wins when both hold. The `== true` checks make a null _listSync count as
    /// neither. Retrying and Offline share the not-connected text, and any other state falls to the
    /// connecting text.
    /// </summary>
    public string ShellTopConnectionStatusText =>
        _shellTopConnectionState switch
        {
            ShellTopConnectionState.Online when _listSync?.SessionRecoveryFailed == true => T("未连接"),
            ShellTopConnectionState.Online when _listSync?.IsReceivingSessions == true => T("接收中"),
            ShellTopConnectionState.Online => T("在线"),
            ShellTopConnectionState.Retrying => T("未连接"),
            ShellTopConnectionState.Offline => T("未连接"),
            _ => T("连接中")
        };

    /// <summary>
    /// The plain title is used only when online with sync neither receiving nor failed. Otherwise
    /// the status text is appended in full-width parentheses. For example, Online while receiving
    /// yields the title followed by the receiving label.
    /// </summary>
    public string ConversationListTitleText =>
        _shellTopConnectionState != ShellTopConnectionState.Online
        || _listSync?.IsReceivingSessions == true
        || _listSync?.SessionRecoveryFailed == true
            ? T("消息") + "（" + ShellTopConnectionStatusText + "）"
            : T("消息");

    /// <summary>
    /// This brush and the three below map the same connection state onto a matching set of brushes.
    /// Every state not listed, including the initial one, falls to the connecting set, which keeps
    /// background, border, dot and text consistent.
    /// </summary>
    public IBrush ShellTopConnectionBackgroundBrush =>
        _shellTopConnectionState switch
        {
            ShellTopConnectionState.Online => OnlineCapsuleBrush,
            ShellTopConnectionState.Retrying => RetryingCapsuleBrush,
            ShellTopConnectionState.Offline => OfflineCapsuleBrush,
            _ => ConnectingCapsuleBrush
        };

    public IBrush ShellTopConnectionBorderBrush =>
        _shellTopConnectionState switch
        {
            ShellTopConnectionState.Online => OnlineCapsuleBorderBrush,
            ShellTopConnectionState.Retrying => RetryingCapsuleBorderBrush,
            ShellTopConnectionState.Offline => OfflineCapsuleBorderBrush,
            _ => ConnectingCapsuleBorderBrush
        };

    public IBrush ShellTopConnectionDotBrush =>
        _shellTopConnectionState switch
        {
            ShellTopConnectionState.Online => OnlineDotBrush,
            ShellTopConnectionState.Retrying => RetryingDotBrush,
            ShellTopConnectionState.Offline => OfflineDotBrush,
            _ => ConnectingDotBrush
        };

    public IBrush ShellTopConnectionForegroundBrush =>
        _shellTopConnectionState switch
        {
            ShellTopConnectionState.Online => OnlineStatusTextBrush,
            ShellTopConnectionState.Retrying => RetryingStatusTextBrush,
            ShellTopConnectionState.Offline => OfflineStatusTextBrush,
            _ => ConnectingStatusTextBrush
        };

    /// <summary>
    /// These collections are get-only auto-properties, so they can be assigned only in the
    /// constructor or an initializer. Views follow them through ObservableCollection change events,
    /// not through reassignment.
    /// </summary>
    public ObservableCollection<MenuItemViewModel> MenuItems { get; }
    public ObservableCollection<MenuItemViewModel> NavigationTopItems { get; }
    public ObservableCollection<MenuItemViewModel> NavigationMainItems { get; }
    public ObservableCollection<MenuItemViewModel> NavigationBottomItems { get; }
    public MenuItemViewModel SessionGroupsMenuItem { get; }
    public ObservableCollection<ConversationItemViewModel> Conversations { get; }
    public ObservableCollection<ContactTabViewModel> ContactTabs { get; }
    public ObservableCollection<ContactFriendItemViewModel> ContactFriends { get; }
    public ObservableCollection<ContactFriendItemViewModel> FilteredContactFriends { get; }
    public ObservableCollection<ContactGroupItemViewModel> ContactGroups { get; }
    public ObservableCollection<ContactGroupItemViewModel> FilteredContactGroups { get; }
    public ObservableCollection<ContactApplicationItemViewModel> ContactApplications { get; }
    public ObservableCollection<ContactApplicationItemViewModel> FilteredContactApplications { get; }
    public ObservableCollection<ContactTagItemViewModel> ContactTags { get; }
    public ObservableCollection<ContactTagItemViewModel> FilteredContactTags { get; }
    public ObservableCollection<ContactFriendItemViewModel> ContactTagFriends { get; }
    public ObservableCollection<ContactFriendItemViewModel> FilteredContactTagFriends { get; }
    public ObservableCollection<FriendSearchResultItemViewModel> FriendSearchResults { get; }
    public ObservableCollection<CreateGroupMemberItemViewModel> CreateGroupMembers { get; }
    public ObservableCollection<CreateGroupMemberItemViewModel> FilteredCreateGroupMembers { get; }
    /// <summary>
    /// Unlike the other collections, Messages has a private setter, so it can be swapped for a new
    /// instance. An auto-property setter raises nothing, so any swap needs an explicit notification
    /// for bindings to follow it.
    /// </summary>
    public ObservableCollection<ChatMessageItemViewModel> Messages { get; private set; }
    public ObservableCollection<GroupPreviewSlotViewModel> ChatGroupPreviewSlots { get; }
    public ObservableCollection<GroupMemberItemViewModel> ChatGroupMembers { get; }
    public ObservableCollection<GroupMemberItemViewModel> FilteredChatGroupMembers { get; }
    public ObservableCollection<ComposerExpressionItemViewModel> CommonEmojiItems { get; }
    public ObservableCollection<ComposerExpressionItemViewModel> BuiltInEmojiItems { get; }
    public ObservableCollection<ComposerExpressionItemViewModel> MyExpressionItems { get; }
    public ObservableCollection<StickerPackTabItemViewModel> StickerPacks { get; }
    public ObservableCollection<ComposerExpressionItemViewModel> SelectedStickerPackItems { get; }
    public ObservableCollection<EndpointNodeItemViewModel> EndpointNodes { get; }
    /// <summary>
    /// Get-only command properties, fixed once constructed. Commands whose availability depends on
    /// busy flags are re-queried by those flags' setters above.
    /// </summary>
    public AsyncRelayCommand LogoutCommand { get; }
    public RelayCommand OpenVirtualInstanceCommand { get; }
    public RelayCommand OpenEndpointSettingsCommand { get; }
    public RelayCommand CloseEndpointSettingsCommand { get; }
    public AsyncRelayCommand ApplyEndpointSettingsCommand { get; }
    public AsyncRelayCommand SwitchEndpointCommand { get; }
    public AsyncRelayCommand OpenEndpointNodeListCommand { get; }
    public RelayCommand SelectEndpointNodeCommand { get; }
    public RelayCommand OpenPeerDetailDrawerCommand { get; }
    public RelayCommand ClosePeerDetailDrawerCommand { get; }
    public RelayCommand StartPeerRemarkEditCommand { get; }
    public RelayCommand SavePeerRemarkCommand { get; }
    public RelayCommand StartPeerTagsEditCommand { get; }
    public RelayCommand SavePeerTagsCommand { get; }
    public RelayCommand CancelPeerTagsEditCommand { get; }
    public RelayCommand StartGroupDescriptionEditCommand { get; }
    public RelayCommand SaveGroupDescriptionCommand { get; }
    public RelayCommand CancelGroupDescriptionEditCommand { get; }
    public RelayCommand StartGroupNoticeEditCommand { get; }
    public RelayCommand SaveGroupNoticeCommand { get; }
    public RelayCommand CancelGroupNoticeEditCommand { get; }
    public RelayCommand OpenGroupNoticeDialogCommand { get; }
    public RelayCommand CloseGroupNoticeDialogCommand { get; }
    public RelayCommand ClearChatHistoryCommand { get; }
    public RelayCommand DeleteFriendCommand { get; }
    public RelayCommand LeaveOrDissolveGroupCommand { get; }
    public RelayCommand OpenGroupQrCodeCommand { get; }
    public RelayCommand CloseGroupQrCodeDrawerCommand { get; }
    public RelayCommand OpenGroupMembersDrawerCommand { get; }
    public RelayCommand CloseGroupMembersDrawerCommand { get; }
    public RelayCommand GroupPreviewSlotCommand { get; }
    public RelayCommand CloseAddGroupMembersDrawerCommand { get; }
    public RelayCommand ToggleAddGroupMemberCommand { get; }
    public RelayCommand SelectAllAddGroupMembersCommand { get; }
    public RelayCommand InvertAddGroupMembersCommand { get; }
    public RelayCommand SubmitAddGroupMembersCommand { get; }
    public RelayCommand CloseRemoveGroupMembersDrawerCommand { get; }
    public RelayCommand ToggleRemoveGroupMemberCommand { get; }
    public RelayCommand SelectAllRemoveGroupMembersCommand { get; }
    public RelayCommand InvertRemoveGroupMembersCommand { get; }
    public RelayCommand SubmitRemoveGroupMembersCommand { get; }
    public RelayCommand OpenGroupManagementDrawerCommand { get; }
    public RelayCommand CloseGroupManagementDrawerCommand { get; }
    public AsyncRelayCommand ConfirmDialogConfirmCommand { get; }
    public RelayCommand ConfirmDialogCancelCommand { get; }
    public RelayCommand ToggleExpressionPanelCommand { get; }
    public RelayCommand SelectExpressionSectionCommand { get; }
    public RelayCommand UseExpressionItemCommand { get; }
    public RelayCommand CancelMediaUploadCommand { get; }
    public RelayCommand CancelComposerQuoteCommand { get; }
    public RelayCommand OpenQuotedMessageCommand { get; }
    public RelayCommand ToggleMessageReactionFromBubbleCommand { get; }
    public RelayCommand OpenMessageSenderProfileCommand { get; }
    public RelayCommand OpenPersonalCardProfileCommand { get; }
    public RelayCommand CloseMemberProfileDialogCommand { get; }
    public RelayCommand MemberProfileSendMessageCommand { get; }
    public RelayCommand MemberProfileDeleteFriendCommand { get; }
    public RelayCommand MemberProfileAddFriendCommand { get; }
    public RelayCommand DownloadSelectedStickerPackCommand { get; }
    public AsyncRelayCommand RefreshConversationsCommand { get; }
    public RelayCommand SelectConversationFilterCommand { get; }
    public RelayCommand SelectNavigationMenuCommand { get; }
    public AsyncRelayCommand RefreshSessionGroupsCommand { get; }
    public RelayCommand ToggleSessionGroupExpansionCommand { get; }
    public RelayCommand ToggleSessionGroupNavigationCommand { get; }
    public RelayCommand OpenSessionGroupFromNavigationCommand { get; }
    public RelayCommand OpenCreateSessionGroupDialogCommand { get; }
    public RelayCommand OpenRenameSessionGroupDialogCommand { get; }
    public RelayCommand DeleteSessionGroupCommand { get; }
    public RelayCommand CloseSessionGroupDialogCommand { get; }
    public AsyncRelayCommand SubmitSessionGroupDialogCommand { get; }
    public RelayCommand OpenSessionGroupConversationCommand { get; }
    public AsyncRelayCommand RefreshContactsCommand { get; }
    public AsyncRelayCommand RefreshMyProfileCommand { get; }
    public RelayCommand StartMyProfileEditCommand { get; }
    public RelayCommand CancelMyProfileEditCommand { get; }
    public RelayCommand SaveMyProfileCommand { get; }
    public RelayCommand StartMyProfileNicknameEditCommand { get; }
    public RelayCommand SaveMyProfileNicknameCommand { get; }
    public RelayCommand CancelMyProfileNicknameEditCommand { get; }
    public RelayCommand StartMyProfileBioEditCommand { get; }
    public RelayCommand SaveMyProfileBioCommand { get; }
    public RelayCommand CancelMyProfileBioEditCommand { get; }
    public RelayCommand OpenMyProfileQrDrawerCommand { get; }
    public RelayCommand CloseMyProfileQrDrawerCommand { get; }
    public RelayCommand ContactAddCommand { get; }
    public RelayCommand OpenAddFriendDialogCommand { get; }
    public RelayCommand CloseAddFriendDialogCommand { get; }
    public RelayCommand ShowCreateGroupPlaceholderCommand { get; }
    public RelayCommand OpenCreateGroupDialogCommand { get; }
    public RelayCommand CloseCreateGroupDialogCommand { get; }
    public RelayCommand ToggleCreateGroupMemberCommand { get; }
    public RelayCommand SelectAllCreateGroupMembersCommand { get; }
    public RelayCommand InvertCreateGroupMembersCommand { get; }
    public RelayCommand SubmitCreateGroupCommand { get; }
    public RelayCommand RequestFriendApplicationCommand { get; }
    public RelayCommand SubmitFriendApplicationCommand { get; }
    public RelayCommand CancelFriendApplicationCommand { get; }
    public RelayCommand SelectContactTabCommand { get; }
    public RelayCommand ApproveFriendApplicationCommand { get; }
    public RelayCommand RejectFriendApplicationCommand { get; }
    public RelayCommand StartContactFriendChatCommand { get; }
    public RelayCommand DeleteContactFriendCommand { get; }
    public RelayCommand StartContactGroupChatCommand { get; }
    /// <summary>
    /// With an active channel composer, reads and writes go to its Draft and _composerText is left
    /// as it was. None of the emoji or brush notifications are raised on that path.
    /// </summary>
    public string ComposerText
    {
        get => ActiveChannelComposer?.Draft ?? _composerText;
        set
        {
            var channelComposer = ActiveChannelComposer;
            if (channelComposer is not null)
            {
                channelComposer.Draft = value;
                return;
            }

            // On the local path, a real change first prunes the mention drafts against the new
            // text. It then re-announces the emoji preview and the input brushes that depend on
            // the text.
            if (SetProperty(ref _composerText, value))
            {
                PruneComposerMentionDrafts(_composerText);
                OnPropertyChanged(nameof(HasComposerEmoji));
                OnPropertyChanged(nameof(IsComposerEmojiPreviewVisible));
                OnPropertyChanged(nameof(ComposerInputForeground));
                OnPropertyChanged(nameof(ComposerInputCaretBrush));
            }
        }
    }

    /// <summary>
    /// Applies only to group chats (ChatType 2) with a recorded mute deadline still in the future,
    /// and never to the current group manager. For example, a deadline one minute ahead yields true
    /// and one a minute past yields false. The value is evaluated on each read and is not stored.
    /// </summary>
    private bool IsCurrentUserSendMutedInGroup =>
        SelectedConversation?.ChatType == 2
        && _chatGroupMySendMutedUntil is { } mutedUntil
        && mutedUntil.ToLocalTime() > DateTimeOffset.Now
        && !IsCurrentGroupManager;

    /// <summary>
    /// A group counts as muted for the user when everyone is muted or the user is personally muted.
    /// Managers are exempt from both.
    /// </summary>
    private bool IsGroupMutedForCurrentUser =>
        SelectedConversation?.ChatType == 2
        && !IsCurrentGroupManager
        && (_chatGroupAllMuted || IsCurrentUserSendMutedInGroup);

    /// <summary>
    /// Every condition must hold. The chat must not be a system notice, a channel composer (if any)
    /// must be able to publish, the user must not be muted, and in the AI assistant conversation
    /// the assistant must be enabled and idle.
    /// </summary>
    public bool IsComposerInputEnabled =>
        !IsSelectedSystemNoticeConversation
        && (ActiveChannelComposer is null || ActiveChannelComposer.CanPublish)
        && !IsGroupMutedForCurrentUser
        && (!IsAIAssistantConversation || (_aiAssistantEnabled && !_aiAssistantGenerating));

    public bool IsComposerInputDisabled => !IsComposerInputEnabled;

    /// <summary>
    /// When input is enabled, a channel composer supplies its own placeholder, or a retry hint if a
    /// publish is pending. When disabled, the reason is picked in this order: AI assistant, system
    /// notice, personal mute. Any other disabled case shows the all-muted text.
    /// </summary>
    public string ComposerWatermark => IsComposerInputEnabled
        ? ActiveChannelComposer is { } channelComposer
            ? T(channelComposer.HasPendingPublish ? "按 Enter 重试发送" : channelComposer.ComposerPlaceholder)
            : T(IsAIAssistantConversation ? "向 AI 智能助手提问" : "输入消息，按 Enter 发送")
        : IsAIAssistantConversation
            ? T(_aiAssistantGenerating ? "AI 正在回答，请稍候" : "AI服务暂未开放")
            : IsSelectedSystemNoticeConversation
                ? T("系统通知仅供查看，不支持回复")
                : IsCurrentUserSendMutedInGroup
                    ? T("你已被禁言，暂时无法发言")
                    : T("全员禁言中，仅群主和管理员可发言");
    /// <summary>
    /// Checks ComposerText, so it sees the channel draft when a channel composer is active.
    /// </summary>
    public bool HasComposerEmoji => EmojiTextView.ContainsEmojiToken(ComposerText);
    /// <summary>
    /// The emoji preview needs all three conditions: an emoji token in the text, no active text
    /// selection, and enabled input.
    /// </summary>
    public bool IsComposerEmojiPreviewVisible => HasComposerEmoji && !IsComposerTextSelectionActive && IsComposerInputEnabled;

    public bool IsComposerTextSelectionActive
    {
        get => _isComposerTextSelectionActive;
        // Selecting text hides the emoji preview. That in turn switches the input text and caret
        // back to visible brushes, so those properties are re-announced too.
        private set
        {
            if (SetProperty(ref _isComposerTextSelectionActive, value))
            {
                OnPropertyChanged(nameof(IsComposerEmojiPreviewVisible));
                OnPropertyChanged(nameof(ComposerInputForeground));
                OnPropertyChanged(nameof(ComposerInputCaretBrush));
            }
        }
    }

    /// <summary>
    /// When the preview is shown, the real text and caret are made transparent so only the preview
    /// is visible. Disabled input always uses the normal brushes.
    /// </summary>
    public IBrush ComposerInputForeground => !IsComposerInputEnabled || !IsComposerEmojiPreviewVisible
        ? ComposerTextBrush
        : ComposerTransparentBrush;
    public IBrush ComposerInputCaretBrush => !IsComposerInputEnabled || !IsComposerEmojiPreviewVisible
        ? ComposerCaretBrush
        : ComposerTransparentBrush;

    public bool IsConversationLoading
    {
        get => _isConversationLoading;
        // A real change runs RefreshConversationState and re-queries the refresh command, so the
        // refresh button reflects the loading state.
        private set
        {
            if (SetProperty(ref _isConversationLoading, value))
            {
                RefreshConversationState();
                RefreshConversationsCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Returns true when the text is within TextMessagePolicy's limit. Otherwise it shows a toast
    /// and returns false without touching the composer text, so the typed content stays in place.
    /// </summary>
    private bool TryValidateTextMessage(string? text)
    {
        if (TextMessagePolicy.IsWithinLimit(text))
        {
            return true;
        }

        _showToast(T("文字消息最多5000字，请缩短后重试，输入内容已保留"));
        return false;
    }
    /// <summary>
    /// These transfer commands use `null!` with a private setter, so they are assigned later inside
    /// the class. Reading one before it is assigned gives null despite the non-nullable type.
    /// </summary>
    public RelayCommand OpenPersonalTransferDialogCommand { get; private set; } = null!;
    public RelayCommand CloseTransferDialogCommand { get; private set; } = null!;
    public RelayCommand TransferNextStepCommand { get; private set; } = null!;
    public RelayCommand TransferBackToFormCommand { get; private set; } = null!;
    public RelayCommand TransferPayDigitCommand { get; private set; } = null!;
    public RelayCommand TransferPayDeleteCommand { get; private set; } = null!;
    public RelayCommand CloseTransferErrorCommand { get; private set; } = null!;

    /// <summary>
    /// Offered only in one-to-one chats (ChatType 1), and not in the system notice or AI assistant
    /// conversation.
    /// </summary>
    public bool IsPersonalTransferAvailable => SelectedConversation?.ChatType == 1
        && !IsSelectedSystemNoticeConversation
        && !IsAIAssistantConversation;

    /// <summary>
    /// The two step-visibility properties derive from this flag and _isTransferPayStep, but this
    /// setter raises nothing for them. Code that opens or closes the dialog or changes the step
    /// must raise them itself.
    /// </summary>
    public bool IsTransferDialogOpen
    {
        get => _isTransferDialogOpen;
        private set => SetProperty(ref _isTransferDialogOpen, value);
    }

    /// <summary>
    /// While the dialog is open exactly one of the form and pay steps is visible. When it is closed
    /// both are false.
    /// </summary>
    public bool IsTransferFormStepVisible => IsTransferDialogOpen && !_isTransferPayStep;

    public bool IsTransferPayStepVisible => IsTransferDialogOpen && _isTransferPayStep;

    public bool IsTransferErrorDialogOpen
    {
        get => _isTransferErrorDialogOpen;
        // Opening or closing the error dialog re-runs RefreshTransferCommandState, so the transfer
        // commands re-check CanExecute.
        private set
        {
            if (SetProperty(ref _isTransferErrorDialogOpen, value))
            {
                RefreshTransferCommandState();
            }
        }
    }

    public bool IsTransferSubmitting
    {
        get => _isTransferSubmitting;
        // A submit in progress also changes whether the keypad is enabled and what the submit
        // button says, so both are re-announced along with the command state.
        private set
        {
            if (SetProperty(ref _isTransferSubmitting, value))
            {
                OnPropertyChanged(nameof(IsTransferKeyboardEnabled));
                OnPropertyChanged(nameof(TransferSubmitText));
                RefreshTransferCommandState();
            }
        }
    }

    public string TransferAmountText
    {
        get => _transferAmountText;
        // Input is normalized with NormalizeRedPacketAmountInput before it is stored, and the
        // equality check runs on the normalized string. An edit that normalizes to the current
        // value therefore raises nothing. A real change refreshes command state and the preview
        // amount.
        set
        {
            var normalized = NormalizeRedPacketAmountInput(value);
            if (SetProperty(ref _transferAmountText, normalized))
            {
                RefreshTransferCommandState();
                OnPropertyChanged(nameof(TransferPreviewAmountText));
            }
        }
    }

    public string TransferRemarkText
    {
        get => _transferRemarkText;
        // The remark is normalized with NormalizeTransferRemarkInput first. Only a change in the
        // normalized text re-announces the remark preview.
        set
        {
            var normalized = NormalizeTransferRemarkInput(value);
            if (SetProperty(ref _transferRemarkText, normalized))
            {
                OnPropertyChanged(nameof(TransferRemarkPreviewText));
            }
        }
    }

    public string TransferTargetName
    {
        get => _transferTargetName;
        // The dialog title and the subtitle under the target both derive from this name, so both
        // are re-announced on a change.
        private set
        {
            if (SetProperty(ref _transferTargetName, value))
            {
                OnPropertyChanged(nameof(TransferTitleText));
                OnPropertyChanged(nameof(TransferTargetSubtitleText));
            }
        }
    }

    public string TransferTargetAvatarUrl
    {
        get => _transferTargetAvatarUrl;
        private set => SetProperty(ref _transferTargetAvatarUrl, value);
    }

    public string TransferTargetAvatarText
    {
        get => _transferTargetAvatarText;
        private set => SetProperty(ref _transferTargetAvatarText, value);
    }

    public string TransferBalanceText
    {
        get => _transferBalanceText;
        private set => SetProperty(ref _transferBalanceText, value);
    }

    public string TransferStatusText
    {
        get => _transferStatusText;
        private set => SetProperty(ref _transferStatusText, value);
    }

    public string TransferErrorMessage
    {
        get => _transferErrorMessage;
        private set => SetProperty(ref _transferErrorMessage, value);
    }
}
