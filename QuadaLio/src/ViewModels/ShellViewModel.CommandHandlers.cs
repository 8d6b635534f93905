/*
 * Adapts the shell's UI commands to the view model's operations. Most members come in pairs: an
 * execute method that forwards to a dialog, selection, refresh or submit method elsewhere in
 * ShellViewModel, and a can-execute method that reads loading, submitting or busy flags so the
 * command is disabled while that work runs. Several handlers take an optional item and fall back
 * to the current selection when the item is not of the expected type. The file ends with small
 * nested types: a per-picker cancellation scope, a timed conversation-state override, a labelled
 * rate option and a session-list change record.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Infrastructure.Sessions;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Returns false for null or non-node parameters; a node must also allow selection, and no
    /// endpoint operation may be in progress, so clicks are ignored while a node change is still
    /// being applied.
    /// </summary>
    private bool CanSelectEndpointNode(object? item)
    {
        return item is EndpointNodeItemViewModel node
            && node.CanSelect
            && !IsEndpointNodeBusy;
    }

    private void SelectAllAddGroupMembers(object? parameter)
        => SetAddGroupMembersSelection(true);

    private void InvertAddGroupMembers(object? parameter)
        => InvertAddGroupMembersSelection();

    private void ExecuteSubmitAddGroupMembers(object? parameter)
        => SubmitAddGroupMembers();

    private bool CanExecuteSubmitAddGroupMembers(object? parameter)
        => CanSubmitAddGroupMembers;

    private void SelectAllRemoveGroupMembers(object? parameter)
        => SetRemoveGroupMembersSelection(true);

    private void InvertRemoveGroupMembers(object? parameter)
        => InvertRemoveGroupMembersSelection();

    private void ExecuteSubmitRemoveGroupMembers(object? parameter)
        => SubmitRemoveGroupMembers();

    private bool CanExecuteSubmitRemoveGroupMembers(object? parameter)
        => CanSubmitRemoveGroupMembers;

    private void ExecuteOpenCardShareDialog(object? parameter)
        => OpenCardShareDialog();

    private void ExecuteCloseCardShareDialog(object? parameter)
        => CloseCardShareDialog();

    private void ExecuteOpenPersonalRedPacketDialog(object? parameter)
        => OpenPersonalRedPacketDialog();

    /// <summary>
    /// The pay button is enabled only on the pay step and is disabled again once a submission
    /// starts, so a second click cannot send a second payment while the first is pending.
    /// </summary>
    private bool CanConfirmRedPacketPayment()
        => IsRedPacketPayStepVisible && !IsRedPacketSubmitting;

    private bool CanPressRedPacketKey(object? parameter)
        => IsRedPacketKeyboardEnabled;

    /// <summary>
    /// Backspace is disabled on an empty password buffer as well as when the keyboard is off, so a
    /// delete is never attempted on a zero-length input.
    /// </summary>
    private bool CanDeleteRedPacketPasswordDigit()
        => IsRedPacketKeyboardEnabled && !string.IsNullOrEmpty(_redPacketPayPasswordInput);

    private void ExecuteCloseRedPacketErrorDialog(object? parameter)
    {
        CloseRedPacketErrorDialog();
    }

    private void ExecuteOpenPersonalTransferDialog(object? parameter)
        => OpenPersonalTransferDialog();

    /// <summary>
    /// Mirrors the red packet payment guards: pay step visible and no submission in flight.
    /// </summary>
    private bool CanConfirmTransferPayment() => IsTransferPayStepVisible && !IsTransferSubmitting;

    private bool CanPressTransferKey(object? parameter) => IsTransferKeyboardEnabled;

    private bool CanDeleteTransferPasswordDigit() => IsTransferKeyboardEnabled && !string.IsNullOrEmpty(_transferPayPasswordInput);

    private void ExecuteCloseTransferErrorDialog(object? parameter)
        => CloseTransferErrorDialog();

    private void ExecuteCloseTransferDetail(object? parameter)
        => CloseTransferDetail();

    private void ExecuteCloseRedPacketViewer(object? parameter)
        => CloseRedPacketViewer();

    /// <summary>
    /// Close and dismiss share one close routine; they differ only in which UI gesture is bound to
    /// them.
    /// </summary>
    private void ExecuteDismissRedPacketViewer(object? parameter)
        => CloseRedPacketViewer();

    private bool CanExecuteOpenRedPacketClaim()
        => CanOpenRedPacketClaim;

    private bool CanExecuteLoadMoreRedPacketClaims()
        => CanLoadMoreRedPacketClaims;

    private void SelectAllForwardMessages(object? parameter)
        => SetForwardMessageSelection(true);

    private void InvertForwardMessages(object? parameter)
        => InvertForwardMessageSelection();

    private void ExecuteContinueForwardTargetSelect(object? parameter)
        => ContinueForwardTargetSelect();

    private void ExecuteBackForwardSelection(object? parameter)
        => BackForwardSelection();

    /// <summary>
    /// Acts as a toggle: if every visible target is already selected they are all cleared,
    /// otherwise all are selected. With 3 of 5 visible targets selected the flag is false, so all 5
    /// become selected.
    /// </summary>
    private void ToggleForwardVisibleTargets(object? parameter)
        => SetForwardVisibleTargets(!AreAllVisibleForwardTargetsSelected);

    private void ExecuteClearForwardTargets(object? parameter)
        => ClearForwardTargets();

    private void ExecuteSendForwardToSelectedTargets(object? parameter)
        => parameter = SendForwardToSelectedTargetsAsync();

    private void ExecuteCloseGroupCardProfileDialog(object? parameter)
        => CloseGroupCardProfileDialog();

    private void ExecuteStartGroupCardProfileChat(object? parameter)
        => StartGroupCardProfileChat();

    /// <summary>
    /// One guard serves every action on the group card profile.
    /// </summary>
    private bool CanExecuteGroupCardProfileAction(object? parameter)
        => CanUseGroupCardProfileAction;

    private void ExecuteCloseMemberProfileDialog(object? parameter)
        => CloseMemberProfileDialog();

    private void ExecuteOpenMemberProfileConversation(object? parameter)
        => OpenMemberProfileConversation();

    /// <summary>
    /// Opening a conversation and deleting a friend share the same visibility flag, so both become
    /// available or unavailable together.
    /// </summary>
    private bool CanExecuteOpenMemberProfileConversation(object? parameter)
        => IsMemberProfileFriendActionVisible;

    private void ExecuteDeleteMemberProfileFriend(object? parameter)
        => RequestDeleteMemberProfileFriend();

    private bool CanExecuteDeleteMemberProfileFriend(object? parameter)
        => IsMemberProfileFriendActionVisible;

    private void ExecuteOpenMemberProfileApplyDialog(object? parameter)
        => OpenMemberProfileApplyDialog();

    /// <summary>
    /// Uses the add-action flag, the counterpart of the friend-action flag used by the two commands
    /// above.
    /// </summary>
    private bool CanExecuteOpenMemberProfileApplyDialog(object? parameter)
        => IsMemberProfileAddActionVisible;

    private void ExecuteDownloadSelectedStickerPack(object? parameter)
        => DownloadSelectedStickerPack();

    private void ExecuteOpenChangeLoginPasswordDialog(object? parameter)
        => OpenChangeLoginPasswordDialog();

    private void ExecuteCloseChangeLoginPasswordDialog(object? parameter)
        => CloseChangeLoginPasswordDialog();

    private bool CanExecuteSubmitChangeLoginPassword()
        => CanSubmitChangeLoginPassword;

    /// <summary>
    /// Refresh reuses the normal device settings loader rather than a separate refresh path.
    /// </summary>
    private Task RefreshDeviceSettingsAsync()
        => LoadDeviceSettingsAsync(true, null);

    private bool CanRefreshDeviceSettings()
        => !IsDeviceActionBusy;

    private bool CanExecuteLoadMoreDeviceSessions()
        => CanLoadMoreDeviceSessions;

    private Task RefreshBlacklistAsync()
        => LoadBlacklistAsync(true);

    /// <summary>
    /// Refresh is blocked during both the first-page load and a load-more, so the two loads cannot
    /// overlap through this command.
    /// </summary>
    private bool CanRefreshBlacklist()
        => !IsBlacklistLoading && !IsBlacklistLoadingMore;

    /// <summary>
    /// Shares LoadBlacklistAsync with the refresh command; the two commands differ only in the
    /// boolean argument.
    /// </summary>
    private Task LoadMoreBlacklistAsync()
        => LoadBlacklistAsync(false);

    private bool CanExecuteLoadMoreBlacklist()
        => CanLoadMoreBlacklist;

    private void ExecuteOpenBlacklistDrawer(object? parameter)
        => OpenBlacklistDrawer();

    private void ExecuteCloseBlacklistDrawer(object? parameter)
        => CloseBlacklistDrawer();

    private void ExecuteCleanupOldDeviceSessions(object? parameter)
        => RequestCleanupOldDeviceSessions();

    /// <summary>
    /// Cleanup and terminate-other-devices share CanUseDeviceActions, so any condition that
    /// disables one disables both.
    /// </summary>
    private bool CanExecuteCleanupOldDeviceSessions(object? parameter)
        => CanUseDeviceActions;

    private void ExecuteTerminateOtherDevices(object? parameter)
        => RequestTerminateOtherDevices();

    private bool CanExecuteTerminateOtherDevices(object? parameter)
        => CanUseDeviceActions;

    private bool CanExecuteCalculateStorageUsage()
        => CanCalculateStorageUsage;

    private void ExecuteClearStorageCache(object? parameter)
        => RequestClearStorageCache();

    private bool CanExecuteClearStorageCache(object? parameter)
        => CanClearStorageCache;

    private Task RefreshConversationsAsync()
        => LoadConversationsAsync(true);

    private bool CanRefreshConversations()
        => !IsConversationLoading;

    private Task RefreshSessionGroupsAsync()
        => LoadSessionGroupsPageAsync(true);

    private bool CanRefreshSessionGroups()
        => !IsSessionGroupsLoading;

    private void ExecuteToggleSessionGroupNavigation(object? parameter)
        => ToggleSessionGroupNavigation();

    private void ExecuteOpenSessionGroupCreateDialog(object? parameter)
        => OpenSessionGroupCreateDialog();

    private void ExecuteCloseSessionGroupDialog(object? parameter)
        => CloseSessionGroupDialog();

    private bool CanExecuteSubmitSessionGroupDialog() => CanSubmitSessionGroupDialog;

    private Task ExecuteRefreshContactsAsync()
        => RefreshContactsAsync(true);

    private bool CanRefreshContacts()
        => !IsContactLoading;

    private Task RefreshMyProfileAsync()
        => LoadMyProfileAsync(true);

    private bool CanRefreshMyProfile()
        => !IsMyProfileLoading;

    private Task RefreshWalletAsync()
        => LoadWalletAsync(true);

    private bool CanRefreshWallet()
        => !IsWalletLoading;

    /// <summary>
    /// Bill loading is blocked while either a first load or a load-more is running; filtering below
    /// checks only the first load.
    /// </summary>
    private bool CanLoadWalletBills()
        => !IsWalletBillsLoading && !IsMoreWalletBillsLoading;

    private bool CanFilterWalletBills()
        => !IsWalletBillsLoading;

    private bool CanEditWalletResetPayPassword()
        => !IsWalletResetPayPasswordSubmitting;

    private bool CanExecuteSendWalletResetPayPasswordSmsCode()
        => CanSendWalletResetPayPasswordSmsCode;

    private bool CanExecuteSubmitWalletResetPayPassword()
        => CanSubmitWalletResetPayPassword;

    private Task RefreshPointsAsync()
        => LoadPointsAsync(true);

    private bool CanRefreshPoints()
        => !IsPointsLoading;

    private bool CanExecuteSignInPoints()
        => CanSignInPoints;

    /// <summary>
    /// Both month buttons go through ShiftPointsMonth with a signed step of -1 or +1.
    /// </summary>
    private void ShowPreviousPointsMonth()
        => ShiftPointsMonth(-1);

    /// <summary>
    /// Going back is limited only by loading; going forward also needs CanShowNextPointsMonth, so a
    /// forward limit is enforced here but no backward limit is.
    /// </summary>
    private bool CanShowPreviousPointsMonth()
        => !IsPointsLoading;

    private void ShowNextPointsMonth()
        => ShiftPointsMonth(1);

    private bool CanExecuteShowNextPointsMonth()
        => CanShowNextPointsMonth && !IsPointsLoading;

    private bool CanOpenPointsConvert()
        => !IsPointsConverting;

    private bool CanExecuteSubmitPointsConvert()
        => CanSubmitPointsConvert;

    private Task ExecuteRefreshPrettyNumberAsync()
        => RefreshPrettyNumberAsync();

    private bool CanRefreshPrettyNumber()
        => !IsPrettyNumberLoading;

    private bool CanRefreshPrettyNumberShop()
        => !IsPrettyNumberShopLoading;

    private bool CanSelectPrettyNumberShopItem()
        => !IsPrettyNumberCreatingOrder;

    private bool CanExecuteBuySelectedPrettyNumber()
        => CanBuySelectedPrettyNumber;

    private bool CanOpenPrettyNumberRenew()
        => !IsPrettyNumberCreatingOrder;

    /// <summary>
    /// Renewal needs both a chosen owned number and a chosen duration, and no order may be in
    /// creation; a null in either selection disables the command.
    /// </summary>
    private bool CanExecuteRenewPrettyNumber()
        => _selectedPrettyNumberMineForRenew is not null && SelectedPrettyNumberRenewDuration is not null && !IsPrettyNumberCreatingOrder;

    private bool CanPayPrettyNumberOrder()
        => !IsPrettyNumberPaying;

    private Task RefreshMomentsAsync()
        => LoadMomentsAsync(true, false);

    private bool CanRefreshMoments()
        => !IsMomentsLoading;

    /// <summary>
    /// Load-more needs more pages to exist, and neither the initial load nor another load-more may
    /// be running.
    /// </summary>
    private bool CanLoadMoreMoments()
        => HasMoreMoments && !IsMomentsLoading && !IsMoreMomentsLoading;

    private bool CanOpenMomentPublisher()
        => !IsMomentPublishing;

    private bool CanExecutePublishMoment()
        => CanPublishMoment;

    /// <summary>
    /// Uses the clicked moment when the parameter is one, otherwise the selected moment; the
    /// returned task is not awaited here.
    /// </summary>
    private void ExecuteToggleMomentLike(object? item)
        => ToggleMomentLikeAsync(item as MomentItemViewModel ?? SelectedMoment);

    /// <summary>
    /// Enabled when either the parameter is a moment or a moment is selected, matching the fallback
    /// used by the handlers.
    /// </summary>
    private bool CanExecuteMomentItemAction(object? item)
        => item is MomentItemViewModel || SelectedMoment is not null;

    /// <summary>
    /// A non-moment parameter leaves the current selection unchanged instead of clearing it.
    /// </summary>
    private void ExecuteSelectMoment(object? item)
        => SelectedMoment = item as MomentItemViewModel ?? SelectedMoment;

    private bool CanLoadMoreMomentComments()
        => HasMoreMomentComments && !IsMoreMomentCommentsLoading;

    /// <summary>
    /// Rejects whitespace-only comments as well as null or empty text, and needs a selected moment
    /// to attach the comment to.
    /// </summary>
    private bool CanSubmitMomentComment()
        => SelectedMoment is not null &&
           !string.IsNullOrWhiteSpace(MomentCommentText);

    private void ExecuteDeleteMoment(object? item)
        => DeleteMomentAsync(item as MomentItemViewModel ?? SelectedMoment);

    /// <summary>
    /// Comparing with true treats a missing moment as not deletable, so a null result disables the
    /// command instead of throwing.
    /// </summary>
    private bool CanExecuteDeleteMoment(object? item)
        => (item as MomentItemViewModel ?? SelectedMoment)?.IsMine == true;

    private bool CanRefreshMomentNotifications()
        => !IsMomentNotificationsLoading;

    private Task RefreshMomentNotificationsAsync()
        => LoadMomentNotificationsAsync(false);

    /// <summary>
    /// Same three-way guard as moment load-more: more pages exist and neither kind of load is
    /// running.
    /// </summary>
    private bool CanLoadMoreMomentNotifications()
        => HasMoreMomentNotifications && !IsMomentNotificationsLoading && !IsMoreMomentNotificationsLoading;

    private void CloseMomentNotificationsPanel()
        => IsMomentNotificationsPanelVisible = false;

    /// <summary>
    /// A parameter that is not a notification item is passed on as null.
    /// </summary>
    private void ExecuteOpenMomentFromNotification(object? item)
        => OpenMomentFromNotificationAsync(item as MomentNotificationItemViewModel);

    private void ExecuteSaveMyProfile(object? parameter)
        => SaveMyProfile();

    private bool CanExecuteSaveMyProfile(object? parameter)
        => CanSaveMyProfile;

    private bool CanCancelMyProfileEdit()
        => !IsMyProfileSaving;

    private void ExecuteSaveMyProfileNickname(object? parameter)
        => SaveMyProfileNickname();

    private bool CanExecuteSaveMyProfileNickname(object? parameter)
        => CanSaveMyProfileNickname;

    /// <summary>
    /// Starting and cancelling a nickname edit are both blocked while a profile save is in
    /// progress.
    /// </summary>
    private bool CanStartMyProfileNicknameEdit()
        => !IsMyProfileSaving;

    private bool CanCancelMyProfileNicknameEdit()
        => !IsMyProfileSaving;

    private void ExecuteSaveMyProfileBio(object? parameter)
        => SaveMyProfileBio();

    private bool CanExecuteSaveMyProfileBio(object? parameter)
        => CanSaveMyProfileBio;

    private bool CanCancelMyProfileBioEdit()
        => !IsMyProfileSaving;

    private void SelectAllCreateGroupMembers(object? parameter)
        => SetCreateGroupMembersSelection(true);

    private void InvertCreateGroupMembers(object? parameter)
        => InvertCreateGroupMembersSelection();

    private void ExecuteSubmitCreateGroup(object? parameter)
        => SubmitCreateGroup();

    private bool CanExecuteSubmitCreateGroup(object? parameter)
        => CanSubmitCreateGroup;

    private void ExecuteSubmitFriendApplication(object? parameter)
        => SubmitFriendApplication();

    /// <summary>
    /// Needs a target, a non-blank message, and no submission in flight; any one missing disables
    /// the command.
    /// </summary>
    private bool CanExecuteSubmitFriendApplication(object? parameter)
        => !IsFriendApplySubmitting && PendingFriendApplyTarget is not null && !string.IsNullOrWhiteSpace(FriendApplyMessage);

    /// <summary>
    /// Accept and reject share one handler and differ only in the boolean decision passed to it.
    /// </summary>
    private void AcceptFriendApplication(object? item)
        => HandleFriendApplication(item, true);

    private void RejectFriendApplication(object? item)
        => HandleFriendApplication(item, false);

    private void ExecuteStartContactFriendChat(object? parameter)
        => StartContactFriendChat();

    private void ExecuteDeleteContactFriend(object? parameter)
        => RequestDeleteContactFriend();

    private void ExecuteStartContactGroupChat(object? parameter)
        => StartContactGroupChat();

    /// <summary>
    /// A conversation mute/pin state with an expiry time; either flag may be null independently of
    /// the other.
    /// </summary>
    private readonly record struct ConversationStateOverride(bool? IsMuted, bool? IsPinned, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Ties one friend picker session to a cancellation source linked to an outer lifetime, so
    /// cancelling the outer lifetime also cancels the picker while disposing the picker leaves the
    /// outer lifetime untouched.
    /// </summary>
    private sealed class FriendPickerScope : IDisposable
    {
        public FriendPickerScope(FriendPickerKind kind, CancellationToken lifetime)
        {
            Kind = kind;
            // The linked source lets the picker be cancelled on its own through Dispose as well as
            // through the outer token.
            Cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
            // The token is read once here and kept, so callers can still check it after the source
            // has been disposed.
            Token = Cancellation.Token;
        }

        public FriendPickerKind Kind { get; }

        private CancellationTokenSource Cancellation { get; }

        public CancellationToken Token { get; }

        public Action<IReadOnlyCollection<string>>? Update { get; set; }

        /// <summary>
        /// Starts as a completed task so it can be awaited before any update has been assigned.
        /// </summary>
        public Task PendingUpdate { get; set; } = Task.CompletedTask;

        public string? ErrorText { get; set; }

        public bool Submitting { get; set; }

        public Func<bool>? IsContextCurrent { get; set; }

        public void Dispose()
        {
            // Cancel runs before Dispose so that holders of Token see cancellation requested;
            // after Dispose the source can no longer be cancelled.
            Cancellation.Cancel();
            Cancellation.Dispose();
        }
    }

    /// <summary>
    /// Pairs a numeric rate value with its display text.
    /// </summary>
    public sealed record GroupMessageRateOption(int Value, string Label)
    {
        /// <summary>
        /// Overrides the record's generated ToString so that controls displaying items by ToString
        /// show only the label, not a listing of Value and Label.
        /// </summary>
        public override string ToString() => Label;
    }

    private sealed partial record SessionListChange(string Id, JsonElement Change, SessionItem? Item);
}
