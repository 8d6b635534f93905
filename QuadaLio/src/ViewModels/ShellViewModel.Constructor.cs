/*
 * Sets up the main shell view-model in one constructor, in a fixed order. It first stores the
 * login session and the injected services, and derives the header name, account text and avatar.
 * It then builds the bindable commands, the navigation menu items, and the empty collections the
 * views bind to. Next, the feature Initialize* helpers run against those ready collections and
 * fields. Last, it subscribes every realtime handler, starts the TCP client with the same session,
 * and launches the first page loads without awaiting them.
 */
using System;
using Avalonia.Input.Platform;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.Notifications;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Points;
using QuadaLio.Infrastructure.PrettyNumbers;
using QuadaLio.Infrastructure.QrCodes;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Settings;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Users;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Infrastructure.Stickers;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Media;
using Avalonia.Threading;
using QRCoder;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// The three Action delegates and showToast are how the shell reports logout, forced logout,
    /// password change, session updates and toasts to its owner. The constructor only stores them.
    /// showToast, forcedLogoutRequested and loginPasswordChanged are kept as given. The services
    /// and stores are kept as fields so the other members of this partial class can share them.
    /// Nothing in the constructor blocks on I/O: the connection and the first loads are started and
    /// left running.
    /// </summary>
    public ShellViewModel(
        LoginSession session,
        Action logoutRequested,
        Action<string, string> forcedLogoutRequested,
        Action<LoginSession, string> loginPasswordChanged,
        Action<LoginSession> sessionUpdated,
        SessionService sessionService,
        MessageService messageService,
        FriendService friendService,
        GroupService groupService,
        UserService userService,
        MomentService momentService,
        WalletService walletService,
        PointsService pointsService,
        PrettyNumberService prettyNumberService,
        DeviceSessionService deviceSessionService,
        TcpMessageClient tcpMessageClient,
        StickerPackDownloadService stickerPackDownloadService,
        MediaUploadService mediaUploadService,
        SyncAckService syncAckService,
        ConversationSyncCursorStore conversationSyncCursorStore,
        LocalMessageStore localMessageStore,
        EndpointBootstrapService endpointBootstrapService,
        EndpointSettingsStore endpointSettingsStore,
        Action<string> showToast)
    {
        // The message rows' static icons and the shell's own static brushes are Avalonia objects,
        // so both types start on the UI thread before background work first reads them.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ChatMessageItemViewModel).TypeHandle);
        // RunClassConstructor runs a type's static constructor at most once per process. When a
        // later shell instance is created, these two calls return without doing anything.
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(ShellViewModel).TypeHandle);
        // Every injected dependency is stored before any Initialize* call or command lambda below
        // runs. Any of them that reads these fields therefore finds them already set.
        // _logoutRequested, assigned further down, is also set before LogoutCommand is created and
        // before any command can run.
        _session = session;
        _sessionUpdated = sessionUpdated;
        _sessionService = sessionService;
        _messageService = messageService;
        _friendService = friendService;
        _groupService = groupService;
        _userService = userService;
        _momentService = momentService;
        _walletService = walletService;
        _pointsService = pointsService;
        _prettyNumberService = prettyNumberService;
        _deviceSessionService = deviceSessionService;
        _tcpMessageClient = tcpMessageClient;
        _stickerPackDownloadService = stickerPackDownloadService;
        _mediaUploadService = mediaUploadService;
        _syncAckService = syncAckService;
        _conversationSyncCursorStore = conversationSyncCursorStore;
        _localMessageStore = localMessageStore;
        _endpointBootstrapService = endpointBootstrapService;
        _endpointSettingsStore = endpointSettingsStore;
        _showToast = showToast;
        _forcedLogoutRequested = forcedLogoutRequested;
        _loginPasswordChanged = loginPasswordChanged;
        // Uses the session's display name when it has visible characters. A null, empty or
        // whitespace-only name, for example "   ", falls back to the fixed literal label.
        DisplayName = string.IsNullOrWhiteSpace(session.DisplayName) ? "IMPC" : session.DisplayName;
        // Uses the username when it is not blank and the user id otherwise. For example, Username
        // "" with UserId "10086" gives "10086".
        AccountSummary = string.IsNullOrWhiteSpace(session.Username) ? session.UserId : session.Username;
        UserAvatarUrl = session.AvatarUrl;
        // The avatar text comes from the resolved DisplayName, not from session.DisplayName. A
        // session with no display name therefore gets avatar text built from the fallback label.
        UserAvatarText = BuildAvatarText(DisplayName);
        // Runs after all the store fields are assigned, so endpoint state is ready before the
        // endpoint commands below are built with their guards.
        InitializeEndpointSettings();
        _logoutRequested = logoutRequested;
        // Commands that open a dialog, drawer, section or profile pass
        // AsyncRelayCommand.SubmitCooldownMilliseconds as their initial cooldown. Close, toggle
        // and cancel commands leave that argument at its default. Keep this split when adding a
        // new command of either kind.
        LogoutCommand = new AsyncRelayCommand(LogoutAsync);
        OpenVirtualInstanceCommand = new RelayCommand(OpenVirtualInstance, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenEndpointSettingsCommand = new RelayCommand(OpenEndpointSettings, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        // Close, Apply and Switch share one guard. Each is disabled while any of
        // IsResolvingEndpoint, IsSwitchingEndpoint or IsAutoSwitchingEndpoint is true. That way
        // the settings cannot be closed or changed while an endpoint change is in progress.
        CloseEndpointSettingsCommand = new RelayCommand(CloseEndpointSettings, () => !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint);
        ApplyEndpointSettingsCommand = new AsyncRelayCommand(ApplyEndpointSettingsAsync, () => !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint);
        SwitchEndpointCommand = new AsyncRelayCommand(SwitchEndpointAsync, () => !IsResolvingEndpoint && !IsSwitchingEndpoint && !IsAutoSwitchingEndpoint);
        OpenEndpointNodeListCommand = new AsyncRelayCommand(OpenEndpointNodeListAsync, () => !IsEndpointNodeBusy);
        // The guard rejects a null parameter and any object that is not an
        // EndpointNodeItemViewModel. It also rejects a node whose CanSelect is false, and every
        // node while IsEndpointNodeBusy is set.
        SelectEndpointNodeCommand = new RelayCommand(
            SelectEndpointNode,
            item => item is EndpointNodeItemViewModel node && node.CanSelect && !IsEndpointNodeBusy);
        OpenPeerDetailDrawerCommand = new RelayCommand(OpenPeerDetailDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        ClosePeerDetailDrawerCommand = new RelayCommand(ClosePeerDetailDrawer);
        StartPeerRemarkEditCommand = new RelayCommand(StartPeerRemarkEdit);
        SavePeerRemarkCommand = new RelayCommand(SavePeerRemark);
        StartPeerTagsEditCommand = new RelayCommand(StartPeerTagsEdit);
        SavePeerTagsCommand = new RelayCommand(SavePeerTags);
        CancelPeerTagsEditCommand = new RelayCommand(CancelPeerTagsEdit);
        StartGroupDescriptionEditCommand = new RelayCommand(StartGroupDescriptionEdit);
        SaveGroupDescriptionCommand = new RelayCommand(SaveGroupDescription);
        CancelGroupDescriptionEditCommand = new RelayCommand(CancelGroupDescriptionEdit);
        StartGroupNoticeEditCommand = new RelayCommand(StartGroupNoticeEdit);
        SaveGroupNoticeCommand = new RelayCommand(SaveGroupNotice);
        CancelGroupNoticeEditCommand = new RelayCommand(CancelGroupNoticeEdit);
        OpenGroupNoticeDialogCommand = new RelayCommand(OpenGroupNoticeDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseGroupNoticeDialogCommand = new RelayCommand(CloseGroupNoticeDialog);
        ClearChatHistoryCommand = new RelayCommand(RequestClearChatHistory);
        DeleteFriendCommand = new RelayCommand(RequestDeleteFriend);
        LeaveOrDissolveGroupCommand = new RelayCommand(RequestLeaveOrDissolveGroup);
        OpenGroupQrCodeCommand = new RelayCommand(OpenGroupQrCodeDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseGroupQrCodeDrawerCommand = new RelayCommand(CloseGroupQrCodeDrawer);
        OpenGroupMembersDrawerCommand = new RelayCommand(OpenGroupMembersDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseGroupMembersDrawerCommand = new RelayCommand(CloseGroupMembersDrawer);
        GroupPreviewSlotCommand = new RelayCommand(HandleGroupPreviewSlot);
        CloseAddGroupMembersDrawerCommand = new RelayCommand(CloseAddGroupMembersDrawer);
        ToggleAddGroupMemberCommand = new RelayCommand(ToggleAddGroupMember);
        // Select-all passes true to the shared setter. Invert has its own method because it flips
        // each row on its own instead of setting one value for all.
        SelectAllAddGroupMembersCommand = new RelayCommand(_ => SetAddGroupMembersSelection(true));
        InvertAddGroupMembersCommand = new RelayCommand(_ => InvertAddGroupMembersSelection());
        // Submit ignores the command parameter. Whether it can run depends only on
        // CanSubmitAddGroupMembers, which is read each time the command is asked.
        SubmitAddGroupMembersCommand = new RelayCommand(
            _ => SubmitAddGroupMembers(),
            _ => CanSubmitAddGroupMembers);
        CloseRemoveGroupMembersDrawerCommand = new RelayCommand(CloseRemoveGroupMembersDrawer);
        ToggleRemoveGroupMemberCommand = new RelayCommand(ToggleRemoveGroupMember);
        SelectAllRemoveGroupMembersCommand = new RelayCommand(_ => SetRemoveGroupMembersSelection(true));
        InvertRemoveGroupMembersCommand = new RelayCommand(_ => InvertRemoveGroupMembersSelection());
        SubmitRemoveGroupMembersCommand = new RelayCommand(
            _ => SubmitRemoveGroupMembers(),
            _ => CanSubmitRemoveGroupMembers);
        OpenGroupManagementDrawerCommand = new RelayCommand(OpenGroupManagementDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseGroupManagementDrawerCommand = new RelayCommand(CloseGroupManagementDrawer);
        ConfirmDialogConfirmCommand = new AsyncRelayCommand(ConfirmDialogAsync);
        ConfirmDialogCancelCommand = new RelayCommand(CancelConfirmDialog);
        ToggleExpressionPanelCommand = new RelayCommand(ToggleExpressionPanel);
        SelectExpressionSectionCommand = new RelayCommand(SelectExpressionSection);
        UseExpressionItemCommand = new RelayCommand(UseExpressionItem);
        CancelMediaUploadCommand = new RelayCommand(CancelMediaUpload);
        CancelComposerQuoteCommand = new RelayCommand(CancelQuoteMessage);
        OpenQuotedMessageCommand = new RelayCommand(OpenQuotedMessage, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        ToggleMessageReactionFromBubbleCommand = new RelayCommand(ToggleMessageReactionFromBubble);
        OpenCardShareDialogCommand = new RelayCommand(_ => OpenCardShareDialog(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseCardShareDialogCommand = new RelayCommand(_ => CloseCardShareDialog());
        SelectCardShareTabCommand = new RelayCommand(SelectCardShareTab);
        SendSelectedCardShareCommand = new RelayCommand(SendSelectedCardShare);
        OpenPersonalRedPacketDialogCommand = new RelayCommand(_ => OpenPersonalRedPacketDialog(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseRedPacketDialogCommand = new RelayCommand(CloseRedPacketDialog);
        RedPacketNextStepCommand = new RelayCommand(ShowRedPacketPayStep);
        // Going back from the pay step is allowed only while that step is visible and no payment
        // is being submitted. The digit command ignores its parameter in the guard. Delete also
        // needs at least one entered character, so it is disabled on an empty password input.
        RedPacketBackToFormCommand = new RelayCommand(BackToRedPacketFormStep, () => IsRedPacketPayStepVisible && !IsRedPacketSubmitting);
        RedPacketPayDigitCommand = new RelayCommand(HandleRedPacketPayDigit, _ => IsRedPacketKeyboardEnabled);
        RedPacketPayDeleteCommand = new RelayCommand(DeleteRedPacketPayDigit, () => IsRedPacketKeyboardEnabled && !string.IsNullOrEmpty(_redPacketPayPasswordInput));
        SelectRedPacketTypeCommand = new RelayCommand(SelectRedPacketType);
        CloseRedPacketErrorCommand = new RelayCommand(_ => CloseRedPacketErrorDialog());
        OpenPersonalTransferDialogCommand = new RelayCommand(_ => OpenPersonalTransferDialog(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseTransferDialogCommand = new RelayCommand(CloseTransferDialog);
        TransferNextStepCommand = new RelayCommand(ShowTransferPayStep);
        // Same guards as the red packet pay step. Going back needs the pay step visible and no
        // submit in flight. Delete needs the keyboard enabled and a non-empty
        // _transferPayPasswordInput.
        TransferBackToFormCommand = new RelayCommand(BackToTransferFormStep, () => IsTransferPayStepVisible && !IsTransferSubmitting);
        TransferPayDigitCommand = new RelayCommand(HandleTransferPayDigit, _ => IsTransferKeyboardEnabled);
        TransferPayDeleteCommand = new RelayCommand(DeleteTransferPayDigit, () => IsTransferKeyboardEnabled && !string.IsNullOrEmpty(_transferPayPasswordInput));
        CloseTransferErrorCommand = new RelayCommand(_ => CloseTransferErrorDialog());
        CloseTransferDetailCommand = new RelayCommand(_ => CloseTransferDetail());
        // Closing the cover and closing the claims list both call CloseRedPacketViewer, so the two
        // views share one close path.
        CloseRedPacketCoverCommand = new RelayCommand(_ => CloseRedPacketViewer());
        CloseRedPacketClaimsCommand = new RelayCommand(_ => CloseRedPacketViewer());
        // Opening a claim and paging more claims are each gated by their own Can* property, read
        // on every CanExecute check.
        OpenRedPacketClaimCommand = new AsyncRelayCommand(OpenRedPacketClaimAsync, () => CanOpenRedPacketClaim);
        LoadMoreRedPacketClaimsCommand = new AsyncRelayCommand(LoadMoreRedPacketClaimsAsync, () => CanLoadMoreRedPacketClaims);
        CloseForwardDialogCommand = new RelayCommand(CloseForwardDialog);
        ToggleForwardMessageSelectionCommand = new RelayCommand(ToggleForwardMessageSelection);
        SelectAllForwardMessagesCommand = new RelayCommand(_ => SetForwardMessageSelection(true));
        InvertForwardMessagesCommand = new RelayCommand(_ => InvertForwardMessageSelection());
        ContinueForwardTargetSelectCommand = new RelayCommand(_ => ContinueForwardTargetSelect());
        BackForwardSelectionCommand = new RelayCommand(_ => BackForwardSelection());
        SelectForwardTargetTabCommand = new RelayCommand(SelectForwardTargetTab);
        SendForwardToTargetCommand = new RelayCommand(SendForwardToTarget);
        ToggleForwardTargetSelectionCommand = new RelayCommand(ToggleForwardTargetSelection);
        // The value passed is the opposite of AreAllVisibleForwardTargetsSelected. If every
        // visible target is already selected, the command passes false and clears them. Otherwise
        // it passes true and selects them all. So one button switches between select-all and
        // clear-all.
        SetAllForwardVisibleTargetsCommand = new RelayCommand(_ => SetForwardVisibleTargets(!AreAllVisibleForwardTargetsSelected));
        ClearForwardTargetsCommand = new RelayCommand(_ => ClearForwardTargets());
        // The task from SendForwardToSelectedTargetsAsync is discarded. The command returns as
        // soon as the send starts, without waiting for it to finish.
        SendForwardToSelectedTargetsCommand = new RelayCommand(_ => _ = SendForwardToSelectedTargetsAsync());
        OpenMessageSenderProfileCommand = new RelayCommand(OpenMessageSenderProfile, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenPersonalCardProfileCommand = new RelayCommand(OpenPersonalCardProfile, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseGroupCardProfileDialogCommand = new RelayCommand(_ => CloseGroupCardProfileDialog());
        // The profile dialog's chat, send, delete and add actions each take their CanExecute from
        // a visibility or capability property. A hidden action is therefore also not executable.
        GroupCardProfileStartChatCommand = new RelayCommand(_ => StartGroupCardProfileChat(), _ => CanUseGroupCardProfileAction);
        CloseMemberProfileDialogCommand = new RelayCommand(_ => CloseMemberProfileDialog());
        MemberProfileSendMessageCommand = new RelayCommand(_ => OpenMemberProfileConversation(), _ => IsMemberProfileFriendActionVisible);
        MemberProfileDeleteFriendCommand = new RelayCommand(_ => RequestDeleteMemberProfileFriend(), _ => IsMemberProfileFriendActionVisible);
        MemberProfileAddFriendCommand = new RelayCommand(_ => OpenMemberProfileApplyDialog(), _ => IsMemberProfileAddActionVisible);
        DownloadSelectedStickerPackCommand = new RelayCommand(_ => DownloadSelectedStickerPack());
        SelectSettingsSectionCommand = new RelayCommand(SelectSettingsSection, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        SelectNotificationSoundCommand = new RelayCommand(SelectNotificationSound);
        PreviewNotificationSoundCommand = new RelayCommand(PreviewNotificationSound);
        OpenSystemNotificationSettingsCommand = new RelayCommand(OpenSystemNotificationSettings, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenChangeLoginPasswordDialogCommand = new RelayCommand(_ => OpenChangeLoginPasswordDialog(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseChangeLoginPasswordDialogCommand = new RelayCommand(_ => CloseChangeLoginPasswordDialog());
        SubmitChangeLoginPasswordCommand = new AsyncRelayCommand(SubmitChangeLoginPasswordAsync, () => CanSubmitChangeLoginPassword);
        // Refresh passes true and load-more passes false to the same loader. Refresh is disabled
        // while either the first load or a load-more is running. Load-more depends only on
        // CanLoadMoreBlacklist.
        RefreshDeviceSettingsCommand = new AsyncRelayCommand(() => LoadDeviceSettingsAsync(true), () => !IsDeviceActionBusy);
        LoadMoreDeviceSessionsCommand = new AsyncRelayCommand(LoadMoreDeviceSessionsAsync, () => CanLoadMoreDeviceSessions);
        RefreshBlacklistCommand = new AsyncRelayCommand(() => LoadBlacklistAsync(true), () => !IsBlacklistLoading && !IsBlacklistLoadingMore);
        LoadMoreBlacklistCommand = new AsyncRelayCommand(() => LoadBlacklistAsync(false), () => CanLoadMoreBlacklist);
        OpenBlacklistDrawerCommand = new RelayCommand(_ => OpenBlacklistDrawer(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseBlacklistDrawerCommand = new RelayCommand(_ => CloseBlacklistDrawer());
        OpenBlacklistConversationCommand = new RelayCommand(OpenBlacklistConversation, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        SetDeviceAutoTerminateCommand = new RelayCommand(SetDeviceAutoTerminate);
        // Cleanup and terminate-other-devices share CanUseDeviceActions, so they are enabled and
        // disabled together.
        CleanupOldDeviceSessionsCommand = new RelayCommand(_ => RequestCleanupOldDeviceSessions(), _ => CanUseDeviceActions);
        TerminateOtherDevicesCommand = new RelayCommand(_ => RequestTerminateOtherDevices(), _ => CanUseDeviceActions);
        SelectGeneralFontSizeCommand = new RelayCommand(SelectGeneralFontSize);
        SelectGeneralThemeModeCommand = new RelayCommand(SelectGeneralThemeMode);
        SelectGeneralSkinColorCommand = new RelayCommand(SelectGeneralSkinColor);
        SelectGeneralLanguageCommand = new RelayCommand(SelectGeneralLanguage);
        CalculateStorageUsageCommand = new AsyncRelayCommand(CalculateStorageUsageAsync, () => CanCalculateStorageUsage);
        ClearStorageCacheCommand = new RelayCommand(_ => RequestClearStorageCache(), _ => CanClearStorageCache);
        // The Refresh* commands pass true to their loaders. The initial loads at the end of the
        // constructor pass false to the same methods.
        RefreshConversationsCommand = new AsyncRelayCommand(() => LoadConversationsAsync(true), () => !IsConversationLoading);
        SelectConversationFilterCommand = new RelayCommand(SelectConversationFilter);
        SelectNavigationMenuCommand = new RelayCommand(SelectNavigationMenu, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        RefreshSessionGroupsCommand = new AsyncRelayCommand(() => LoadSessionGroupsPageAsync(true), () => !IsSessionGroupsLoading);
        ToggleSessionGroupExpansionCommand = new RelayCommand(ToggleSessionGroupExpansion);
        ToggleSessionGroupNavigationCommand = new RelayCommand(_ => ToggleSessionGroupNavigation());
        OpenSessionGroupFromNavigationCommand = new RelayCommand(OpenSessionGroupFromNavigation, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenCreateSessionGroupDialogCommand = new RelayCommand(_ => OpenSessionGroupCreateDialog(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        // Rename and delete share CanManageSessionGroupParameter as their guard. That guard takes
        // the command parameter, so it is checked against the specific group row.
        OpenRenameSessionGroupDialogCommand = new RelayCommand(OpenSessionGroupRenameDialog, CanManageSessionGroupParameter, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        DeleteSessionGroupCommand = new RelayCommand(RequestDeleteSessionGroup, CanManageSessionGroupParameter);
        CloseSessionGroupDialogCommand = new RelayCommand(_ => CloseSessionGroupDialog());
        SubmitSessionGroupDialogCommand = new AsyncRelayCommand(SubmitSessionGroupDialogAsync, () => CanSubmitSessionGroupDialog);
        OpenSessionGroupConversationCommand = new RelayCommand(OpenSessionGroupConversation, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        RefreshContactsCommand = new AsyncRelayCommand(() => RefreshContactsAsync(true), () => !IsContactLoading);
        RefreshMyProfileCommand = new AsyncRelayCommand(() => LoadMyProfileAsync(true), () => !IsMyProfileLoading);
        RefreshWalletCommand = new AsyncRelayCommand(() => LoadWalletAsync(true), () => !IsWalletLoading);
        LoadMoreWalletBillsCommand = new AsyncRelayCommand(LoadMoreWalletBillsAsync, () => !IsWalletBillsLoading && !IsMoreWalletBillsLoading);
        WalletRechargeCommand = new RelayCommand(ShowWalletRecharge, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        WalletWithdrawCommand = new RelayCommand(ShowWalletWithdraw, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        WalletShowBillsCommand = new AsyncRelayCommand(OpenWalletBillsAsync, () => !IsWalletBillsLoading);
        OpenWalletPayPasswordDialogCommand = new RelayCommand(OpenWalletPayPasswordDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseWalletPayPasswordDialogCommand = new RelayCommand(CloseWalletPayPasswordDialog);
        WalletPayPasswordDigitCommand = new RelayCommand(HandleWalletPayPasswordDigit);
        WalletPayPasswordDeleteCommand = new RelayCommand(DeleteWalletPayPasswordDigit);
        OpenWalletResetPayPasswordDialogCommand = new RelayCommand(OpenWalletResetPayPasswordDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseWalletResetPayPasswordDialogCommand = new RelayCommand(CloseWalletResetPayPasswordDialog, () => !IsWalletResetPayPasswordSubmitting);
        SendWalletResetPayPasswordSmsCodeCommand = new AsyncRelayCommand(SendWalletResetPayPasswordSmsCodeAsync, () => CanSendWalletResetPayPasswordSmsCode);
        SubmitWalletResetPayPasswordCommand = new AsyncRelayCommand(SubmitWalletResetPayPasswordAsync, () => CanSubmitWalletResetPayPassword);
        RefreshPointsCommand = new AsyncRelayCommand(() => LoadPointsAsync(true), () => !IsPointsLoading);
        PointsSignInCommand = new AsyncRelayCommand(SignInPointsAsync, () => CanSignInPoints);
        // Previous shifts the points month by -1 and next by +1. Both pass a cooldown of 0 so
        // repeated clicks are not throttled. Next also needs CanShowNextPointsMonth, and both are
        // disabled while points are loading.
        PointsPreviousMonthCommand = new RelayCommand(() => ShiftPointsMonth(-1), () => !IsPointsLoading, initialCooldownMilliseconds: 0);
        PointsNextMonthCommand = new RelayCommand(() => ShiftPointsMonth(1), () => CanShowNextPointsMonth && !IsPointsLoading, initialCooldownMilliseconds: 0);
        OpenPointsConvertDialogCommand = new RelayCommand(OpenPointsConvertDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        ClosePointsConvertDialogCommand = new RelayCommand(ClosePointsConvertDialog, () => !IsPointsConverting);
        OpenPointsRecentLogsCommand = new RelayCommand(OpenPointsRecentLogs, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        SubmitPointsConvertCommand = new AsyncRelayCommand(ConvertPointsAsync, () => CanSubmitPointsConvert);
        RefreshPrettyNumberCommand = new AsyncRelayCommand(() => RefreshPrettyNumberAsync(), () => !IsPrettyNumberLoading);
        SearchPrettyNumberCommand = new AsyncRelayCommand(SearchPrettyNumberAsync, () => !IsPrettyNumberShopLoading);
        SelectPrettyNumberSectionCommand = new RelayCommand(SelectPrettyNumberSection, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        SelectPrettyNumberTagCommand = new RelayCommand(SelectPrettyNumberTag);
        SelectPrettyNumberShopItemCommand = new RelayCommand(SelectPrettyNumberShopItem);
        SelectPrettyNumberPriceCommand = new RelayCommand(SelectPrettyNumberPrice);
        OpenPrettyNumberBuyDialogCommand = new RelayCommand(OpenPrettyNumberBuyDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        ClosePrettyNumberBuyDialogCommand = new RelayCommand(ClosePrettyNumberBuyDialog, () => !IsPrettyNumberCreatingOrder);
        BuyPrettyNumberCommand = new AsyncRelayCommand(BuyPrettyNumberAsync, () => CanBuySelectedPrettyNumber);
        OpenPrettyNumberRenewDialogCommand = new RelayCommand(OpenPrettyNumberRenewDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        ClosePrettyNumberRenewDialogCommand = new RelayCommand(ClosePrettyNumberRenewDialog, () => !IsPrettyNumberCreatingOrder);
        SelectPrettyNumberRenewDurationCommand = new RelayCommand(SelectPrettyNumberRenewDuration);
        // Renewal can be submitted only when a mine item is chosen for renewal, a duration is
        // chosen, and no order is being created. Clearing either selection disables the command.
        SubmitPrettyNumberRenewCommand = new AsyncRelayCommand(
            SubmitPrettyNumberRenewAsync,
            () => _selectedPrettyNumberMineForRenew is not null && SelectedPrettyNumberRenewDuration is not null && !IsPrettyNumberCreatingOrder);
        ClosePrettyNumberPayDialogCommand = new RelayCommand(ClosePrettyNumberPayDialog, () => !IsPrettyNumberPaying);
        PrettyNumberPayDigitCommand = new RelayCommand(HandlePrettyNumberPayDigit);
        PrettyNumberPayDeleteCommand = new RelayCommand(DeletePrettyNumberPayDigit);
        RefreshMomentsCommand = new AsyncRelayCommand(() => LoadMomentsAsync(true), () => !IsMomentsLoading);
        // Load-more needs HasMoreMoments and no load of either kind running. A refresh and a page
        // load therefore never overlap.
        LoadMoreMomentsCommand = new AsyncRelayCommand(LoadMoreMomentsAsync, () => HasMoreMoments && !IsMomentsLoading && !IsMoreMomentsLoading);
        SelectMomentsSectionCommand = new RelayCommand(SelectMomentsSection, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        OpenMomentComposerCommand = new RelayCommand(OpenMomentComposer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseMomentComposerCommand = new RelayCommand(CloseMomentComposer, () => !IsMomentPublishing);
        PublishMomentCommand = new AsyncRelayCommand(PublishMomentAsync, () => CanPublishMoment);
        RemoveMomentAttachmentCommand = new RelayCommand(RemoveMomentAttachment);
        SelectMomentVisibilityCommand = new RelayCommand(SelectMomentVisibility);
        ToggleMomentAudienceFriendCommand = new RelayCommand(ToggleMomentAudienceFriend);
        // The parameter falls back to SelectedMoment when it is not a MomentItemViewModel. The
        // guard mirrors this: it passes when the parameter is a moment or a moment is selected. It
        // fails only when both are missing.
        ToggleMomentLikeCommand = new RelayCommand(item => ToggleMomentLikeAsync(item as MomentItemViewModel ?? SelectedMoment), item => item is MomentItemViewModel || SelectedMoment is not null);
        // A parameter that is not a moment leaves SelectedMoment as it is, so a stray parameter
        // does not clear the open detail.
        OpenMomentDetailCommand = new RelayCommand(item => SelectedMoment = item as MomentItemViewModel ?? SelectedMoment, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        LoadMoreMomentCommentsCommand = new AsyncRelayCommand(LoadMoreMomentCommentsAsync, () => HasMoreMomentComments && !IsMoreMomentCommentsLoading);
        SubmitMomentCommentCommand = new AsyncRelayCommand(SubmitMomentCommentAsync, () => SelectedMoment is not null && !string.IsNullOrWhiteSpace(MomentCommentText));
        // Uses the same fallback as the like command. The property pattern fails on null, so there
        // must be a moment and its CanDelete must be true.
        DeleteMomentCommand = new RelayCommand(item => DeleteMomentAsync(item as MomentItemViewModel ?? SelectedMoment), item => (item as MomentItemViewModel ?? SelectedMoment) is { CanDelete: true });
        // A comment can be deleted only when the parameter is a MomentCommentItemViewModel with
        // IsMine set. There is no fallback to a selected comment.
        DeleteMomentCommentCommand = new RelayCommand(item => DeleteMomentCommentAsync(item as MomentCommentItemViewModel), item => item is MomentCommentItemViewModel { IsMine: true });
        OpenMomentNotificationsCommand = new AsyncRelayCommand(OpenMomentNotificationsAsync, () => !IsMomentNotificationsLoading);
        LoadMoreMomentNotificationsCommand = new AsyncRelayCommand(() => LoadMomentNotificationsAsync(false), () => HasMoreMomentNotifications && !IsMomentNotificationsLoading && !IsMoreMomentNotificationsLoading);
        // Closing notifications only hides the panel. The loaded notification list is kept.
        CloseMomentNotificationsCommand = new RelayCommand(() => IsMomentNotificationsPanelVisible = false);
        OpenMomentNotificationMomentCommand = new RelayCommand(item => OpenMomentFromNotificationAsync(item as MomentNotificationItemViewModel), item => item is MomentNotificationItemViewModel, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        StartMyProfileEditCommand = new RelayCommand(StartMyProfileEdit);
        CancelMyProfileEditCommand = new RelayCommand(CancelMyProfileEdit);
        SaveMyProfileCommand = new RelayCommand(_ => SaveMyProfile(), _ => CanSaveMyProfile);
        StartMyProfileNicknameEditCommand = new RelayCommand(StartMyProfileNicknameEdit, () => !IsMyProfileSaving);
        SaveMyProfileNicknameCommand = new RelayCommand(_ => SaveMyProfileNickname(), _ => CanSaveMyProfileNickname);
        CancelMyProfileNicknameEditCommand = new RelayCommand(CancelMyProfileNicknameEdit, () => !IsMyProfileSaving);
        StartMyProfileBioEditCommand = new RelayCommand(StartMyProfileBioEdit, () => !IsMyProfileSaving);
        SaveMyProfileBioCommand = new RelayCommand(_ => SaveMyProfileBio(), _ => CanSaveMyProfileBio);
        CancelMyProfileBioEditCommand = new RelayCommand(CancelMyProfileBioEdit, () => !IsMyProfileSaving);
        OpenMyProfileQrDrawerCommand = new RelayCommand(OpenMyProfileQrDrawer, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseMyProfileQrDrawerCommand = new RelayCommand(CloseMyProfileQrDrawer);
        ContactAddCommand = new RelayCommand(ToggleContactAddMenu);
        OpenAddFriendDialogCommand = new RelayCommand(OpenAddFriendDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseAddFriendDialogCommand = new RelayCommand(CloseAddFriendDialog);
        ShowCreateGroupPlaceholderCommand = new RelayCommand(ShowCreateGroupPlaceholder);
        OpenCreateGroupDialogCommand = new RelayCommand(OpenCreateGroupDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        CloseCreateGroupDialogCommand = new RelayCommand(CloseCreateGroupDialog);
        ToggleCreateGroupMemberCommand = new RelayCommand(ToggleCreateGroupMember);
        SelectAllCreateGroupMembersCommand = new RelayCommand(_ => SetCreateGroupMembersSelection(true));
        InvertCreateGroupMembersCommand = new RelayCommand(_ => InvertCreateGroupMembersSelection());
        SubmitCreateGroupCommand = new RelayCommand(_ => SubmitCreateGroup(), _ => CanSubmitCreateGroup);
        RequestFriendApplicationCommand = new RelayCommand(OpenFriendApplyDialog, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        // A friend application can be submitted only when no submit is running, a target is
        // pending, and the message has visible text.
        SubmitFriendApplicationCommand = new RelayCommand(_ => SubmitFriendApplication(), _ => !IsFriendApplySubmitting && PendingFriendApplyTarget is not null && !string.IsNullOrWhiteSpace(FriendApplyMessage));
        CancelFriendApplicationCommand = new RelayCommand(CancelFriendApplication);
        SelectContactTabCommand = new RelayCommand(SelectContactTab, initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        // Approve and reject share HandleFriendApplication and differ only in the bool they pass:
        // true approves, false rejects.
        ApproveFriendApplicationCommand = new RelayCommand(item => HandleFriendApplication(item, true));
        RejectFriendApplicationCommand = new RelayCommand(item => HandleFriendApplication(item, false));
        StartContactFriendChatCommand = new RelayCommand(_ => StartContactFriendChat(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        DeleteContactFriendCommand = new RelayCommand(_ => RequestDeleteContactFriend());
        StartContactGroupChatCommand = new RelayCommand(_ => StartContactGroupChat(), initialCooldownMilliseconds: AsyncRelayCommand.SubmitCooldownMilliseconds);
        // Runs after all commands exist, so the batch send assistant can use the shell's commands
        // once they are set.
        InitializeBatchSendAssistant();

        // Each menu item takes an id, a display label, an SVG-style path string drawn as its icon
        // in a 24-unit box, and an empty fourth argument. The ids are the keys the rest of the
        // shell checks, so change them only together with those checks.
        var messages = new MenuItemViewModel("messages", "消息", "M4 5 C4 3.9 4.9 3 6 3 H18 C19.1 3 20 3.9 20 5 V14 C20 15.1 19.1 16 18 16 H9 L4 20 V5 Z", string.Empty);
        // The session groups entry is kept in a property, while the others are locals. It is in
        // MenuItems but in none of the three navigation lists, so the shell reaches it some other
        // way.
        SessionGroupsMenuItem = new MenuItemViewModel("session-groups", "分组", "M4 7.5 C4 6.7 4.7 6 5.5 6 H10 L12 8 H18.5 C19.3 8 20 8.7 20 9.5 V17.5 C20 18.3 19.3 19 18.5 19 H5.5 C4.7 19 4 18.3 4 17.5 V7.5 Z", string.Empty);
        var doudizhu = new MenuItemViewModel(DoudizhuMenuId, "斗地主", "M12 2 C10 5 4 8 4 12 C4 15 7 17 10 15 L9 21 H15 L14 15 C17 17 20 15 20 12 C20 8 14 5 12 2 Z", string.Empty);
        var contacts = new MenuItemViewModel("contacts", "联系人", "M12 12 C14.2 12 16 10.2 16 8 C16 5.8 14.2 4 12 4 C9.8 4 8 5.8 8 8 C8 10.2 9.8 12 12 12 Z M5 21 C5 17.1 8.1 14 12 14 C15.9 14 19 17.1 19 21 H5 Z", string.Empty);
        var moments = new MenuItemViewModel("moments", "朋友圈", "M5 4 H19 C20.1 4 21 4.9 21 6 V18 C21 19.1 20.1 20 19 20 H5 C3.9 20 3 19.1 3 18 V6 C3 4.9 3.9 4 5 4 Z M5 6 V16.7 L8.4 13.3 C8.8 12.9 9.4 12.9 9.8 13.3 L11.6 15.1 L14.8 10.8 C15.2 10.3 15.9 10.3 16.3 10.8 L19 14.4 V6 Z M8.2 10.2 C9.2 10.2 10 9.4 10 8.4 C10 7.4 9.2 6.6 8.2 6.6 C7.2 6.6 6.4 7.4 6.4 8.4 C6.4 9.4 7.2 10.2 8.2 10.2 Z", string.Empty);
        var points = new MenuItemViewModel("points", "积分", "M12 4 C7.6 4 4 5.8 4 8 C4 10.2 7.6 12 12 12 C16.4 12 20 10.2 20 8 C20 5.8 16.4 4 12 4 Z M4 12 C4 14.2 7.6 16 12 16 C16.4 16 20 14.2 20 12 M4 16 C4 18.2 7.6 20 12 20 C16.4 20 20 18.2 20 16", string.Empty);
        var vanity = new MenuItemViewModel("vanity", "靓号", "M12 3 L14.7 8.5 L20.8 9.4 L16.4 13.7 L17.5 19.8 L12 16.9 L6.5 19.8 L7.6 13.7 L3.2 9.4 L9.3 8.5 Z", string.Empty);
        var wallet = new MenuItemViewModel("wallet", "钱包", "M4 6 C4 4.9 4.9 4 6 4 H18 C19.1 4 20 4.9 20 6 V18 C20 19.1 19.1 20 18 20 H6 C4.9 20 4 19.1 4 18 V6 Z M15 11 C14.4 11 14 11.4 14 12 C14 12.6 14.4 13 15 13 H20 V11 H15 Z", string.Empty);
        var settings = new MenuItemViewModel("settings", "设置", "M12 8 C14.2 8 16 9.8 16 12 C16 14.2 14.2 16 12 16 C9.8 16 8 14.2 8 12 C8 9.8 9.8 8 12 8 Z M11 2 H13 L13.6 5 C14.2 5.2 14.8 5.4 15.3 5.7 L17.9 4 L20 7.6 L17.4 9.3 C17.5 9.9 17.6 10.4 17.6 11 C17.6 11.6 17.5 12.1 17.4 12.7 L20 14.4 L17.9 18 L15.3 16.3 C14.8 16.6 14.2 16.8 13.6 17 L13 20 H11 L10.4 17 C9.8 16.8 9.2 16.6 8.7 16.3 L6.1 18 L4 14.4 L6.6 12.7 C6.5 12.1 6.4 11.6 6.4 11 C6.4 10.4 6.5 9.9 6.6 9.3 L4 7.6 L6.1 4 L8.7 5.7 C9.2 5.4 9.8 5.2 10.4 5 Z", string.Empty);
        var profile = new MenuItemViewModel("profile", "我的", "M12 13 C14.8 13 17 10.8 17 8 C17 5.2 14.8 3 12 3 C9.2 3 7 5.2 7 8 C7 10.8 9.2 13 12 13 Z M4 21 C4 17.1 7.6 15 12 15 C16.4 15 20 17.1 20 21 H4 Z", string.Empty);
        // The order sets the index: MenuItems[0] is the messages entry, which is chosen as the
        // starting selection near the end of the constructor. Putting another item first would
        // change the screen shown at startup.
        MenuItems = new ObservableCollection<MenuItemViewModel>
        {
            messages,
            SessionGroupsMenuItem,
            doudizhu,
            contacts,
            moments,
            points,
            vanity,
            wallet,
            settings,
            profile
        };
        // The three navigation lists together hold nine of the ten items and share the same
        // instances as MenuItems. Selection state on an item is therefore the same object in both
        // places. The bottom list puts profile before settings, the reverse of MenuItems.
        NavigationTopItems = new ObservableCollection<MenuItemViewModel>
        {
            messages
        };
        NavigationMainItems = new ObservableCollection<MenuItemViewModel>
        {
            doudizhu,
            contacts,
            moments,
            points,
            vanity,
            wallet
        };
        NavigationBottomItems = new ObservableCollection<MenuItemViewModel>
        {
            profile,
            settings
        };
        // The change handler is attached right after the collection is created.
        // OnConversationsChanged therefore sees every later change, including the bulk fill from
        // the first conversation load.
        Conversations = new BulkObservableCollection<ConversationItemViewModel>();
        Conversations.CollectionChanged += OnConversationsChanged;
        // The filters are built first and then applied once, so the filtered view is consistent
        // even before any conversation arrives.
        InitializeConversationFilters();
        RefreshConversationFilter();
        // The first tab, friends, is selected at startup, and the first account list load below
        // also asks for "friends". That way the selected tab and the first loaded list match.
        ContactTabs = new ObservableCollection<ContactTabViewModel>
        {
            new ContactTabViewModel("friends", "全部好友"),
            new ContactTabViewModel("groups", "我的群组"),
            new ContactTabViewModel("applications", "好友申请"),
            new ContactTabViewModel("tags", "好友标签"),
            new ContactTabViewModel("batch-send", "群发助手")
        };
        SessionGroupItems = new ObservableCollection<SessionGroupItemViewModel>();
        SessionGroupConversations = new ObservableCollection<ConversationItemViewModel>();
        SettingsSections = new ObservableCollection<SettingsSectionItemViewModel>(BuildSettingsSections());
        InitializePrettyNumberSections();
        NotificationSoundItems = new ObservableCollection<NotificationSoundItemViewModel>();
        DeviceSessionItems = new ObservableCollection<DeviceSessionItemViewModel>();
        BlacklistItems = new ObservableCollection<BlacklistFriendItemViewModel>();
        ContactFriends = new BulkObservableCollection<ContactFriendItemViewModel>();
        FilteredContactFriends = new BulkObservableCollection<ContactFriendItemViewModel>();
        ContactGroups = new ObservableCollection<ContactGroupItemViewModel>();
        FilteredContactGroups = new ObservableCollection<ContactGroupItemViewModel>();
        ContactApplications = new ObservableCollection<ContactApplicationItemViewModel>();
        FilteredContactApplications = new ObservableCollection<ContactApplicationItemViewModel>();
        ContactTags = new ObservableCollection<ContactTagItemViewModel>();
        FilteredContactTags = new ObservableCollection<ContactTagItemViewModel>();
        ContactTagFriends = new ObservableCollection<ContactFriendItemViewModel>();
        FilteredContactTagFriends = new ObservableCollection<ContactFriendItemViewModel>();
        FriendSearchResults = new ObservableCollection<FriendSearchResultItemViewModel>();
        CreateGroupMembers = new BulkObservableCollection<CreateGroupMemberItemViewModel>();
        FilteredCreateGroupMembers = new BulkObservableCollection<CreateGroupMemberItemViewModel>();
        Messages = new BulkObservableCollection<ChatMessageItemViewModel>();
        ChatGroupPreviewSlots = new ObservableCollection<GroupPreviewSlotViewModel>();
        ChatGroupMembers = new ObservableCollection<GroupMemberItemViewModel>();
        FilteredChatGroupMembers = new ObservableCollection<GroupMemberItemViewModel>();
        MomentItems = new ObservableCollection<MomentItemViewModel>();
        SelectedMomentLikes = new ObservableCollection<MomentLikeUserViewModel>();
        SelectedMomentComments = new ObservableCollection<MomentCommentItemViewModel>();
        MomentComposerAttachments = new ObservableCollection<MomentAttachmentDraftViewModel>();
        MomentAudienceFriends = new ObservableCollection<MomentAudienceFriendItemViewModel>();
        PagedMomentAudienceFriends = new ObservableCollection<MomentAudienceFriendItemViewModel>();
        MomentNotifications = new ObservableCollection<MomentNotificationItemViewModel>();
        CommonEmojiItems = new ObservableCollection<ComposerExpressionItemViewModel>();
        BuiltInEmojiItems = new ObservableCollection<ComposerExpressionItemViewModel>();
        MyExpressionItems = new ObservableCollection<ComposerExpressionItemViewModel>();
        StickerPacks = new ObservableCollection<StickerPackTabItemViewModel>();
        // One tab is added for each locally installed pack manifest, in the order the store
        // returns them. Each tab gets the pack's id, name, version, an empty fourth value, and its
        // sticker count.
        foreach (var localPack in StickerPackLocalStore.ListInstalledPackManifests())
        {
            StickerPacks.Add(new StickerPackTabItemViewModel(localPack.Id, localPack.Name, localPack.Version, string.Empty, localPack.Stickers.Count));
        }

        // With at least one pack, the first one is marked selected and its id and name are cached.
        // With none, the selected-pack fields stay at their defaults.
        if (StickerPacks.Count > 0)
        {
            StickerPacks[0].IsSelected = true;
            _selectedStickerPackId = StickerPacks[0].Id;
            _selectedStickerPackName = StickerPacks[0].Name;
        }
        // Created empty even when a pack is selected above. The constructor does not fill it with
        // that pack's stickers.
        SelectedStickerPackItems = new ObservableCollection<ComposerExpressionItemViewModel>();
        EndpointNodes = new ObservableCollection<EndpointNodeItemViewModel>();
        // These feature initializers run after every shared collection and command exists, so they
        // can fill or subscribe to them.
        InitializeAIAssistant();
        InitializeChannels();
        InitializePrivateCalls();
        InitializeGomoku();
        InitializeDoudizhu();
        InitializeSettings();
        InitializeListSync();
        // Started without awaiting and tied to ShellLifetimeToken. It runs in the background for
        // as long as that token allows.
        RunGroupMessageAntiEntropyAsync(ShellLifetimeToken);
        // The starting menu and contact tab are set only after the collections and feature state
        // are ready, so any work their setters do finds everything in place.
        SelectedMenuItem = MenuItems[0];
        SelectedContactTab = ContactTabs[0];

        // Subscribe before connecting so TCP can push a message that arrives
        // immediately after login without racing the first HTTP paging request.
        _tcpMessageClient.MessageReceived += OnRealtimeMessageReceived;
        // This is a static event on ConversationClearStore, not on the TCP client. It is
        // subscribed here with the realtime handlers so cleared history is reflected in the open
        // shell.
        ConversationClearStore.Changed += OnConversationHistoryCleared;
        _tcpMessageClient.MessageEditedReceived += OnRealtimeMessageEdited;
        _tcpMessageClient.GroupMessageNotificationsReceived += OnGroupMessageNotificationsReceived;
        _tcpMessageClient.WalletRedPacketChangedReceived += OnWalletRedPacketChangedReceived;
        _tcpMessageClient.FriendApplicationChangedReceived += OnFriendApplicationChangedReceived;
        _tcpMessageClient.MomentNotificationReceived += OnMomentNotificationReceived;
        _tcpMessageClient.GroupMemberSendMuteUpdatedReceived += OnGroupMemberSendMuteUpdatedReceived;
        _tcpMessageClient.GroupMemberRoleUpdatedReceived += OnGroupMemberRoleUpdatedReceived;
        _tcpMessageClient.GroupMemberNicknameUpdatedReceived += OnGroupMemberNicknameUpdatedReceived;
        _tcpMessageClient.ReadReceiptReceived += OnReadReceiptReceived;
        _tcpMessageClient.SessionUnreadSyncedReceived += OnSessionUnreadSyncedReceived;
        _tcpMessageClient.MessagePinChangedReceived += OnRealtimeMessagePinChangedReceived;
        _tcpMessageClient.MessageReactionChangedReceived += OnRealtimeMessageReactionChangedReceived;
        _tcpMessageClient.UserPresenceChanged += OnUserPresenceChanged;
        _tcpMessageClient.EndpointConfigurationChangedReceived += OnEndpointConfigurationChangedReceived;
        // Connection state, failure, notice, token refresh and kick handlers are attached before
        // StartAsync, like the message handlers. Any connection event raised during startup
        // therefore reaches the shell.
        _tcpMessageClient.ConnectionStateChanged += OnRealtimeConnectionStateChanged;
        _tcpMessageClient.ConnectionFailure += OnRealtimeConnectionFailure;
        _tcpMessageClient.ConnectionNotice += OnRealtimeConnectionNotice;
        _tcpMessageClient.SessionTokenRefreshed += OnSessionTokenRefreshed;
        _tcpMessageClient.AuthKickedReceived += OnAuthKickedReceived;
        // The same session used for the header is handed to the client. The call is not awaited,
        // so the constructor goes on while the connection is set up.
        _tcpMessageClient.StartAsync(_session);
        // The first loads start in parallel and are not awaited. Each passes false where a flag is
        // taken, unlike the Refresh commands, which pass true. Their tasks are discarded, so the
        // constructor returns before any of them completes.
        _ = LoadConversationsAsync(false);
        _ = RefreshAccountListAsync("friends", false);
        _ = LoadFriendApplicationUnreadCountAsync();
        _ = LoadMomentUnreadCountAsync();
        _ = LoadSessionGroupsPageAsync(false);
        _ = LoadMyProfileAsync(false);
    }
}
