/*
 * Holds the private state of the shell view model: constants, service references, cancellation
 * sources, counters, flags and display text for conversations, messages, contacts, groups,
 * moments, profile, points, pretty numbers, settings, wallet, transfers, red packets, the AI
 * assistant and the game menus. Readonly fields without initializers can only receive values in a
 * constructor, while inline-created services and collections exist from construction onward.
 * Per-operation CancellationTokenSource fields are nullable and replaceable, unlike the two
 * readonly lifetime sources. String-keyed collections created here compare keys ordinally, either
 * through StringComparer.Ordinal or through the default string comparer, which is also ordinal.
 */
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Points;
using QuadaLio.Infrastructure.PrettyNumbers;
using QuadaLio.Infrastructure.QrCodes;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Media;
using QuadaLio.Windows;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Menu ids are plain string literals, so this value and DoudizhuMenuId have to equal the id on
    /// the matching menu item for any equality test against them to succeed; the compiler cannot
    /// check that link.
    /// </summary>
    private const string AIAssistantMenuId = "ai-assistant";
    private const int AIAssistantSuggestionCount = 4;
    /// <summary>
    /// Referenced through its full namespace because QuadaLio.Infrastructure.AI is not among the
    /// using directives; it is null until something assigns it.
    /// </summary>
    private Infrastructure.AI.AIAssistantStateStore? _aiAssistantStateStore;
    private ChatMessageItemViewModel? _aiAssistantTransientMessage;
    private string? _aiAssistantRequestId;
    private string? _aiAssistantPromptMessageId;
    /// <summary>
    /// Reasoning and content text start as empty strings rather than null, so they can be appended
    /// to or measured without a null check, whereas _aiAssistantReasoningSchema and
    /// _aiAssistantStatusText are nullable and need one.
    /// </summary>
    private string _aiAssistantReasoning = string.Empty;
    private string? _aiAssistantReasoningSchema;
    private string _aiAssistantContent = string.Empty;
    private string? _aiAssistantStatusText;
    /// <summary>
    /// The empty collection expression makes this an empty read-only list at construction, not
    /// null.
    /// </summary>
    private IReadOnlyList<AISearchSourceItemViewModel> _aiAssistantSearchSources = [];
    /// <summary>
    /// A 64-bit counter; even at a million increments per second it would take hundreds of
    /// thousands of years to overflow, unlike the int version and ticket fields in this class.
    /// </summary>
    private long _aiAssistantSequence;
    private bool _aiAssistantEnabled;
    private bool _aiAssistantGenerating;
    private bool _aiAssistantDeepThinking;
    private bool _aiAssistantWebSearch;
    /// <summary>
    /// The resolved flag and the availability and support flags all start false, so before
    /// resolution a false availability value says nothing by itself about the real capability.
    /// </summary>
    private bool _aiAssistantCapabilitiesResolved;
    private bool _aiAssistantCapabilityAvailable;
    private bool _aiAssistantSupportsDeepThinking;
    private bool _aiAssistantSupportsWebSearch;
    private string? _aiAssistantCapabilityMode;
    private string? _aiAssistantCapabilityProviderKey;
    private string? _aiAssistantCapabilityModelKey;
    private bool _aiAssistantPromptMessageRendered;
    private bool _aiAssistantLocalPromptMotionPending;
    private bool _aiAssistantSyncInFlight;
    private bool _aiAssistantSuggestionsReady;
    /// <summary>
    /// C# int arithmetic is unchecked by default, so incrementing this and the other int version,
    /// ticket and epoch fields past 2147483647 wraps to -2147483648; equality between a captured
    /// value and the current one survives the wrap, while greater-than comparisons do not.
    /// </summary>
    private int _aiAssistantHistoryLoadVersion;
    private const double AIAssistantDrawerWidth = 420d;
    private bool _isAIAssistantDrawerHostVisible;
    private bool _isAIAssistantDrawerOpen;
    private bool _isAIAssistantClearInFlight;
    /// <summary>
    /// Starts at 420, equal to AIAssistantDrawerWidth, while the overlay opacity next to it starts
    /// at 0; the peer, group and member drawer offsets below start at 0 instead.
    /// </summary>
    private double _aiAssistantDrawerOffset = AIAssistantDrawerWidth;
    private double _aiAssistantDrawerOverlayOpacity;
    /// <summary>
    /// A free-form string starting at "Welcome"; unlike an enum, a misspelled mode compiles without
    /// complaint.
    /// </summary>
    private string _aiAssistantDrawerMode = "Welcome";
    private ChatMessageItemViewModel? _aiAssistantDrawerMessage;
    /// <summary>
    /// Background sync limits: 12 conversations and 40 messages per page, so if each conversation
    /// took one page that would be 480 messages in all.
    /// </summary>
    private const int BackgroundConversationLimit = 12;
    private const int BackgroundMessagePageSize = 40;
    /// <summary>
    /// Declared long rather than int, so it can be combined with 64-bit sequence numbers such as
    /// _newerConversationSeqAnchor without a cast.
    /// </summary>
    private const long BackgroundRecentMessageWindow = 120;
    /// <summary>
    /// Batch-send paging uses 20 tasks, 100 targets and 50 task details per page; the matching page
    /// counters start at 0, unlike _conversationSearchPage and a few others that start at 1.
    /// </summary>
    private const int BatchSendTaskPageSize = 20;
    private const int BatchSendTargetPageSize = 100;
    private const int BatchSendTaskDetailPageSize = 50;
    /// <summary>
    /// Tab and filter defaults such as "all" here, "recent" for card sharing and "shop" for pretty
    /// numbers are plain strings, so they must match the ids the corresponding views use.
    /// </summary>
    private string _selectedBatchSendTargetTab = "all";
    private string _batchSendTargetSearchText = string.Empty;
    private string _batchSendText = string.Empty;
    private string? _batchSendStatusText;
    private string? _batchSendResultText;
    private string? _batchSendAttachmentPath;
    private string? _batchSendAttachmentName;
    private int _batchSendAttachmentMessageType;
    private double _batchSendProgress;
    private bool _isBatchSendTargetDialogOpen;
    private bool _isBatchSendTargetsLoading;
    private bool _hasLoadedBatchSendTargets;
    private bool _isBatchSendSubmitting;
    private bool _isMoreBatchSendTasksLoading;
    private bool _hasMoreBatchSendTasks;
    private bool _isBatchSendTaskDetailLoading;
    private bool _hasMoreBatchSendTaskDetails;
    private int _batchSendTaskPage;
    private int _batchSendTaskDetailPage;
    private BatchSendTaskItemViewModel? _selectedBatchSendTask;
    private bool _isCardShareDialogOpen;
    private bool _isCardShareLoading;
    private string _selectedCardShareTab = "recent";
    private string _cardShareSearchText = string.Empty;
    private string? _cardShareStatusText;
    private double _cardShareLoadProgress;
    /// <summary>
    /// Both channel references are nullable; null means no channel page is observed or snapshotted.
    /// </summary>
    private ChannelsPageViewModel? _observedDiscussion;
    private ChannelsPageViewModel? _activeComposerSnapshot;
    /// <summary>
    /// Nullable tuple. Null means no composer snapshot is held. When set, it records the active
    /// channel composer together with its draft, publish, sending, pending and quote states, as
    /// RefreshChannelComposer compares them.
    /// </summary>
    private (ChannelsPageViewModel? Channel, string Text, bool CanPublish, bool Sending, bool Pending,
        bool QuoteVisible, string QuoteSender, string QuotePreview)? _composerSnapshot;
    private int _channelUnreadCount;
    private bool _supportDebugRecordStatsEnabled;
    private bool _debugRecordCountRefreshQueued;
    /// <summary>
    /// Holds an ObservableCollection, whose CollectionChanged event a holder can subscribe to; null
    /// when no message list is observed.
    /// </summary>
    private ObservableCollection<ChatMessageItemViewModel>? _debugObservedMessages;
    private string? _chatDebugRecordCountText;
    /// <summary>
    /// Uses the default equality of ConversationItemViewModel, which is reference identity unless
    /// that type overrides Equals and GetHashCode, so two view models for the same conversation
    /// count as distinct here.
    /// </summary>
    private readonly HashSet<ConversationItemViewModel> _trackedConversationItems = new();
    /// <summary>
    /// The set gives constant-time membership tests and the ordered list keeps insertion order,
    /// which a HashSet does not guarantee; both, together with the type map below, must be updated
    /// together to stay consistent.
    /// </summary>
    private readonly HashSet<string> _remoteConversationSearchKeys = new(StringComparer.Ordinal);
    private readonly List<string> _remoteConversationSearchOrderedKeys = [];
    private readonly Dictionary<string, string> _remoteConversationSearchTypes = new(StringComparer.Ordinal);
    /// <summary>
    /// Replacing a nullable CancellationTokenSource field does not stop work that already holds its
    /// token; only calling Cancel on the old source does, and each source holds resources until
    /// disposed.
    /// </summary>
    private CancellationTokenSource? _conversationSearchCts;
    private string _conversationSearchText = string.Empty;
    private string? _remoteConversationSearchKeyword;
    private string _selectedConversationFilterId = "all";
    /// <summary>
    /// Starts at 1 with RemoteConversationSearchPageSize 50, so if pages are counted from one, page
    /// 1 covers results 1 to 50 and page 2 covers 51 to 100.
    /// </summary>
    private int _conversationSearchPage = 1;
    private const int RemoteConversationSearchPageSize = 50;
    private bool _hasRemoteConversationSearchResults;
    private bool _hasMoreConversationSearch;
    private bool _isConversationSearchLoadingMore;
    private bool _conversationRefreshQueued;
    /// <summary>
    /// All three dirty flags start true, so filter, badges and groups are marked stale before
    /// anything has been computed.
    /// </summary>
    private bool _conversationFilterDirty = true;
    private bool _conversationBadgesDirty = true;
    private bool _conversationGroupsDirty = true;
    /// <summary>
    /// Callback fields are readonly with no initializer, so any value comes from a constructor; of
    /// these, _loginPasswordChanged is the only one not declared nullable.
    /// </summary>
    private readonly Action? _logoutRequested;
    private readonly Action<string, string>? _forcedLogoutRequested;
    private readonly Action<LoginSession, string> _loginPasswordChanged;
    private readonly Action<string>? _showToast;
    /// <summary>
    /// Not readonly, so the session can be replaced after construction, unlike the service
    /// references below; _sessionUpdated is typed to receive a LoginSession.
    /// </summary>
    private LoginSession _session;
    private readonly Action<LoginSession>? _sessionUpdated;
    /// <summary>
    /// These service fields are readonly without initializers: a constructor assigns them and the
    /// reference cannot change afterwards, though each object's own state still can.
    /// </summary>
    private readonly SessionService _sessionService;
    private readonly MessageService _messageService;
    private readonly FriendService _friendService;
    private readonly GroupService _groupService;
    private readonly UserService _userService;
    private readonly TcpMessageClient _tcpMessageClient;
    private readonly StickerPackDownloadService _stickerPackDownloadService;
    private readonly MediaUploadService _mediaUploadService;
    private readonly SyncAckService _syncAckService;
    private readonly ConversationSyncCursorStore _conversationSyncCursorStore;
    private readonly LocalMessageStore _localMessageStore;
    private readonly EndpointBootstrapService _endpointBootstrapService;
    private readonly EndpointSettingsStore _endpointSettingsStore;
    private ConversationItemViewModel? _selectedConversation;
    private MenuItemViewModel? _selectedMenuItem;
    private ComposerExpressionItemViewModel? _previewExpressionItem;
    private bool _isConversationLoading;
    private bool _hasMoreConversations;
    private bool _isMessageLoading;
    private bool _isOlderMessagesLoading;
    private bool _isNewerMessagesLoading;
    private bool _hasMoreOlderMessages;
    private bool _hasMoreNewerMessages;
    private long _newerConversationSeqAnchor;
    private long _currentPeerLastReadSeq;
    private bool _isHistoryEndTipVisible;
    private bool _isTextSending;
    /// <summary>
    /// An int ticket; see _aiAssistantHistoryLoadVersion for how wrapping past int.MaxValue affects
    /// comparisons.
    /// </summary>
    private int _incrementalSyncTicket;
    private bool _isExpressionPanelOpen;
    private bool _isUserExpressionPreviewOpen;
    private bool _isStickerPackDownloading;
    private bool _isStickerPackCatalogLoading;
    private bool _isExpressionUploadActive;
    private bool _isMediaSendActive;
    private bool _isGroupAvatarUploading;
    private bool _isMyExpressionsRefreshing;
    private bool _isReorderingConversations;
    private bool _allowConversationClear;
    private bool _areEmojiItemsInitialized;
    private bool _areMyExpressionDefaultsInitialized;
    /// <summary>
    /// Default string equality, which is ordinal and case-sensitive, so "Pack" and "pack" are
    /// different ids here.
    /// </summary>
    private readonly HashSet<string> _initializedStickerPackIds = [];
    private readonly HashSet<string> _preloadedExpressionSectionIds = [];
    /// <summary>
    /// Starts at DateTimeOffset.MinValue; the current time minus this is about two thousand years,
    /// so any age threshold is exceeded at once, while adding a negative TimeSpan to MinValue
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private DateTimeOffset _stickerPackCatalogLoadedAt = DateTimeOffset.MinValue;
    private bool _isComposerTextSelectionActive;
    private bool _hasLoadedContacts;
    private bool _hasLoadedMyProfile;
    private bool _isContactLoading;
    private bool _isMoreContactsLoading;
    private bool _hasMoreContactFriends;
    private bool _hasMoreContactGroups;
    private bool _hasMoreApplications;
    private bool _hasMoreTagFriends;
    private bool _isContactAddMenuOpen;
    private bool _isAddFriendDialogOpen;
    private bool _isFriendSearchLoading;
    private bool _isFriendGreetingDialogOpen;
    private bool _isFriendApplySubmitting;
    private string _contactSearchText = string.Empty;
    private bool _isCreateGroupDialogOpen;
    private bool _isCreateGroupLoading;
    private bool _isCreateGroupSubmitting;
    private double _stickerPackDownloadProgress;
    private double _expressionUploadProgress;
    private double _mediaSendProgress;
    private double _createGroupLoadProgress;
    private string? _selectedExpressionSection;
    private string? _selectedStickerPackId;
    private string? _selectedStickerPackName;
    private string _expressionUploadText = string.Empty;
    private string _mediaSendText = string.Empty;
    private string _chatPeerDisplayName = string.Empty;
    private string _chatPeerStatusText = string.Empty;
    private string _chatPeerMetaText = string.Empty;
    private string? _chatCopyText;
    private string _chatPeerAvatarUrl = string.Empty;
    private string _chatPeerAvatarText = string.Empty;
    private string _chatPeerUsername = string.Empty;
    private string _chatPeerNickname = string.Empty;
    private string _chatPeerRemark = string.Empty;
    private string _chatPeerMobile = string.Empty;
    private string _chatPeerBio = string.Empty;
    private int _chatPeerGender = 2;
    private string _chatPeerTagsText = string.Empty;
    private string _chatGroupOwnerId = string.Empty;
    private string _chatGroupDescription = string.Empty;
    private string _chatGroupNotice = string.Empty;
    private string _chatGroupTypeText = string.Empty;
    private string _chatGroupRoleText = string.Empty;
    private string _chatGroupMemberCountText = string.Empty;
    private string _chatGroupMemberLimitText = string.Empty;
    private string _chatGroupStatusText = string.Empty;
    private string _chatGroupUpdatedAtText = string.Empty;
    private string _chatGroupPreviewMembersText = string.Empty;
    private string _displayName = string.Empty;
    private string _accountSummary = string.Empty;
    private string _userAvatarUrl = string.Empty;
    private string _userAvatarText = string.Empty;
    /// <summary>
    /// Field initializers call RuntimeEndpointDefaults for each new instance before any constructor
    /// body runs.
    /// </summary>
    private RuntimeEndpointConfig _activeEndpoint = RuntimeEndpointDefaults.CreateActiveEndpoint();
    private EndpointSettings _endpointSettings = RuntimeEndpointDefaults.CreateEndpointSettings();
    private string _endpointEntryUrl = string.Empty;
    private string _endpointDialogUrl = string.Empty;
    private string _endpointStatusText = string.Empty;
    private bool _isEndpointSettingsOpen;
    private bool _isResolvingEndpoint;
    private bool _isSwitchingEndpoint;
    private bool _isAutoSwitchingEndpoint;
    /// <summary>
    /// Held as int, like the other InFlight, Started, Running and Requested markers in this class,
    /// rather than bool.
    /// </summary>
    private int _endpointAutoSwitchInFlight;
    private CancellationTokenSource? _endpointRecoveryCts;
    private int _outboxReplayInFlight;
    private int _outboxReplayRequested;
    private bool _isEndpointNodeListOpen;
    private bool _isLoadingEndpointNodes;
    private bool _isSelectingEndpointNode;
    private string _endpointNodeStatusText = string.Empty;
    /// <summary>
    /// Begins in the Connected state before any connection work has run.
    /// </summary>
    private ShellTopConnectionState _shellTopConnectionState = ShellTopConnectionState.Connected;
    private int _chatGroupType;
    private int _chatGroupRole;
    private bool _chatGroupJoinRequiresApproval;
    private bool _chatGroupAllMuted;
    /// <summary>
    /// The invite, member count and group QR defaults start true while the other group switches
    /// start false.
    /// </summary>
    private bool _chatGroupAllowMemberInvite = true;
    private bool _chatGroupForbidMemberAddFriend;
    private bool _chatGroupFriendRestrictionLoaded;
    private bool _chatGroupAllowMemberRevoke;
    private bool _chatGroupForbidLinks;
    private bool _chatGroupScreenshotNoticeEnabled;
    private bool _chatGroupShowMemberCount = true;
    private bool _chatGroupEnableGroupQRCode = true;
    private bool _chatGroupNewMemberHistoryEnabled;
    private bool _chatGroupOwnerAdminInviteTipEnabled;
    private bool _chatGroupOwnerAdminRemoveTipHiddenEnabled;
    private bool _chatGroupOwnerAdminSendMuteTipHiddenEnabled;
    /// <summary>
    /// Null means no mute end time is held; DateTimeOffset comparisons use the UTC instant, so
    /// values with different offsets still compare correctly.
    /// </summary>
    private DateTimeOffset? _chatGroupMySendMutedUntil;
    private string? _chatGroupMySendMuteReason;
    private bool _chatPeerIsPinned;
    private bool _chatPeerIsMuted;
    private bool _chatPeerIsBlack;
    private bool _isPeerDetailDrawerOpen;
    private bool _isPeerDetailDrawerHostVisible;
    private bool _isGroupManagementDrawerOpen;
    private bool _isGroupManagementDrawerHostVisible;
    private bool _isGroupQrDrawerOpen;
    private bool _isGroupQrDrawerHostVisible;
    private bool _isGroupMembersDrawerOpen;
    private bool _isGroupMembersDrawerHostVisible;
    private bool _isGroupQrLoading;
    private bool _isGroupMembersLoading;
    private bool _isGroupMemberActionBusy;
    private bool _isPeerRemarkEditing;
    private bool _isPeerRemarkSaving;
    private bool _isPeerTagsEditing;
    private bool _isPeerTagsSaving;
    private bool _isGroupDescriptionEditing;
    private bool _isGroupDescriptionSaving;
    private bool _isGroupNoticeEditing;
    private bool _isGroupNoticeSaving;
    private bool _isGroupNoticeDialogVisible;
    private bool _isPeerSettingBusy;
    private bool _isConfirmDialogVisible;
    /// <summary>
    /// The cancel button of the confirm dialog starts visible.
    /// </summary>
    private bool _isConfirmDialogCancelVisible = true;
    /// <summary>
    /// Drawer offsets here start at 0, unlike the AI drawer at 420 and the blacklist drawer at
    /// PeerDetailDrawerWidth.
    /// </summary>
    private double _peerDetailDrawerOffset;
    private double _peerDetailOverlayOpacity;
    private double _groupManagementDrawerOffset;
    private double _groupQrDrawerOffset;
    private double _groupMembersDrawerOffset;
    /// <summary>
    /// Avalonia's Bitmap implements IDisposable, so each instance stored here holds resources until
    /// disposed; _myProfileQrImage is the same type.
    /// </summary>
    private Bitmap? _groupQrImage;
    private string _peerRemarkEditText = string.Empty;
    private string _peerTagsEditText = string.Empty;
    private string _groupDescriptionEditText = string.Empty;
    private string _groupNoticeEditText = string.Empty;
    private string _groupQrName = string.Empty;
    private string _groupQrAvatarUrl = string.Empty;
    private string _groupQrAvatarText = string.Empty;
    private string _groupQrDescriptionText = string.Empty;
    private string _groupQrDownloadFileName = string.Empty;
    private string _groupMembersStatusText = string.Empty;
    private string _groupMemberSearchText = string.Empty;
    private string _groupMembersLoadProgressText = string.Empty;
    private double _groupMembersLoadProgress;
    private string _confirmDialogTitle = string.Empty;
    private string _confirmDialogMessage = string.Empty;
    private string _confirmDialogConfirmText = string.Empty;
    /// <summary>
    /// A stored asynchronous action; invoking it returns a Task to await, and null means no
    /// confirmation is pending.
    /// </summary>
    private Func<Task>? _pendingConfirmAction;
    /// <summary>
    /// 330 units wide; _blacklistDrawerOffset is also initialized from this constant.
    /// </summary>
    private const double PeerDetailDrawerWidth = 330d;
    private string _composerText = string.Empty;
    private string _conversationStatusText = string.Empty;
    private string _messageStatusText = string.Empty;
    private string _contactStatusText = string.Empty;
    private string _contactDetailStatusText = string.Empty;
    private string _addFriendSearchText = string.Empty;
    private string _friendSearchStatusText = string.Empty;
    private string _friendApplyMessage = string.Empty;
    private string _memberProfileUserId = string.Empty;
    private string _memberProfileName = string.Empty;
    private string _memberProfileAccountText = string.Empty;
    private string _memberProfileAvatarUrl = string.Empty;
    private string _memberProfileAvatarText = string.Empty;
    private string _memberProfileMobileText = string.Empty;
    private string _memberProfileBioText = string.Empty;
    private int _memberProfileGender;
    private string _memberProfileStatusText = string.Empty;
    private string _createGroupName = string.Empty;
    private string _createGroupDescription = string.Empty;
    private string _createGroupMemberSearchText = string.Empty;
    private string _createGroupStatusText = string.Empty;
    /// <summary>
    /// Kept as the string "0", unlike the long sequence fields; compared as strings, "10" sorts
    /// before "9", so numeric comparisons must parse it first.
    /// </summary>
    private string _oldestConversationSeq = "0";
    private int _totalUnreadCount;
    private const string DoudizhuMenuId = "doudizhu";
    /// <summary>
    /// Coordinator and session for this menu are nullable; null means none is held.
    /// </summary>
    private DoudizhuGameCoordinator? _doudizhuCoordinator;
    private LoginSession? _doudizhuSession;
    private CancellationTokenSource? _conversationLoadCts;
    private CancellationTokenSource? _contactLoadCts;
    private CancellationTokenSource? _friendSearchCts;
    private CancellationTokenSource? _readReportCts;
    private CancellationTokenSource? _friendDetailCts;
    private CancellationTokenSource? _friendPresenceCts;
    private CancellationTokenSource? _friendPresenceTextCts;
    private string? _friendPresenceTargetId;
    private string? _friendPresenceRequestId;
    private string? _friendPresenceSubscriptionId;
    /// <summary>
    /// A dedicated lock object for the waiter below; locking on a readonly gate keeps mutual
    /// exclusion intact even when the waiter field is replaced.
    /// </summary>
    private readonly object _realtimeReadyWaiterGate = new();
    /// <summary>
    /// A TaskCompletionSource's task completes once: TrySetResult returns false on a second attempt
    /// while SetResult throws.
    /// </summary>
    private TaskCompletionSource<bool>? _realtimeReadyWaiter;
    /// <summary>
    /// A 64-bit version for presence data, paired with the online flag and nullable last-seen time
    /// below.
    /// </summary>
    private long _friendPresenceVersion;
    private bool _friendPresenceOnline;
    private DateTimeOffset? _friendPresenceLastSeenAt;
    private CancellationTokenSource? _sendMuteExpiryCts;
    private CancellationTokenSource? _conversationRecoveryCts;
    private CancellationTokenSource? _backgroundConversationSyncCts;
    private int _backgroundConversationSyncTicket;
    private int _resourceProbeRecoveryInFlight;
    private int _messageLoadVersion;
    private int _conversationRecoveryTicket;
    private int _endpointChangeInFlight;
    private string? _lastAppliedEndpointChangeRevision;
    private EndpointConfigurationChangedNotification? _pendingEndpointChange;
    private int _authKickHandled;
    private int _disposeStarted;
    private int _logoutStarted;
    /// <summary>
    /// MinValue start; see _stickerPackCatalogLoadedAt for how elapsed-time checks behave against
    /// it.
    /// </summary>
    private DateTimeOffset _lastConversationRecoveryStartedUtc = DateTimeOffset.MinValue;
    private bool _isForwardBundlePreviewOpen;
    private string? _forwardBundlePreviewTitle;
    private string? _forwardBundlePreviewSubtitle;
    private readonly Dictionary<string, FriendListItem> _pickerFriends = new();
    /// <summary>
    /// Picker scopes keyed by FriendPickerKind, with a separate set of kinds whose selection is
    /// marked invalidated.
    /// </summary>
    private readonly Dictionary<FriendPickerKind, FriendPickerScope> _friendPickers = new();
    private readonly HashSet<FriendPickerKind> _pickerSelectionInvalidated = new();
    private bool _pickerFriendsReady;
    private long _pickerProjectionVersion;
    private bool _applyingFriendPickerProjection;
    /// <summary>
    /// The baseline load is kept as both a Task and a non-generic TaskCompletionSource; its task
    /// completes once, so a second completion attempt needs TrySetResult.
    /// </summary>
    private Task? _pickerBaselineLoad;
    private TaskCompletionSource? _pickerBaselineReady;
    private GomokuCoordinator? _gomokuCoordinator;
    private CancellationTokenSource? _groupCardProfileCts;
    private bool _isGroupCardProfileDialogVisible;
    private bool _isGroupCardProfileLoading;
    private bool _isGroupCardProfileSubmitting;
    private bool _groupCardProfileIsJoined;
    private bool _groupCardProfileApplicationPending;
    private string _groupCardProfileGroupId = string.Empty;
    private string _groupCardProfileName = string.Empty;
    private string _groupCardProfileAvatarUrl = string.Empty;
    private string _groupCardProfileAvatarText = string.Empty;
    private string _groupCardProfileDescription = string.Empty;
    private string _groupCardProfileMemberCount = string.Empty;
    private string _groupCardProfileQrToken = string.Empty;
    private bool _groupCardProfileQrCanApply;
    private string _groupCardProfileQrBlockedReason = string.Empty;
    private bool _groupCardProfileIsMuted;
    private bool _groupCardProfileIsPinned;
    private bool _isAddGroupMembersDrawerOpen;
    private bool _isAddGroupMembersDrawerHostVisible;
    private bool _isAddGroupMembersLoading;
    private bool _isAddGroupMembersSubmitting;
    private double _addGroupMembersDrawerOffset;
    private double _addGroupMembersLoadProgress;
    private string _addGroupMembersLoadProgressText = string.Empty;
    private string _addGroupMembersStatusText = string.Empty;
    private string _addGroupMemberSearchText = string.Empty;
    /// <summary>
    /// Declared nullable yet initialized to an empty set, so it is non-null until something assigns
    /// null.
    /// </summary>
    private HashSet<string>? _addGroupMemberExistingIds = [];
    private int _chatGroupMessageRateLimit;
    private bool _groupMessageRateSaving;
    private bool _applyingGroupMessageRateState;
    /// <summary>
    /// Revision, save generation and tip sequence are 64-bit counters for the message-rate setting.
    /// </summary>
    private long _groupMessageRateRevision;
    private long _groupMessageRateSaveGeneration;
    private long _groupMessageRateTipSequence;
    private DateTimeOffset? _groupMessageRateUpdatedAt;
    /// <summary>
    /// Options start as an empty list; the labels below format option values for display.
    /// </summary>
    private IReadOnlyList<GroupMessageRateOption> _groupMessageRateOptions = [];
    /// <summary>
    /// Display label meaning no rate limit, shown in Chinese.
    /// </summary>
    private string _groupMessageRateOffLabel = "不限流";
    /// <summary>
    /// Composite format string: string.Format with 5 yields "5秒", five seconds.
    /// </summary>
    private string _groupMessageRateFormat = "{0}秒";
    private string _myGroupNickname = string.Empty;
    private string _myGroupNicknameEditText = string.Empty;
    private bool _isMyGroupNicknameEditing;
    private bool _isMyGroupNicknameSaving;
    /// <summary>
    /// Commands stay null until something creates them, so bindings to them see null first.
    /// </summary>
    private RelayCommand? _editMyGroupNicknameCommand;
    private RelayCommand? _saveMyGroupNicknameCommand;
    private RelayCommand? _cancelMyGroupNicknameCommand;
    private bool _isRemoveGroupMembersDrawerOpen;
    private bool _isRemoveGroupMembersDrawerHostVisible;
    private bool _isRemoveGroupMembersLoading;
    private bool _isRemoveGroupMembersSubmitting;
    private double _removeGroupMembersDrawerOffset;
    private double _removeGroupMembersLoadProgress;
    private string _removeGroupMembersLoadProgressText = string.Empty;
    private string _removeGroupMembersStatusText = string.Empty;
    private string _removeGroupMemberSearchText = string.Empty;
    /// <summary>
    /// Null until a list synchronizer is assigned.
    /// </summary>
    private AccountListSynchronizer? _listSync;
    /// <summary>
    /// A JsonElement stays readable only while its JsonDocument is undisposed unless it was cloned,
    /// so rows kept in these maps depend on how they were obtained.
    /// </summary>
    private readonly Dictionary<string, JsonElement> _sessionListRows = new(StringComparer.Ordinal);
    private readonly Dictionary<string, JsonElement> _friendListRows = new(StringComparer.Ordinal);
    /// <summary>
    /// Per-key 64-bit sequence maps for read floors, live, committed and committed read positions,
    /// all ordinal.
    /// </summary>
    private readonly Dictionary<string, long> _listReadFloors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _listLiveSeq = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _listCommittedSeq = new(StringComparer.Ordinal);
    /// <summary>
    /// Outer keys are ordinal; each inner HashSet's comparer is whatever its creator passes.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _listPendingMessages = new(StringComparer.Ordinal);
    private readonly HashSet<string> _listDeferredProjection = new(StringComparer.Ordinal);
    /// <summary>
    /// Data versions are long while the hints beside them are int.
    /// </summary>
    private long _sessionListVersion;
    private long _friendListVersion;
    private int _sessionListHint;
    private int _friendListHint;
    private bool _applyingListProjection;
    /// <summary>
    /// With ListProfileRefreshMinutes 30, a check that more than 30 minutes have passed since this
    /// MinValue passes on the first call.
    /// </summary>
    private DateTimeOffset _lastListProfileRefresh = DateTimeOffset.MinValue;
    private const int ListProfileRefreshMinutes = 30;
    /// <summary>
    /// Int in-flight marker for the profile refresh.
    /// </summary>
    private int _listProfilesInFlight;
    /// <summary>
    /// Not readonly, so these profile maps can be swapped whole rather than edited in place.
    /// </summary>
    private Dictionary<string, SessionItem> _listSessionProfiles = new(StringComparer.Ordinal);
    private Dictionary<string, FriendListItem> _listFriendProfiles = new(StringComparer.Ordinal);
    /// <summary>
    /// A readonly gate sits beside the non-readonly parsed maps; locking on it rather than on the
    /// dictionaries keeps one lock object even after a map is replaced.
    /// </summary>
    private readonly object _listParseGate = new();
    /// <summary>
    /// Each entry keeps the raw JSON payload next to the item parsed from it.
    /// </summary>
    private Dictionary<string, (JsonElement Payload, SessionItem Item)> _parsedSessions =
        new(StringComparer.Ordinal);
    private Dictionary<string, (JsonElement Payload, FriendListItem Item)> _parsedFriends =
        new(StringComparer.Ordinal);
    private long _sessionDataVersion;
    private long _friendDataVersion;
    /// <summary>
    /// SemaphoreSlim with an initial and maximum count of 1 admits one holder at a time and, unlike
    /// lock, can be awaited across an await.
    /// </summary>
    private readonly SemaphoreSlim _listDeliveryGate = new(1, 1);
    private readonly Dictionary<string, long> _listCommittedReadSeq = new(StringComparer.Ordinal);
    private bool _listOverlayNeedsReapply;
    /// <summary>
    /// Not readonly, so the prepared view map can be replaced as a whole.
    /// </summary>
    private Dictionary<string, ConversationItemViewModel> _preparedSessionViews =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Readonly indexes from key to conversation or friend view model, ordinal.
    /// </summary>
    private readonly Dictionary<string, ConversationItemViewModel> _listConversationIndex =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, ContactFriendItemViewModel> _listFriendIndex =
        new(StringComparer.Ordinal);
    private readonly HashSet<string> _listPendingReads = new(StringComparer.Ordinal);

    private ContactTabViewModel? _selectedContactTab;
    private ContactFriendItemViewModel? _selectedContactFriend;
    private ContactGroupItemViewModel? _selectedContactGroup;
    private ContactTagItemViewModel? _selectedContactTag;
    private ContactApplicationItemViewModel? _selectedContactApplication;
    private ContactFriendItemViewModel? _selectedContactTagFriend;
    private SessionGroupItemViewModel? _selectedSessionGroup;
    /// <summary>
    /// Pending friend-apply target plus optional source group and QR token; null means none is
    /// held.
    /// </summary>
    private FriendSearchResultItemViewModel? _pendingFriendApplyTarget;
    private string? _pendingFriendApplySourceGroupId;
    private string? _pendingFriendApplyQrToken;
    private CancellationTokenSource? _memberProfileCts;
    private bool _isMemberProfileDialogVisible;
    private bool _isMemberProfileLoading;
    private int _memberProfileGroupRole;
    private string? _memberProfileSourceGroupId;
    private bool _memberProfileIsFriend;
    private string? _memberProfileQrToken;
    private bool _memberProfileQrCanApply;
    /// <summary>
    /// These use the default string comparer, which is ordinal, matching the explicitly Ordinal
    /// collections elsewhere.
    /// </summary>
    private readonly HashSet<string> _loadedConversationKeys = [];
    private readonly HashSet<string> _loadedMessageKeys = [];
    /// <summary>
    /// A Dictionary has no size limit of its own, so any cap such as MaxCachedConversationPages 24
    /// has to be applied by the code that adds entries.
    /// </summary>
    private readonly Dictionary<string, HistoryMessagesPage> _firstPageMessageCache = [];
    private CancellationTokenSource? _messageLoadCts;
    /// <summary>
    /// The prefetched page, its task, its key and its anchor sequence describe one prefetch
    /// together.
    /// </summary>
    private OlderMessagesPrefetch? _prefetchedOlderMessages;
    private Task? _olderMessagesPrefetchTask;
    private string? _olderMessagesPrefetchKey;
    private string? _olderMessagesPrefetchAnchorSeq;
    /// <summary>
    /// Per-conversation long sequences: the last reported read position and the highest known
    /// sequence.
    /// </summary>
    private readonly Dictionary<string, long> _lastReportedReadSeqByConversation = [];
    private readonly Dictionary<string, long> _knownConversationSeqByConversation = [];
    private readonly Dictionary<string, ConversationStateOverride> _conversationStateOverrides = [];
    private readonly Dictionary<string, GroupMemberItemViewModel> _groupMemberStatusCache = [];
    private readonly List<SessionGroupItem> _sessionGroups = [];
    private readonly Dictionary<string, string> _sessionGroupNameById = [];
    private readonly Dictionary<string, string> _conversationSessionGroupByKey = [];
    /// <summary>
    /// Conversation keys marked busy for context actions.
    /// </summary>
    private readonly HashSet<string> _conversationContextBusyKeys = [];
    /// <summary>
    /// A plain Dictionary is not built for concurrent writers; _pendingMediaUploadGate is the
    /// object available to lock around it.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingMediaUploadCancellations = [];
    private readonly object _pendingMediaUploadGate = new();
    /// <summary>
    /// Readonly sources created with the instance and never replaced, unlike the nullable
    /// per-operation sources.
    /// </summary>
    private readonly CancellationTokenSource _shellLifetimeCts = new();
    private readonly CancellationTokenSource _outgoingSendCts = new();
    /// <summary>
    /// The session-group load Task is kept as a field, so later code can await the same load.
    /// </summary>
    private Task? _sessionGroupLoadTask;
    private CancellationTokenSource? _sessionGroupsPageCts;
    private CancellationTokenSource? _sessionGroupConversationLoadCts;
    private bool _sessionGroupsLoaded;
    private bool _hasLoadedSessionGroupsPage;
    private bool _isSessionGroupsLoading;
    private bool _isSessionGroupConversationLoading;
    private bool _isMoreSessionGroupConversationsLoading;
    private bool _isSessionGroupActionBusy;
    private bool _isSessionGroupDialogOpen;
    private bool _isSessionGroupNavExpanded;
    private string _sessionGroupDialogTitle = string.Empty;
    private string _sessionGroupDialogSubtitle = string.Empty;
    private string _sessionGroupDialogName = string.Empty;
    private string _sessionGroupStatusText = string.Empty;
    private SessionGroupItemViewModel? _editingSessionGroup;

    /// <summary>
    /// Contact paging counters start at 0.
    /// </summary>
    private int _contactGroupPage;
    private int _contactApplicationPage;
    private int _contactTagFriendPage;
    private int _friendApplicationUnreadCount;
    private const int ConversationPageSize = 100;
    /// <summary>
    /// A fixed bound of three retries for conversation loading.
    /// </summary>
    private const int ConversationLoadMaxRetryCount = 3;
    /// <summary>
    /// 50 history messages per page; contacts and contact groups use 100, applications 20, tags 40
    /// and group members 50.
    /// </summary>
    private const int HistoryPageSize = 50;
    private const int ContactPageSize = 100;
    private const int ContactGroupPageSize = 100;
    private const int ContactApplicationPageSize = 20;
    private const int ContactTagPageSize = 40;
    private const int GroupMemberPageSize = 50;
    private const int MaxCachedConversationPages = 24;
    /// <summary>
    /// Int marker for a running repair; the next allowed time starts at MinValue, so the first
    /// scheduling check finds it already past.
    /// </summary>
    private int _privateHistoryRepairRunning;
    private DateTimeOffset _nextPrivateHistoryRepairUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Call coordinators and the group call presence are nullable; null means none is held.
    /// </summary>
    private PrivateCallCoordinator? _privateCallCoordinator;
    private GroupCallCoordinator? _groupCallCoordinator;
    private GroupCallInfo? _groupCallPresence;
    /// <summary>
    /// A QR code service created for each instance, as are the points, pretty-number, device,
    /// settings, storage, sound and wallet services below.
    /// </summary>
    private readonly QrCodeService _qrCodeService = new();
    /// <summary>
    /// Viewport owner, conversation, visible sequence and ids, bottom flag and epoch together
    /// describe what is visible for read tracking.
    /// </summary>
    private object? _readViewportOwner;
    private ConversationItemViewModel? _readViewportConversation;
    private bool _nativeChatReadVisible;
    private long _visibleReadSequence;
    /// <summary>
    /// Not readonly, so the visible-id set can be replaced whole; it is ordinal.
    /// </summary>
    private HashSet<string> _visibleReadMessageIds = new(StringComparer.Ordinal);
    private bool _readViewportAtBottom;
    private int _readViewportEpoch;
    private int _privateReadConfirmationVersion;
    private string? _privateReadConfirmationKey;
    /// <summary>
    /// The set answers membership while the queue keeps first-in order, which the set does not.
    /// </summary>
    private HashSet<string> _confirmedPrivateReadIds = new(StringComparer.Ordinal);
    private Queue<string> _confirmedPrivateReadOrder = new();
    /// <summary>
    /// A ConcurrentDictionary permits concurrent access without external locking; both it and the
    /// gate object start null.
    /// </summary>
    private ConcurrentDictionary<string, HistoryMessageItem>? _uncommittedMessageBodies;
    private object? _messageBodyRegistrationGate;
    private readonly List<ComposerMentionDraft> _composerMentionDrafts = [];
    private ChatMessageItemViewModel? _quoteMessage;
    private ChatMessageItemViewModel? _editingMessage;
    /// <summary>
    /// 30 messages of context on each side of a target, bridged by at most 8 pages.
    /// </summary>
    private const int MessageContextSideLimit = 30;
    private const int MessageContextBridgeMaxPages = 8;
    private bool _isForwardDialogOpen;
    private bool _isForwardTargetLoading;
    private bool _isForwardSending;
    private bool _isForwardSelectionMode;
    private bool _isForwardBundleMode;
    private string _selectedForwardTargetTab = "all";
    private string _forwardTargetSearchText = string.Empty;
    private string _forwardTargetStatusText = string.Empty;
    private double _forwardTargetLoadProgress;
    private ConversationItemViewModel? _forwardSourceConversation;
    private ChatMessageItemViewModel? _singleForwardMessage;
    /// <summary>
    /// Optional validation callback for channel forwarding; null means none is set.
    /// </summary>
    private Func<bool>? _channelForwardValidation;
    private bool _syncingForwardTargetSelection;
    /// <summary>
    /// 60 per page; _momentAudiencePage starts at 1.
    /// </summary>
    private const int MomentAudiencePageSize = 60;
    private string _momentAudienceSearchText = string.Empty;
    private string _momentAudienceStatusText = string.Empty;
    private int _momentAudiencePage = 1;
    private int _momentAudienceMatchCount;
    private const int MomentPageSize = 20;
    private const int MomentCommentPageSize = 20;
    private const int MomentNotificationPageSize = 20;
    /// <summary>
    /// Readonly moment service with no initializer, so a constructor supplies it.
    /// </summary>
    private readonly MomentService _momentService;
    private CancellationTokenSource? _momentsLoadCts;
    private CancellationTokenSource? _momentDetailLoadCts;
    private CancellationTokenSource? _momentPublishCts;
    private CancellationTokenSource? _momentNotificationsLoadCts;
    private MomentItemViewModel? _selectedMoment;
    private bool _hasLoadedMoments;
    private bool _isMomentsLoading;
    private bool _isMoreMomentsLoading;
    private bool _hasMoreMoments;
    private bool _isMomentDetailLoading;
    private bool _hasMoreMomentComments;
    private bool _isMoreMomentCommentsLoading;
    private bool _isMomentComposerOpen;
    private bool _isMomentPublishing;
    private bool _isMomentAudienceLoading;
    private bool _isMomentNotificationsPanelVisible;
    private bool _isMomentNotificationsLoading;
    private bool _isMoreMomentNotificationsLoading;
    private bool _hasMoreMomentNotifications;
    /// <summary>
    /// Defaults come from MomentModes.Friends and MomentVisibilityTypes.Public.
    /// </summary>
    private string _momentsMode = MomentModes.Friends;
    private string _momentsNextCursor = string.Empty;
    private string _momentCommentsNextCursor = string.Empty;
    private string _momentNotificationsNextCursor = string.Empty;
    private string _momentNotificationsStatusText = string.Empty;
    private string _momentsStatusText = string.Empty;
    private string _momentCommentText = string.Empty;
    private string _momentComposerText = string.Empty;
    private int _momentComposerVisibility = MomentVisibilityTypes.Public;
    private int _momentNotificationUnreadCount;
    private bool _isMarkingMomentNotificationsRead;
    private bool _isMyProfileLoading;
    private bool _isMyProfileSaving;
    private bool _isMyProfileEditing;
    private bool _isMyProfileNicknameEditing;
    private bool _isMyProfileBioEditing;
    private bool _isMyProfileQrDrawerOpen;
    private bool _isMyProfileQrDrawerHostVisible;
    private bool _isMyProfileAvatarUploading;
    /// <summary>
    /// Two suppression flags for the profile switch and gender updates, both starting false.
    /// </summary>
    private bool _suppressMyProfileSwitchUpdate;
    private bool _suppressMyProfileGenderUpdate;
    private string _myProfileStatusText = string.Empty;
    private string _myProfileUserId = string.Empty;
    private string _myProfileUsername = string.Empty;
    private string _myProfileNickname = string.Empty;
    private string _myProfileAvatarUrl = string.Empty;
    private string _myProfileAvatarText = string.Empty;
    private string _myProfilePrettyNumber = string.Empty;
    private string _myProfileMobile = string.Empty;
    private string _myProfileBio = string.Empty;
    private string _myProfileLastLoginIp = string.Empty;
    private string _myProfileLastLoginRegion = string.Empty;
    private string _myProfileBanReason = string.Empty;
    private Bitmap? _myProfileQrImage;
    private double _myProfileQrDrawerOffset;
    private string _myProfileEditNickname = string.Empty;
    private string _myProfileEditBio = string.Empty;
    private int _myProfileGender;
    private int _myProfileEditGender = 2;
    private int _myProfileStatus;
    private int _myProfileAutoTerminateSessionKeepDays;
    private DateTimeOffset? _myProfileCreatedAt;
    private DateTimeOffset? _myProfileUpdatedAt;
    private bool _myProfileAddFriendRequiresVerification;
    /// <summary>
    /// Four search and add permissions start true, while verification for adding friends starts
    /// false.
    /// </summary>
    private bool _myProfileAllowSearchByOthers = true;
    private bool _myProfileAllowAddByQrCode = true;
    private bool _myProfileAllowAddByUserId = true;
    private bool _myProfileAllowAddByUsername = true;
    /// <summary>
    /// Int running and requested markers for incremental sync, plus an int group sync version.
    /// </summary>
    private int _incrementalSyncRunning;
    private int _incrementalSyncRequested;
    private int _groupSyncVersion;
    private MessageSyncProgress? _groupSyncProgress;
    private const int RemoteContactSearchPageSize = 50;
    private readonly List<ContactFriendItemViewModel> _remoteContactSearchFriends = [];
    private CancellationTokenSource? _contactSearchCts;
    private string? _remoteContactSearchKeyword;
    private bool _hasRemoteContactSearchResults;
    private bool _readReportPending;
    private int _readReportVersion;
    /// <summary>
    /// An optional replacement dispatcher that takes an Action and returns a Task; null means none
    /// is set.
    /// </summary>
    private Func<Action, Task>? _uiDispatchOverride;
    /// <summary>
    /// Readonly with no initializer, so a constructor creates the timer; without that it stays
    /// null.
    /// </summary>
    private readonly DispatcherTimer _pinnedMessageCarouselTimer;
    private readonly List<PinnedMessageItemViewModel> _pinnedMessages = [];
    private bool _isPinnedMessageTimerHooked;
    private bool _isOpeningPinnedMessage;
    /// <summary>
    /// Index into _pinnedMessages, starting at 0.
    /// </summary>
    private int _currentPinnedMessageIndex;
    private readonly PointsService _pointsService = new();
    private CancellationTokenSource? _pointsLoadCts;
    private bool _hasLoadedPoints;
    private bool _isPointsLoading;
    private bool _isPointsSigning;
    private bool _isPointsConverting;
    private bool _isPointsConvertDialogOpen;
    private bool _isPointsRecentDetailVisible;
    private bool _pointsTodaySigned;
    private bool _pointsSignInEnabled;
    private bool _pointsConvertEnabled;
    /// <summary>
    /// Optimistic points fields start at MinValue; the signed date is a DateTime without offset,
    /// unlike the DateTimeOffset beside it.
    /// </summary>
    private DateTimeOffset _pointsBalanceOptimisticUntil = DateTimeOffset.MinValue;
    private DateTime _pointsOptimisticSignedDate = DateTime.MinValue;
    /// <summary>
    /// Evaluated once at construction to the first day of the current month; it does not advance as
    /// the date changes.
    /// </summary>
    private DateTime _pointsDisplayMonth = new(DateTime.Today.Year, DateTime.Today.Month, 1);
    private string _pointsBalanceText = "0";
    /// <summary>
    /// Initial status meaning "not loaded", also used for the pretty-number and wallet status.
    /// </summary>
    private string _pointsStatusText = "未加载";
    private string _pointsErrorText = string.Empty;
    private string _pointsAlreadySignedText = string.Empty;
    private string _pointsSignInDisabledText = string.Empty;
    private string _pointsSuccessText = string.Empty;
    private string _pointsNextRuleText = string.Empty;
    /// <summary>
    /// Stored as the text "100" rather than a number, so it has to be parsed before arithmetic.
    /// </summary>
    private string _pointsConvertPointsPerYuan = "100";
    private string _pointsConvertInput = string.Empty;
    private int _pointsContinuousSignDays;
    private int _pointsTotalSignDays;
    /// <summary>
    /// Pretty-number paging: 30 shop items, 20 owned numbers and 20 bills per page.
    /// </summary>
    private const int PrettyNumberShopPageSize = 30;
    private const int PrettyNumberMinePageSize = 20;
    private const int PrettyNumberBillPageSize = 20;
    private readonly PrettyNumberService _prettyNumberService = new();
    private CancellationTokenSource? _prettyNumberLoadCts;
    private CancellationTokenSource? _prettyNumberSearchCts;
    private CancellationTokenSource? _prettyNumberOrderCts;
    private IReadOnlyList<PrettyNumberDuration> _prettyNumberDurations = [];
    private bool _hasLoadedPrettyNumbers;
    private bool _isPrettyNumberLoading;
    private bool _isPrettyNumberShopLoading;
    private bool _isMorePrettyNumberShopLoading;
    private bool _isPrettyNumberMineLoading;
    private bool _isMorePrettyNumberMineLoading;
    private bool _isPrettyNumberBillsLoading;
    private bool _isMorePrettyNumberBillsLoading;
    private bool _hasMorePrettyNumberShop;
    private bool _hasMorePrettyNumberMine;
    private bool _hasMorePrettyNumberBills;
    private bool _isPrettyNumberShopEnabled;
    private bool _isPrettyNumberCreatingOrder;
    private bool _isPrettyNumberBuyDialogOpen;
    private bool _isPrettyNumberPayDialogOpen;
    private bool _isPrettyNumberPaying;
    private bool _isPrettyNumberRenewDialogOpen;
    private int _prettyNumberShopPage;
    private int _prettyNumberMinePage;
    private int _prettyNumberBillsPage;
    private string? _prettyNumberSearchText;
    private string? _selectedPrettyNumberSectionId = "shop";
    private string? _selectedPrettyNumberTagId;
    private string _prettyNumberStatusText = "未加载";
    private string _prettyNumberPayPasswordInput = string.Empty;
    private string _prettyNumberPayStatusText = string.Empty;
    private PrettyNumberShopItemViewModel? _selectedPrettyNumberShopItem;
    private PrettyNumberPriceOptionViewModel? _selectedPrettyNumberPriceOption;
    private PrettyNumberMineItemViewModel? _selectedPrettyNumberMineForRenew;
    private PrettyNumberDurationOptionViewModel? _selectedPrettyNumberRenewDuration;
    /// <summary>
    /// Null means no pretty-number order is pending.
    /// </summary>
    private PrettyNumberOrder? _pendingPrettyNumberOrder;
    /// <summary>
    /// Device sessions use 20 per page and the blacklist 50; both page counters start at 1.
    /// </summary>
    private const int DeviceSessionPageSize = 20;
    private const int BlacklistPageSize = 50;
    private readonly DeviceSessionService _deviceSessionService = new();
    private readonly ClientSettingsStore _clientSettingsStore = new();
    private readonly ClientStorageUsageService _clientStorageUsageService = new();
    private readonly NotificationSoundPlayer _notificationSoundPlayer = new();
    private ClientNotificationSettings _clientSettings = new();
    private SettingsSectionItemViewModel? _selectedSettingsSection;
    private NotificationSoundItemViewModel? _selectedNotificationSoundItem;
    private CancellationTokenSource? _deviceSettingsCts;
    private CancellationTokenSource? _blacklistCts;
    private bool _isBlacklistDrawerOpen;
    private bool _isBlacklistDrawerHostVisible;
    private bool _isRealtimeConnectionReady;
    private bool _isInitialConversationLoadCompleted;
    private bool _isChangeLoginPasswordDialogOpen;
    private bool _isChangeLoginPasswordSubmitting;
    private bool _hasLoadedDeviceSettings;
    private bool _hasLoadedBlacklist;
    private bool _isDeviceSettingsLoading;
    private bool _isDeviceSessionLoadingMore;
    private bool _isBlacklistLoading;
    private bool _isBlacklistLoadingMore;
    private bool _isDeviceActionBusy;
    private bool _hasMoreDeviceSessions;
    private bool _hasMoreBlacklist;
    private bool _hasCalculatedStorageUsage;
    private bool _isStorageUsageCalculating;
    private bool _isStorageCacheCleaning;
    private string _changeLoginPasswordOld = string.Empty;
    private string _changeLoginPasswordNew = string.Empty;
    private string _changeLoginPasswordConfirm = string.Empty;
    private string _changeLoginPasswordStatusText = string.Empty;
    private string _deviceSettingsStatusText = string.Empty;
    private string _blacklistStatusText = string.Empty;
    private string _storageStatusText = string.Empty;
    /// <summary>
    /// Storage texts start as ClientStorageUsage.DashText, shown while usage has not been
    /// calculated.
    /// </summary>
    private string _storageTotalText = ClientStorageUsage.DashText;
    private string _storageResourceText = ClientStorageUsage.DashText;
    private string _storageMessageText = ClientStorageUsage.DashText;
    private int _deviceAutoTerminateKeepDays = -1;
    private int _deviceSessionPage = 1;
    private int _deviceSessionTotal;
    private int _blacklistPage = 1;
    private int _blacklistTotal;
    /// <summary>
    /// Starts at PeerDetailDrawerWidth, 330, the full drawer width.
    /// </summary>
    private double _blacklistDrawerOffset = PeerDetailDrawerWidth;
    /// <summary>
    /// MinValue start, so the silent window has already ended.
    /// </summary>
    private DateTimeOffset _notificationSilentUntilUtc = DateTimeOffset.MinValue;
    private int _settingsSaveVersion;
    private const string DefaultTransferRemark = "";
    private CancellationTokenSource? _transferCts;
    private bool _isTransferDialogOpen;
    private bool _isTransferPayStep;
    private bool _isTransferSubmitting;
    private bool _isTransferErrorDialogOpen;
    private bool _transferHasPayPassword;
    private string _transferAmountText = string.Empty;
    private string _transferRemarkText = DefaultTransferRemark;
    private string _transferPayPasswordInput = string.Empty;
    private string _transferTargetId = string.Empty;
    private string _transferTargetName = string.Empty;
    private string _transferTargetAvatarUrl = string.Empty;
    private string _transferTargetAvatarText = string.Empty;
    /// <summary>
    /// Placeholder balance text, the word for balance followed by a dash; the red packet dialog
    /// uses the same text.
    /// </summary>
    private string _transferBalanceText = "余额 -";
    private string _transferStatusText = string.Empty;
    private string _transferErrorMessage = string.Empty;
    private CancellationTokenSource? _transferDetailCts;
    private ChatMessageItemViewModel? _transferDetailMessage;
    private bool _isTransferDetailVisible;
    private bool _isTransferDetailLoading;
    private bool _transferDetailIsMine;
    private string _transferDetailTransferId = string.Empty;
    private string _transferDetailTitleText = string.Empty;
    private string _transferDetailAmountText = string.Empty;
    private string _transferDetailDirectionText = string.Empty;
    private string _transferDetailPeerName = string.Empty;
    private string _transferDetailPeerAvatarUrl = string.Empty;
    private string _transferDetailPeerAvatarText = string.Empty;
    private string _transferDetailStatusText = string.Empty;
    private string _transferDetailRemarkText = string.Empty;
    private string _transferDetailTimeText = string.Empty;
    private string _transferDetailNoText = string.Empty;
    private string _transferDetailErrorText = string.Empty;
    /// <summary>
    /// Dedup window starting at MinValue, so it has already passed.
    /// </summary>
    private DateTimeOffset _startupUnreadDedupUntilUtc = DateTimeOffset.MinValue;
    private const int WalletBillPageSize = 20;
    private readonly QuadaLio.Infrastructure.Wallet.WalletService _walletService = new();
    private CancellationTokenSource? _walletLoadCts;
    private CancellationTokenSource? _walletPayPasswordCts;
    private bool _hasLoadedWallet;
    private bool _isWalletLoading;
    private bool _isWalletBillsLoading;
    private bool _isMoreWalletBillsLoading;
    private bool _hasMoreWalletBills;
    private bool _hasLoadedWalletBills;
    private bool _isWalletBillsPanelOpen;
    private bool _walletHasPayPassword;
    private bool _isWalletPayPasswordDialogOpen;
    private bool _isWalletPayPasswordSubmitting;
    private bool _isWalletPayPasswordChangeMode;
    private bool _walletPayPasswordResetSmsEnabled;
    /// <summary>
    /// 60 seconds between reset codes; the remaining cooldown starts at 0.
    /// </summary>
    private int _walletResetSmsResendIntervalSeconds = 60;
    private bool _isWalletResetPayPasswordDialogOpen;
    private bool _isWalletResetPayPasswordSubmitting;
    private bool _isWalletResetCodeSending;
    private bool _isWalletFrozen;
    private int _walletPayPasswordStepIndex;
    private int _walletResetCodeCooldownRemaining;
    private CancellationTokenSource? _walletPayPasswordResetCts;
    private CancellationTokenSource? _walletPayPasswordResetCountdownCts;
    private int _walletBillPage;
    private int _walletBillTotal;
    /// <summary>
    /// Balances start as the text "0.00".
    /// </summary>
    private string _walletBalanceDisplayText = "0.00";
    private string _walletFrozenBalanceDisplayText = "0.00";
    private string _walletStatusText = "未加载";
    private string _walletPayPasswordStatusText = string.Empty;
    private string _walletUpdatedAtText = string.Empty;
    private string _walletPayPasswordInput = string.Empty;
    private string _walletPayPasswordOldValue = string.Empty;
    private string _walletPayPasswordFirstValue = string.Empty;
    private string _walletResetPayPasswordCode = string.Empty;
    private string _walletResetPayPasswordNewPassword = string.Empty;
    private string _walletResetPayPasswordConfirmPassword = string.Empty;
    private string _walletResetPayPasswordStatusText = string.Empty;
    /// <summary>
    /// Default red-packet greeting, a traditional wish for good fortune, also the starting greeting
    /// text.
    /// </summary>
    private const string DefaultRedPacketGreeting = "恭喜发财，大吉大利";
    private CancellationTokenSource? _redPacketCts;
    private bool _isRedPacketDialogOpen;
    private bool _isRedPacketPayStep;
    private bool _isRedPacketSubmitting;
    private bool _isRedPacketErrorDialogOpen;
    private bool _redPacketHasPayPassword;
    private int _redPacketChatType;
    private int _redPacketPacketType;
    private string _redPacketAmountText = string.Empty;
    private string _redPacketCountText = string.Empty;
    private string _redPacketGreetingText = DefaultRedPacketGreeting;
    private string _redPacketPayPasswordInput = string.Empty;
    private string _redPacketTargetId = string.Empty;
    private string _redPacketTargetName = string.Empty;
    private string _redPacketTargetAvatarUrl = string.Empty;
    private string _redPacketTargetAvatarText = string.Empty;
    private string _redPacketBalanceText = "余额 -";
    private string _redPacketStatusText = string.Empty;
    private string _redPacketErrorMessage = string.Empty;
    /// <summary>
    /// Readonly memo created with the instance.
    /// </summary>
    private readonly RedPacketStateMemo _redPacketStateMemo = new();
    private CancellationTokenSource? _redPacketViewerCts;
    private ChatMessageItemViewModel? _redPacketViewerMessage;
    private RedPacketItem? _redPacketViewerDetail;
    /// <summary>
    /// Ids of packets claimed locally, default ordinal equality.
    /// </summary>
    private readonly HashSet<string> _locallyClaimedRedPacketIds = [];
    private int _redPacketClaimsPage;
    private bool _redPacketClaimsHasMore;
    /// <summary>
    /// 200 claims per page, with a page counter and has-more flag above.
    /// </summary>
    private const int RedPacketClaimPageSize = 200;
    private bool _isRedPacketCoverVisible;
    private bool _isRedPacketClaimsVisible;
    private bool _isRedPacketViewerLoading;
    private bool _isRedPacketClaiming;
    private bool _redPacketViewerIsMine;
    private double _redPacketOpenButtonAngle;
    /// <summary>
    /// Scale starts at 1, the identity, and the angle beside it at 0, so the button starts
    /// unrotated and unscaled.
    /// </summary>
    private double _redPacketOpenButtonScaleX = 1d;
    private string _redPacketViewerPacketId = string.Empty;
    private string _redPacketViewerSenderName = string.Empty;
    private string _redPacketViewerSenderAvatarUrl = string.Empty;
    private string _redPacketViewerSenderAvatarText = string.Empty;
    private string _redPacketViewerGreeting = string.Empty;
    private string _redPacketViewerStatusText = string.Empty;

    /// <summary>
    /// Session delta recovery reads 100 rows per page, at most 128 pages per recovery, which caps
    /// one recovery at 12,800 rows if every page is full.
    /// </summary>
    private const int SessionDeltaPageSize = 100;
    private const int SessionDeltaMaxPagesPerRecovery = 128;
    /// <summary>
    /// 4 pages within the 128-page bound.
    /// </summary>
    private const int SessionDeltaFastPageCount = 4;
    private readonly HashSet<string> _sessionPreviewKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile makes reads and writes visible across threads without caching, but it does not make
    /// a read followed by a write atomic.
    /// </summary>
    private volatile bool _hasSessionPreviewOverlay;
    /// <summary>
    /// Starts as an empty list of JsonElement rows, with the lifetime rule noted at
    /// _sessionListRows.
    /// </summary>
    private IReadOnlyList<JsonElement> _lastSessionPreviewRows = [];
    /// <summary>
    /// 100 conversations per session-group page.
    /// </summary>
    private const int SessionGroupConversationPageSize = 100;
}
