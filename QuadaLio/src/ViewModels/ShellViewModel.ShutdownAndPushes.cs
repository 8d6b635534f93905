/*
 * Shell view-model members for peer and group detail display, confirm and edit dialog state,
 * logout, shutdown and realtime push handling. The detail properties read cached fields, and their
 * setters start asynchronous changes without awaiting them. Realtime client events arrive on any
 * thread; the handlers drop them once disposal has begun, move work to the UI thread, and hand it
 * to the message, group, wallet, moment and presence handlers. DisposeAsync first sets the dispose
 * flag that those handlers check, then cancels every pending operation, unsubscribes every event
 * and stops the TCP client last. LogoutAsync runs that disposal once and then calls the logout
 * callback.
 */
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.PrettyNumbers;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Infrastructure.Sync;
using QuadaLio.Infrastructure.Wallet;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable {
    /// <summary>
    /// Bound toggle whose setter starts the change and discards the returned task. It passes the
    /// setting key, the current and requested values, a callback that writes the backing field, and
    /// a factory for the matching request object.
    /// </summary>
    public bool PeerDetailGroupOwnerAdminSendMuteTipHiddenEnabled {
        get => _chatGroupOwnerAdminSendMuteTipHiddenEnabled;
        // The getter keeps returning the old field value until the enabled callback passed here
        // runs.
        set => _ = ChangeGroupBooleanSettingAsync(
            "PeerDetailGroupOwnerAdminSendMuteTipHiddenEnabled",
            _chatGroupOwnerAdminSendMuteTipHiddenEnabled,
            value,
            enabled => _chatGroupOwnerAdminSendMuteTipHiddenEnabled = enabled,
            enabled => new ChatSettingsApiService.GroupOwnerAdminSendMuteTipHiddenRequest(enabled));
    }

    /// <summary>
    /// Group type 2 selects the private-group brush; any other value, including unset or unknown
    /// types, selects the public-group brush.
    /// </summary>
    public IBrush PeerDetailGroupTypeCapsuleBrush =>
        _chatGroupType == 2 ? PrivateGroupCapsuleBrush : PublicGroupCapsuleBrush;

    public IBrush PeerDetailGroupTypeTextBrush =>
        _chatGroupType == 2 ? PrivateGroupTextBrush : PublicGroupTextBrush;

    /// <summary>
    /// Role 2 maps to manager and 3 to owner; every other value, such as 0 or 1, falls back to the
    /// member brush.
    /// </summary>
    public IBrush PeerDetailGroupRoleCapsuleBrush => _chatGroupRole switch {
        2 => ManagerRoleCapsuleBrush,
        3 => OwnerRoleCapsuleBrush,
        _ => MemberRoleCapsuleBrush
    };

    public IBrush PeerDetailGroupRoleTextBrush => _chatGroupRole switch {
        2 => ManagerRoleTextBrush,
        3 => OwnerRoleTextBrush,
        _ => MemberRoleTextBrush
    };

    /// <summary>
    /// Pinned, muted and black toggles follow the same pattern: the getter reads a cached field and
    /// the setter starts an unawaited change. The bound value changes only when that field is
    /// written.
    /// </summary>
    public bool PeerDetailIsPinned {
        get => _chatPeerIsPinned;
        set => _ = ChangePeerPinnedAsync(value);
    }

    public bool PeerDetailIsMuted {
        get => _chatPeerIsMuted;
        set => _ = ChangePeerMutedAsync(value);
    }

    public bool PeerDetailIsBlack {
        get => _chatPeerIsBlack;
        set => _ = ChangePeerBlackAsync(value);
    }

    /// <summary>
    /// Private setter so only this view-model switches between tag display and tag editing. A real
    /// change also raises the inverse display flag.
    /// </summary>
    public bool IsPeerTagsEditing {
        get => _isPeerTagsEditing;
        private set {
            if (SetProperty(ref _isPeerTagsEditing, value)) {
                OnPropertyChanged(nameof(IsPeerTagsDisplayVisible));
            }
        }
    }

    /// <summary>
    /// Always the negation of the editing flag; it carries no state of its own.
    /// </summary>
    public bool IsPeerTagsDisplayVisible => !IsPeerTagsEditing;

    public bool IsPeerTagsSaving {
        get => _isPeerTagsSaving;
        private set => SetProperty(ref _isPeerTagsSaving, value);
    }

    /// <summary>
    /// Public setter because the text box writes the draft tag text directly.
    /// </summary>
    public string PeerTagsEditText {
        get => _peerTagsEditText;
        set => SetProperty(ref _peerTagsEditText, value);
    }

    public bool IsConfirmDialogVisible {
        get => _isConfirmDialogVisible;
        private set => SetProperty(ref _isConfirmDialogVisible, value);
    }

    public string ConfirmDialogTitle {
        get => _confirmDialogTitle;
        private set => SetProperty(ref _confirmDialogTitle, value);
    }

    public string ConfirmDialogMessage {
        get => _confirmDialogMessage;
        private set => SetProperty(ref _confirmDialogMessage, value);
    }

    public string ConfirmDialogConfirmText {
        get => _confirmDialogConfirmText;
        private set => SetProperty(ref _confirmDialogConfirmText, value);
    }

    /// <summary>
    /// Cancel visibility drives the confirm button layout, so a real change raises both column
    /// properties as well.
    /// </summary>
    public bool IsConfirmDialogCancelVisible {
        get => _isConfirmDialogCancelVisible;
        private set {
            if (SetProperty(ref _isConfirmDialogCancelVisible, value)) {
                OnPropertyChanged(nameof(ConfirmDialogConfirmColumn));
                OnPropertyChanged(nameof(ConfirmDialogConfirmColumnSpan));
            }
        }
    }

    /// <summary>
    /// With cancel visible the confirm button sits in column 1. Without it the button moves to
    /// column 0.
    /// </summary>
    public int ConfirmDialogConfirmColumn => IsConfirmDialogCancelVisible ? 1 : 0;

    /// <summary>
    /// Span 1 sits beside the cancel button. Span 2 lets the lone confirm button fill both columns
    /// when cancel is hidden.
    /// </summary>
    public int ConfirmDialogConfirmColumnSpan => IsConfirmDialogCancelVisible ? 1 : 2;

    /// <summary>
    /// Same pattern as tag editing: a real change also raises the inverse remark display flag.
    /// </summary>
    public bool IsPeerRemarkEditing {
        get => _isPeerRemarkEditing;
        private set {
            if (SetProperty(ref _isPeerRemarkEditing, value)) {
                OnPropertyChanged(nameof(IsPeerRemarkDisplayVisible));
            }
        }
    }

    public bool IsPeerRemarkDisplayVisible => !IsPeerRemarkEditing;

    public bool IsPeerRemarkSaving {
        get => _isPeerRemarkSaving;
        private set => SetProperty(ref _isPeerRemarkSaving, value);
    }

    public string PeerRemarkEditText {
        get => _peerRemarkEditText;
        set => SetProperty(ref _peerRemarkEditText, value);
    }

    /// <summary>
    /// Interlocked.Exchange lets only the first caller proceed. Because the flag is set before
    /// disposal runs, a logout that fails part-way is not retried by a later call.
    /// </summary>
    private async Task LogoutAsync() {
        if (Interlocked.Exchange(ref _logoutStarted, 1) != 0) {
            return;
        }

        // Disposal finishes before the logout callback runs, so the callback sees realtime traffic
        // and pending work already stopped.
        await DisposeAsync();
        _logoutRequested();
    }

    /// <summary>
    /// Logs any exception from disposal or the callback under the "logout" tag and does not rethrow
    /// it to the caller.
    /// </summary>
    private async Task LogoutSafelyAsync() {
        try {
            await LogoutAsync();
        } catch (Exception ex) {
            AppDebugLog.Exception("logout", ex);
        }
    }

    /// <summary>
    /// Idempotent: only the first call does any work. The dispose flag is set before anything is
    /// torn down, so event handlers that read it drop events that race with the teardown below.
    /// </summary>
    public async ValueTask DisposeAsync() {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0) {
            return;
        }

        // Cleared first so code checking the ready flag stops treating the connection as usable
        // during shutdown.
        _isRealtimeConnectionReady = false;
        if (Channels != null) {
            await Channels.DisposeAsync();
        }
        SetSupportDebugRecordStatsEnabled(false);
        // List-sync handlers are detached before _listSync is disposed, so disposing it cannot
        // call back into this view-model.
        _listSync.StatePublished -= OnListStatePublished;
        _listSync.SessionFirstPagePublished -= OnSessionFirstPagePublished;
        _listSync.SessionRecoveryChanged -= OnSessionRecoveryChanged;
        ContactFriends.CollectionChanged -= OnListContactsChanged;
        _tcpMessageClient.ListChangedReceived -= OnListChangedReceived;
        EndAllFriendPickers();
        _listSync.Dispose();
        // Only cancelled here, not disposed, so code that already holds ShellLifetimeToken still
        // sees a valid, cancelled token.
        _shellLifetimeCts.Cancel();
        if (_doudizhuCoordinator != null) {
            await _doudizhuCoordinator.DisposeAsync();
        }
        CancelRealtimeReadyWaiter();
        SetShellTopConnectionState(ShellTopConnectionState.Offline);
        // Each call cancels, disposes and nulls its field. The nulling makes a repeated cancel a
        // no-op.
        CancelAndDispose(ref _endpointRecoveryCts);
        CancelAndDispose(ref _messageLoadCts);
        CancelAndDispose(ref _conversationLoadCts);
        CancelAndDispose(ref _conversationSearchCts);
        CancelAndDispose(ref _contactLoadCts);
        CancelAndDispose(ref _contactSearchCts);
        CancelAndDispose(ref _friendSearchCts);
        CancelAndDispose(ref _readReportCts);
        CancelAndDispose(ref _friendDetailCts);
        CancelAndDispose(ref _friendPresenceCts);
        CancelAndDispose(ref _friendPresenceTextCts);
        CancelAndDispose(ref _sendMuteExpiryCts);
        CancelAndDispose(ref _conversationRecoveryCts);
        CancelAndDispose(ref _backgroundConversationSyncCts);
        CancelAndDispose(ref _sessionGroupsPageCts);
        CancelAndDispose(ref _sessionGroupConversationLoadCts);
        CancelAndDispose(ref _memberProfileCts);
        CancelAndDispose(ref _walletLoadCts);
        CancelAndDispose(ref _walletPayPasswordCts);
        CancelAndDispose(ref _pointsLoadCts);
        CancelAndDispose(ref _groupCardProfileCts);
        CancelAndDispose(ref _transferCts);
        CancelAndDispose(ref _transferDetailCts);
        CancelAndDispose(ref _momentsLoadCts);
        CancelAndDispose(ref _momentDetailLoadCts);
        CancelAndDispose(ref _momentPublishCts);
        CancelAndDispose(ref _momentNotificationsLoadCts);
        CancelAndDispose(ref _deviceSettingsCts);
        CancelAndDispose(ref _redPacketViewerCts);
        CancelAndDispose(ref _redPacketCts);
        CancelAndDispose(ref _prettyNumberLoadCts);
        CancelAndDispose(ref _prettyNumberSearchCts);
        CancelAndDispose(ref _prettyNumberOrderCts);
        CancelPendingMediaUploads();
        // Cancelled but not disposed, like the shell lifetime source.
        _outgoingSendCts.Cancel();
        StopPinnedMessageCarousel();

        // Realtime and store event handlers are detached only after local work is cancelled.
        // Events arriving before this point hit handlers that check the dispose flag set at the
        // top.
        Conversations.CollectionChanged -= OnConversationsChanged;
        _tcpMessageClient.MessageReceived -= OnRealtimeMessageReceived;
        ConversationClearStore.Changed -= OnConversationHistoryCleared;
        _tcpMessageClient.MessageEditedReceived -= OnRealtimeMessageEdited;
        _tcpMessageClient.GroupMessageNotificationsReceived -= OnGroupMessageNotificationsReceived;
        _tcpMessageClient.WalletRedPacketChangedReceived -= OnWalletRedPacketChangedReceived;
        _tcpMessageClient.FriendApplicationChangedReceived -= OnFriendApplicationChangedReceived;
        _tcpMessageClient.MomentNotificationReceived -= OnMomentNotificationReceived;
        _tcpMessageClient.GroupMemberSendMuteUpdatedReceived -= OnGroupMemberSendMuteUpdatedReceived;
        _tcpMessageClient.GroupMemberRoleUpdatedReceived -= OnGroupMemberRoleUpdatedReceived;
        _tcpMessageClient.GroupMemberNicknameUpdatedReceived -= OnGroupMemberNicknameUpdatedReceived;
        _tcpMessageClient.ReadReceiptReceived -= OnReadReceiptReceived;
        _tcpMessageClient.SessionUnreadSyncedReceived -= OnSessionUnreadSyncedReceived;
        _tcpMessageClient.MessagePinChangedReceived -= OnRealtimeMessagePinChangedReceived;
        _tcpMessageClient.MessageReactionChangedReceived -= OnRealtimeMessageReactionChangedReceived;
        _tcpMessageClient.UserPresenceChanged -= OnUserPresenceChanged;
        _tcpMessageClient.EndpointConfigurationChangedReceived -= OnEndpointConfigurationChangedReceived;
        _tcpMessageClient.ConnectionStateChanged -= OnRealtimeConnectionStateChanged;
        _tcpMessageClient.ConnectionFailure -= OnRealtimeConnectionFailure;
        _tcpMessageClient.ConnectionNotice -= OnRealtimeConnectionNotice;
        _tcpMessageClient.SessionTokenRefreshed -= OnSessionTokenRefreshed;
        _tcpMessageClient.AuthKickedReceived -= OnAuthKickedReceived;
        DisposeAIAssistant();
        await DisposePrivateCallsAsync();
        _notificationSoundPlayer.Dispose();
        // The TCP client is stopped last, after every handler is detached and every dependent
        // resource is released.
        await _tcpMessageClient.StopAsync();
    }

    /// <summary>
    /// Takes the field by ref so the caller's field is set to null. A null source is a no-op.
    /// Cancel can throw ObjectDisposedException if the source was already disposed, which is why
    /// both steps are wrapped separately.
    /// </summary>
    private static void CancelAndDispose(ref CancellationTokenSource? cancellationTokenSource) {
        try {
            cancellationTokenSource?.Cancel();
        } catch {
            // Ignore cancellation races during shutdown.
        }

        try {
            cancellationTokenSource?.Dispose();
        } catch {
            // Ignore disposal races during shutdown.
        }

        cancellationTokenSource = null;
    }

    /// <summary>
    /// The lock guards the upload map against concurrent registration or removal. Each source is
    /// cancelled and then disposed, and the map is cleared so a later call has nothing left to
    /// cancel or dispose.
    /// </summary>
    private void CancelPendingMediaUploads() {
        lock (_pendingMediaUploadGate) {
            foreach (var cancellationTokenSource in _pendingMediaUploadCancellations.Values) {
                try {
                    cancellationTokenSource.Cancel();
                } catch {
                    // Ignore shutdown cancellation races from abandoned upload tasks.
                }

                try {
                    cancellationTokenSource.Dispose();
                } catch {
                    // Ignore disposal errors after shutdown cancellation.
                }
            }
            _pendingMediaUploadCancellations.Clear();
        }
    }
    /// <summary>
    /// Refresh events carrying a blank token are ignored. Otherwise the save runs on the UI thread,
    /// inline when already there, else posted.
    /// </summary>
    private void OnSessionTokenRefreshed(object? sender, SessionTokenRefreshedEventArgs e) {
        if (string.IsNullOrWhiteSpace(e.Session.Token)) {
            return;
        }

        if (Dispatcher.UIThread.CheckAccess()) {
            SaveSessionTokenIfAllowed(e);
        } else {
            Dispatcher.UIThread.Post(() => SaveSessionTokenIfAllowed(e));
        }
    }

    /// <summary>
    /// Interlocked guard so only the first kick of this shell's lifetime shows a dialog; later
    /// kicks return at once. Title and message are built on the raising thread before any UI post.
    /// </summary>
    private void OnAuthKickedReceived(object? sender, AuthKickedEventArgs e) {
        if (Interlocked.Exchange(ref _authKickHandled, 1) != 0) {
            return;
        }

        var title = BuildAuthKickedDialogTitle(e);
        var message = BuildAuthKickedDialogMessage(e);
        if (Dispatcher.UIThread.CheckAccess()) {
            HandleAuthKicked(title, message);
            return;
        }

        Dispatcher.UIThread.Post(() => HandleAuthKicked(title, message));
    }

    /// <summary>
    /// Mobile and desktop competing logins share one title. "password_changed" and any unrecognised
    /// reason get the same fallback title.
    /// </summary>
    private static string BuildAuthKickedDialogTitle(AuthKickedEventArgs e) {
        return e.Reason switch {
            "other_mobile_login" or "other_desktop_login" => "账号已在其他设备登录",
            "manual_device_termination" => "当前设备登录已被终止",
            "password_changed" => "登录状态已失效",
            _ => "登录状态已失效"
        };
    }

    /// <summary>
    /// The server-supplied message is offered before each reason-specific default text. For
    /// example, reason "manual_device_termination" with a blank message offers the termination
    /// default second.
    /// </summary>
    private static string BuildAuthKickedDialogMessage(AuthKickedEventArgs e) {
        return e.Reason switch {
            "other_mobile_login" or "other_desktop_login" =>
                FirstNonEmpty(e.Message, "你的账号已在其他设备登录，当前设备已下线。"),
            "manual_device_termination" =>
                FirstNonEmpty(e.Message, "当前设备登录已被终止，请重新登录。"),
            "password_changed" =>
                FirstNonEmpty(e.Message, "登录密码已修改，请重新登录。"),
            _ => FirstNonEmpty(e.Message, "登录状态已失效，请重新登录。")
        };
    }
    /// <summary>
    /// Dropped once disposal starts. Off the UI thread, the handler re-posts itself with the same
    /// arguments so the switch below always runs on the UI thread.
    /// </summary>
    private void OnRealtimeConnectionStateChanged(
        object? sender,
        RealtimeConnectionStateChangedEventArgs e) {
        if (Volatile.Read(ref _disposeStarted) != 0) {
            return;
        }

        if (!Dispatcher.UIThread.CheckAccess()) {
            Dispatcher.UIThread.Post(() => OnRealtimeConnectionStateChanged(sender, e));
            return;
        }

        switch (e.State) {
            // Order matters here: list-sync session recovery begins, the connection is marked
            // ready, anyone awaiting readiness is released, and a forced conversation recovery
            // starts.
            case RealtimeConnectionState.Ready:
                _listSync.BeginSessionRecovery();
                MarkRealtimeConnectionReady();
                OnAIAssistantRealtimeConnected();
                CompleteRealtimeReadyWaiter();
                StartConversationRecovery(force: true);
                // Resyncs the open conversation after reconnect. Group chats that are not system
                // notices also re-request call presence, and peer presence is resubscribed.
                _ = RunOnUiThreadAsync(() => {
                    var conversation = SelectedConversation;
                    if (conversation != null) {
                        StartIncrementalSync(
                            conversation,
                            _messageLoadVersion,
                            CancellationToken.None);
                        if (conversation.ChatType == 2 &&
                            !conversation.IsSystemNotice) {
                            _ = RequestGroupCallPresenceAsync(conversation);
                        }
                        RestartChatPeerPresenceSubscription(conversation);
                    }
                });
                break;
            // Reconnecting, Connecting and Offline all clear the ready flag and show a matching
            // top-bar state. Each also queues presence cleanup. Any other state value falls
            // through with no effect.
            case RealtimeConnectionState.Reconnecting:
                _isRealtimeConnectionReady = false;
                SetShellTopConnectionState(ShellTopConnectionState.Retrying);
                _ = RunOnUiThreadAsync(HandleRealtimePresenceConnectionLost);
                break;
            case RealtimeConnectionState.Connecting:
                _isRealtimeConnectionReady = false;
                SetShellTopConnectionState(ShellTopConnectionState.Connecting);
                _ = RunOnUiThreadAsync(HandleRealtimePresenceConnectionLost);
                break;
            case RealtimeConnectionState.Offline:
                _isRealtimeConnectionReady = false;
                SetShellTopConnectionState(ShellTopConnectionState.Offline);
                _ = RunOnUiThreadAsync(HandleRealtimePresenceConnectionLost);
                break;
        }
    }

    /// <summary>
    /// Ignored once an auth kick was handled or the shell lifetime is cancelled. The
    /// compare-exchange lets only one failure move the flag from 0 to 1, and further failures are
    /// dropped while it stays 1.
    /// </summary>
    private void OnRealtimeConnectionFailure(
        object? sender,
        RealtimeConnectionFailureEventArgs e) {
        if (Volatile.Read(ref _authKickHandled) != 0) {
            return;
        }

        if (ShellLifetimeToken.IsCancellationRequested) {
            return;
        }

        if (Interlocked.CompareExchange(ref _endpointAutoSwitchInFlight, 1, 0) != 0) {
            return;
        }

        Dispatcher.UIThread.Post(
            async () => await HandleRealtimeConnectionFailureAsync(e.Reason));
    }

    /// <summary>
    /// Blank notices are ignored. Notices containing any of the five listed phrases, matched
    /// ordinally as substrings, are dropped silently; every other notice is shown as a toast.
    /// </summary>
    private void OnRealtimeConnectionNotice(
        object? sender,
        string message) {
        if (string.IsNullOrWhiteSpace(message)) {
            return;
        }

        if (message.Contains("已就绪", StringComparison.Ordinal) ||
            message.Contains("正在重连", StringComparison.Ordinal) ||
            message.Contains("连接断开", StringComparison.Ordinal) ||
            message.Contains("心跳超时", StringComparison.Ordinal) ||
            message.Contains("已关闭", StringComparison.Ordinal)) {
            return;
        }

        _showToast(message);
    }

    /// <summary>
    /// Dropped after disposal begins. Otherwise the session list is hinted to sync and the message
    /// is handled without awaiting.
    /// </summary>
    private void OnRealtimeMessageReceived(object? sender, HistoryMessageItem message) {
        if (Volatile.Read(ref _disposeStarted) != 0) {
            return;
        }

        HintListSync("sessions");
        _ = HandleRealtimeMessageAsync(message);
    }

    /// <summary>
    /// Mirrors the single-message path: a session-list hint, then unawaited handling of the whole
    /// batch.
    /// </summary>
    private void OnGroupMessageNotificationsReceived(
        object? sender,
        IReadOnlyList<GroupMessageNotification> notifications) {
        if (Volatile.Read(ref _disposeStarted) != 0) {
            return;
        }

        HintListSync("sessions");
        _ = HandleGroupMessageNotificationsAsync(notifications);
    }

    /// <summary>
    /// These forwarders do not check the dispose flag; they start the handler and discard its task.
    /// </summary>
    private void OnWalletRedPacketChangedReceived(
        object? sender,
        WalletRedPacketNotification notification) {
        _ = ApplyRedPacketMessageUpdatedAsync(notification);
    }

    private void OnFriendApplicationChangedReceived(
        object? sender,
        FriendApplicationNotification notification) {
        _ = HandleFriendApplicationChangedAsync(notification);
    }

    private void OnMomentNotificationReceived(object? sender, MomentNotification notification) {
        _ = HandleMomentNotificationAsync(notification);
    }

    private void OnGroupMemberSendMuteUpdatedReceived(
        object? sender,
        GroupMemberSendMuteUpdatedNotification notification) {
        _ = HandleGroupMemberSendMuteUpdatedAsync(notification);
    }

    private void OnGroupMemberRoleUpdatedReceived(
        object? sender,
        GroupMemberRoleUpdatedNotification notification) {
        _ = HandleGroupMemberRoleUpdatedAsync(notification);
    }

    private void OnReadReceiptReceived(
        object? sender,
        ReadReceiptNotification notification) {
        _ = HandleReadReceiptAsync(notification);
    }

    private void OnSessionUnreadSyncedReceived(
        object? sender,
        SessionUnreadSyncNotification notification) {
        _ = HandleSessionUnreadSyncAsync(notification);
    }
    private void OnRealtimeMessageReactionChangedReceived(
        object? sender,
        MessageReactionNotification notification) {
        _ = HandleRealtimeMessageReactionAsync(notification);
    }
    /// <summary>
    /// Messages excluded by the conversation-clear store are ignored before anything is stored.
    /// </summary>
    private async Task HandleRealtimeMessageAsync(HistoryMessageItem message) {
        if (!ConversationClearStore.Allows(_session, message)) {
            return;
        }

        // Type 8 messages count as a known red-packet update when they are state updates or
        // already stored locally. This is evaluated before StoreLocalMessageAsync, so the known
        // check reflects the store before this message was added.
        var isKnownRedPacketUpdate = message.MessageType == 8 &&
            (IsRedPacketStateUpdateMessage(message) ||
             await IsLocalMessageKnownAsync(
                 message,
                 CancellationToken.None));
        // The message cursor is persisted only when the store call reports success.
        if (await StoreLocalMessageAsync(message, ShellLifetimeToken)) {
            await PersistMessageCursorAsync(message, ShellLifetimeToken, persistAuthoritativeBundle: true);
        }

        await RunOnUiThreadAsync(() => {
            HandleAIAssistantPersistedMessage(message);
            // Rechecked on the UI thread because the history may have been cleared while the
            // storage awaits ran.
            if (!ConversationClearStore.Allows(_session, message)) {
                return;
            }
            if (message.IsRevoked) {
                ApplyRealtimeRevokeMessage(message);
                return;
            }

            var selectedConversation = SelectedConversation;
            // When the message is not for the open, visible conversation, a known red-packet
            // update only refreshes the conversation entry. Any other message raises a
            // notification and updates the list preview.
            if (!IsChatWorkspacePageVisible ||
                selectedConversation == null ||
                !IsMessageForConversation(message, selectedConversation) ||
                selectedConversation == null) {
                if (isKnownRedPacketUpdate) {
                    ApplyConversationBusinessMessageUpdate(message);
                    return;
                }
                NotifyIncomingMessage(message);
                UpdateConversationPreview(message);
                return;
            }
            // Group chats compare the received sequence with the newest loaded one. With newest
            // 40, receiving 43 leaves a gap of 3, so an incremental sync fills 41 and 42.
            // Receiving 41 only records progress. With newest 0, neither the progress record nor
            // the sync happens.
            message = EnsureGroupMessageRoleBadgeData(message, selectedConversation);
            if (selectedConversation.ChatType == 2) {
                var baseSeq = ResolveNewestConversationSeq();
                var receivedSeq = ParseConversationSeq(message.ConversationSeq);
                if (baseSeq > 0) {
                    CurrentGroupSyncProgress(_messageLoadVersion)
                        .Observe(receivedSeq);
                }
                if (baseSeq > 0 && receivedSeq > baseSeq && receivedSeq - baseSeq > 1) {
                    // Uses the current message-load token when one exists so a conversation switch
                    // cancels the sync. Otherwise it uses the shell lifetime token.
                    StartIncrementalSync(
                        selectedConversation,
                        _messageLoadVersion,
                        _messageLoadCts?.Token ?? ShellLifetimeToken);
                }
            }

            if (selectedConversation.ChatType == 2 &&
                message.GroupInfo != null) {
                ApplyChatGroupDetail(message.GroupInfo, selectedConversation);
            }
            // Also true when GroupInfo is null, so a settings tip is tried whenever the message
            // carries no management settings.
            if (selectedConversation.ChatType == 2 &&
                message.GroupInfo?.HasManagementSettings != true) {
                TryApplyGroupSettingsTipMessage(message, selectedConversation);
            }
            // An update to an already-known red packet patches the rendered bubble and
            // conversation entry in place instead of inserting a new bubble.
            if (isKnownRedPacketUpdate) {
                TryApplyRenderedBusinessMessageUpdate(message);
                ApplyConversationBusinessMessageUpdate(message);
                RefreshMessageState();
                QueueReadReportForCurrentConversation();
                return;
            }

            if (!IsNativeConversationReadVisible(selectedConversation)) {
                NotifyIncomingMessage(message);
            }
            UpdateConversationPreview(message, promote: true);
            RemoveHistoryEndTip();

            // New messages are rendered. Own messages in one-to-one chats start as unread, and
            // images are preloaded.
            if (RememberMessage(message)) {
                message = ApplyRedPacketStatusOverride(message);
                var messageViewModel = CreateChatMessageViewModel(message, _session.UserId);
                this.ApplySingleChatDeliveryStatus(messageViewModel, message);
                if (selectedConversation.ChatType == 1 &&
                    IsOwnMessage(message)) {
                    messageViewModel.SetUnread();
                }
                PreloadMessageImages([messageViewModel], fromRealtime: true);
                // The outgoing entrance animation plays only for own messages that match a pending
                // red-packet submit (type 8), transfer submit (type 9) or AI assistant prompt. The
                // AI pending flag is consumed so one prompt animates once.
                if (IsOwnMessage(message) &&
                    ((message.MessageType == 8 && IsRedPacketSubmitting) ||
                     (message.MessageType == 9 && IsTransferSubmitting) ||
                     (IsAIAssistantConversation && _aiAssistantLocalPromptMotionPending))) {
                    messageViewModel.MarkOutgoingEntrance();
                    if (IsAIAssistantConversation) {
                        _aiAssistantLocalPromptMotionPending = false;
                    }
                }
                InsertMessageInConversationOrder(messageViewModel);
                MessageStatusText = string.Empty;
                RefreshMessageState();
                RealtimeMessageAppendedRequested?.Invoke(this, EventArgs.Empty);
            } else if (TryApplyRenderedBusinessMessageUpdate(message)) {
                RefreshMessageState();
            } else if (selectedConversation.ChatType == 1 &&
                       IsOwnMessage(message)) {
                MarkExistingMessageAsSent(
                    message);
            }
            NormalizeConversationMessageOrder();
            HandleAIAssistantPromptMessageRendered(message);
            // The cached first page for this conversation is evicted so the next load includes the
            // new message.
            _firstPageMessageCache.Remove(GetConversationCacheKey(selectedConversation));
            QueueReadReportForCurrentConversation();
        });
    }

    /// <summary>
    /// Preview and cache are updated even when the conversation is not on screen. If no
    /// conversation matches, the whole first-page cache is cleared because the affected key is
    /// unknown.
    /// </summary>
    private void ApplyRealtimeRevokeMessage(HistoryMessageItem message) {
        var conversation = FindConversationForMessage(message);
        if (conversation != null) {
            ApplyConversationRevokePreview(message, conversation);
            _firstPageMessageCache.Remove(GetConversationCacheKey(conversation));
        } else {
            _firstPageMessageCache.Clear();
        }

        var selectedConversation = SelectedConversation;
        if (!IsChatWorkspacePageVisible ||
            selectedConversation == null ||
            !IsMessageForConversation(message, selectedConversation)) {
            return;
        }

        // A pinned entry is removed only when a rendered bubble was actually replaced.
        if (ReplaceRenderedMessageWithRevoke(message)) {
            RemovePinnedMessageByMessageId(message.MessageId);
            RefreshMessageState();
        }
    }

    /// <summary>
    /// Linear scan that replaces only the first matching bubble with a view-model built from the
    /// revoked message. It returns false when nothing matched.
    /// </summary>
    private bool ReplaceRenderedMessageWithRevoke(HistoryMessageItem message) {
        for (var index = 0; index < Messages.Count; index++) {
            if (IsSameRenderedMessage(Messages[index], message)) {
                Messages[index] = CreateChatMessageViewModel(message, _session.UserId);
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Notifications are awaited one by one, in list order. Entries with a blank group id are
    /// skipped.
    /// </summary>
    private async Task HandleGroupMessageNotificationsAsync(
        IReadOnlyList<GroupMessageNotification> notifications) {
        foreach (var notification in notifications) {
            if (string.IsNullOrWhiteSpace(notification.GroupId)) {
                continue;
            }

            await HandleGroupMessageNotificationAsync(notification);
        }
    }

    /// <summary>
    /// Ignored unless both ids are present and the open conversation is the same group chat (type
    /// 2, ordinal id match).
    /// </summary>
    private async Task HandleGroupMemberSendMuteUpdatedAsync(
        GroupMemberSendMuteUpdatedNotification notification) {
        if (string.IsNullOrWhiteSpace(notification.GroupId) ||
            string.IsNullOrWhiteSpace(notification.UserId)) {
            return;
        }

        await RunOnUiThreadAsync(() => {
            var conversation = SelectedConversation;
            if (conversation == null ||
                conversation.ChatType != 2 ||
                !string.Equals(
                    conversation.TargetId,
                    notification.GroupId,
                    StringComparison.Ordinal)) {
                return;
            }

            // Every member's rendered mute state is updated. Only an update for the current user
            // changes the stored mute deadline and reason, schedules the expiry refresh, and
            // re-evaluates composer permissions.
            UpdateRenderedGroupMemberSendMute(notification);
            if (!string.Equals(
                notification.UserId,
                _session.UserId,
                StringComparison.Ordinal)) {
                return;
            }

            _chatGroupMySendMutedUntil = notification.SendMutedUntil;
            _chatGroupMySendMuteReason = notification.SendMuteReason;
            ScheduleSendMuteExpiryRefresh(
                notification.SendMutedUntil,
                conversation.TargetId);
            RefreshComposerPermissionState();
        });
    }

    /// <summary>
    /// Uses the same filter as the mute handler. A matching update is applied to the members and
    /// the chat header is refreshed, whichever member changed.
    /// </summary>
    private async Task HandleGroupMemberRoleUpdatedAsync(
        GroupMemberRoleUpdatedNotification notification) {
        if (string.IsNullOrWhiteSpace(notification.GroupId) ||
            string.IsNullOrWhiteSpace(notification.UserId)) {
            return;
        }

        await RunOnUiThreadAsync(() => {
            var conversation = SelectedConversation;
            if (conversation == null ||
                conversation.ChatType != 2 ||
                !string.Equals(
                    conversation.TargetId,
                    notification.GroupId,
                    StringComparison.Ordinal)) {
                return;
            }

            ApplyGroupMemberRoleUpdate(notification);
            RefreshChatHeaderState();
        });
    }
}
