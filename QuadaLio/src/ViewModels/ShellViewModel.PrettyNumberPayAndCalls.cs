/*
 * Runs the pretty-number order and payment flow, starts and joins private and group calls, tracks
 * group call presence, backfills private chat history in the background, and shows profiles
 * reached through QR codes. Creating an order opens the pay dialog, the keypad builds a six-digit
 * password, and the sixth digit starts the payment, which on success reloads the shop, mine and
 * bills pages. InitializePrivateCalls builds both call coordinators, subscribes to their events
 * and creates the call commands, and DisposePrivateCallsAsync undoes those subscriptions. The
 * group call banner reads _groupCallPresence, which changes only through SetGroupCallPresence, fed
 * by TCP events posted to the UI thread. History repair runs only after message sync, is limited
 * to one runner at a time and waits at least 30 seconds between runs.
 */
using Avalonia.Threading;
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;
using QuadaLio.Windows;
using System.Net.Http;
using System.Text.Json;
using QuadaLio.Infrastructure.PrettyNumbers;
using System.Globalization;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Channels;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.QrCodes;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Cancels any earlier order request before starting this one, so only the newest request holds
    /// a live token; each call sends a fresh GUID in "N" format (32 hex digits, no hyphens) as
    /// ClientRequestId.
    /// </summary>
    private async System.Threading.Tasks.Task CreatePrettyNumberOrderAsync(string prettyNumberId, string durationId, int actionType, string remark)
    {
        _prettyNumberOrderCts?.Cancel();
        _prettyNumberOrderCts = new System.Threading.CancellationTokenSource();
        var token = _prettyNumberOrderCts.Token;
        IsPrettyNumberCreatingOrder = true;
        try
        {
            var order = await _prettyNumberService.CreateOrderAsync(
                _session,
                new CreatePrettyNumberOrderRequest
                {
                    PrettyNumberId = prettyNumberId,
                    DurationId = durationId,
                    ActionType = actionType,
                    ClientRequestId = "impc-pn-" + Guid.NewGuid().ToString("N"),
                    Remark = remark
                },
                token);
            // Swaps the buy dialog for the pay dialog with an empty password and status, then
            // raises change notifications so that bindings on the pay title, number, amount and
            // subtitle are read again after _pendingPrettyNumberOrder is replaced.
            await RunOnUiThreadAsync(() =>
            {
                _pendingPrettyNumberOrder = order;
                IsPrettyNumberBuyDialogOpen = false;
                _prettyNumberPayPasswordInput = string.Empty;
                PrettyNumberPayStatusText = string.Empty;
                IsPrettyNumberPayDialogOpen = true;
                NotifyPrettyNumberPayMaskChanged();
                OnPropertyChanged(nameof(PrettyNumberPayTitle));
                OnPropertyChanged(nameof(PrettyNumberPayNumberText));
                OnPropertyChanged(nameof(PrettyNumberPayAmountText));
                OnPropertyChanged(nameof(PrettyNumberPaySubtitle));
            });
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, ends as a toast, and the buy dialog is left as
            // it was, because only the success path closes it.
            _showToast(FormatExceptionMessage(ex));
        }
        finally
        {
            // Runs in finally, so the creating flag is cleared on the UI thread after both success
            // and failure.
            await RunOnUiThreadAsync(() => IsPrettyNumberCreatingOrder = false);
        }
    }

    /// <summary>
    /// Does nothing while a payment is running, so the pending order and the typed digits cannot be
    /// discarded under an in-flight PayOrderAsync.
    /// </summary>
    private void ClosePrettyNumberPayDialog()
    {
        if (IsPrettyNumberPaying)
        {
            return;
        }
        IsPrettyNumberPayDialogOpen = false;
        _pendingPrettyNumberOrder = null;
        _prettyNumberPayPasswordInput = string.Empty;
        PrettyNumberPayStatusText = string.Empty;
        NotifyPrettyNumberPayMaskChanged();
    }
    /// <summary>
    /// Accepts only a parameter whose string form is a single char that char.IsDigit accepts, and
    /// stops at six characters; for example, "12" is rejected because its length is 2.
    /// </summary>
    private void HandlePrettyNumberPayDigit(object? parameter)
    {
        if (!IsPrettyNumberKeyboardEnabled || parameter is null || _prettyNumberPayPasswordInput.Length >= 6)
        {
            return;
        }
        var digit = parameter.ToString();
        if (digit is null || digit.Length != 1 || !char.IsDigit(digit[0]))
        {
            return;
        }
        _prettyNumberPayPasswordInput += digit;
        PrettyNumberPayStatusText = string.Empty;
        NotifyPrettyNumberPayMaskChanged();
        // Reaching exactly six digits submits on its own: appending "6" to "12345" gives "123456"
        // and starts payment without waiting for it; PayPrettyNumberOrderAsync catches its own
        // exceptions.
        if (_prettyNumberPayPasswordInput.Length == 6)
        {
            _ = PayPrettyNumberOrderAsync(_prettyNumberPayPasswordInput);
        }
    }
    /// <summary>
    /// Drops the last typed character with the range [..^1]; the guard makes an empty input a
    /// no-op, which that range would not allow.
    /// </summary>
    private void DeletePrettyNumberPayDigit()
    {
        if (!IsPrettyNumberKeyboardEnabled || string.IsNullOrEmpty(_prettyNumberPayPasswordInput))
        {
            return;
        }
        _prettyNumberPayPasswordInput = _prettyNumberPayPasswordInput[..^1];
        NotifyPrettyNumberPayMaskChanged();
    }

    /// <summary>
    /// Returns at once when no order is pending or a payment is already running, so a second
    /// sixth-digit trigger cannot pay twice.
    /// </summary>
    private async System.Threading.Tasks.Task PayPrettyNumberOrderAsync(string payPassword)
    {
        if (_pendingPrettyNumberOrder is null || IsPrettyNumberPaying)
        {
            return;
        }
        // Set before the first await; ClosePrettyNumberPayDialog and ClosePrettyNumberDialogs read
        // this flag to keep the pay dialog open meanwhile.
        IsPrettyNumberPaying = true;
        try
        {
            var order = await _prettyNumberService.PayOrderAsync(
                _session,
                _pendingPrettyNumberOrder.Id,
                payPassword);
            // Stores the order returned by the service in place of the one that was paid, closes
            // the dialog and clears the password before the success toast.
            await RunOnUiThreadAsync(() =>
            {
                _pendingPrettyNumberOrder = order;
                IsPrettyNumberPayDialogOpen = false;
                _prettyNumberPayPasswordInput = string.Empty;
                PrettyNumberPayStatusText = string.Empty;
                NotifyPrettyNumberPayMaskChanged();
                _showToast(T("靓号支付成功"));
            });
            // The three page reloads run one after another with no cancellation token, and the
            // flag stays set until they all finish.
            await LoadPrettyNumberShopPageAsync(true, CancellationToken.None);
            await LoadPrettyNumberMinePageAsync(true, CancellationToken.None);
            await LoadPrettyNumberBillsPageAsync(true, CancellationToken.None);
            // The wallet is reloaded only if it was loaded earlier; neither this call nor the
            // profile reload below is awaited.
            if (_hasLoadedWallet)
            {
                LoadWalletAsync(false);
            }
            LoadMyProfileAsync(false);
        }
        catch (Exception ex)
        {
            // On failure the typed password is wiped so all six digits must be entered again, and
            // the error is shown in the dialog's status text while the dialog stays open.
            await RunOnUiThreadAsync(() =>
            {
                _prettyNumberPayPasswordInput = string.Empty;
                PrettyNumberPayStatusText = FormatExceptionMessage(ex);
                NotifyPrettyNumberPayMaskChanged();
            });
        }
        finally
        {
            // Runs in finally and clears the paying flag on the UI thread, which lets the pay
            // dialog be closed again.
            await RunOnUiThreadAsync(() => IsPrettyNumberPaying = false);
        }
    }

    /// <summary>
    /// Empties the list and clears the selection first, so with no selected shop item the list
    /// stays empty and nothing is selected.
    /// </summary>
    private void RebuildPrettyNumberPriceOptions()
    {
        PrettyNumberPriceOptions.Clear();
        SelectedPrettyNumberPriceOption = null;
        if (SelectedPrettyNumberShopItem is null)
        {
            return;
        }
        var selected = true;
        // Sorting by DurationType then Months puts prices (2, 1 month), (1, 12), (1, 3) in the
        // order (1, 3), (1, 12), (2, 1), and only the first, (1, 3), is created as selected.
        foreach (var price in SelectedPrettyNumberShopItem.Prices
                     .OrderBy(item => item.DurationType)
                     .ThenBy(item => item.Months))
        {
            var option = new PrettyNumberPriceOptionViewModel(price, selected);
            PrettyNumberPriceOptions.Add(option);
            if (selected)
            {
                // Written to the backing field rather than the property, with one change
                // notification raised after the loop.
                _selectedPrettyNumberPriceOption = option;
                selected = false;
            }
        }
        OnPropertyChanged(nameof(SelectedPrettyNumberPriceOption));
        RefreshPrettyNumberVisualState();
    }

    /// <summary>
    /// Same pattern as the price options, but the order follows _prettyNumberDurations as stored,
    /// and the first duration becomes the selection.
    /// </summary>
    private void RebuildPrettyNumberRenewDurationOptions()
    {
        PrettyNumberRenewDurationOptions.Clear();
        SelectedPrettyNumberRenewDuration = null;
        var selected = true;
        foreach (var duration in _prettyNumberDurations)
        {
            // The price is looked up by DurationId in the item chosen for renewal; it is null when
            // no item is chosen or that duration has no matching price.
            var price = _selectedPrettyNumberMineForRenew?.Model.Prices.FirstOrDefault(item => item.DurationId == duration.Id)?.Price;
            var option = new PrettyNumberDurationOptionViewModel(duration, selected, price);
            PrettyNumberRenewDurationOptions.Add(option);
            if (selected)
            {
                _selectedPrettyNumberRenewDuration = option;
                selected = false;
            }
        }
        OnPropertyChanged(nameof(SelectedPrettyNumberRenewDuration));
        // The renew command's can-execute depends on the selection just replaced, so it is queried
        // again.
        SubmitPrettyNumberRenewCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Cancels the search and order-creation tokens and closes the buy and renew dialogs; the pay
    /// dialog stays open while paying, and the pending order is kept.
    /// </summary>
    private void ClosePrettyNumberDialogs()
    {
        _prettyNumberSearchCts?.Cancel();
        _prettyNumberOrderCts?.Cancel();
        IsPrettyNumberBuyDialogOpen = false;
        IsPrettyNumberRenewDialogOpen = false;
        if (!IsPrettyNumberPaying)
        {
            IsPrettyNumberPayDialogOpen = false;
        }
    }

    /// <summary>
    /// Raises change notifications for every derived property of the pretty-number page and
    /// re-queries the buy and renew commands; RebuildPrettyNumberPriceOptions calls it after it
    /// replaces the selection.
    /// </summary>
    private void RefreshPrettyNumberVisualState()
    {
        OnPropertyChanged(nameof(IsPrettyNumberContentVisible));
        OnPropertyChanged(nameof(IsPrettyNumberShopSectionVisible));
        OnPropertyChanged(nameof(IsPrettyNumberMineSectionVisible));
        OnPropertyChanged(nameof(IsPrettyNumberBillsSectionVisible));
        OnPropertyChanged(nameof(HasPrettyNumberShopItems));
        OnPropertyChanged(nameof(HasPrettyNumberMineItems));
        OnPropertyChanged(nameof(HasPrettyNumberBills));
        OnPropertyChanged(nameof(IsPrettyNumberShopEmptyVisible));
        OnPropertyChanged(nameof(IsPrettyNumberMineEmptyVisible));
        OnPropertyChanged(nameof(IsPrettyNumberBillsEmptyVisible));
        OnPropertyChanged(nameof(IsMorePrettyNumberShopLoadingVisible));
        OnPropertyChanged(nameof(IsMorePrettyNumberMineLoadingVisible));
        OnPropertyChanged(nameof(IsMorePrettyNumberBillsLoadingVisible));
        OnPropertyChanged(nameof(PrettyNumberSelectedTitle));
        OnPropertyChanged(nameof(PrettyNumberSelectedNumber));
        OnPropertyChanged(nameof(PrettyNumberSelectedDescription));
        OnPropertyChanged(nameof(PrettyNumberSelectedTag));
        OnPropertyChanged(nameof(PrettyNumberSelectedPriceText));
        OnPropertyChanged(nameof(PrettyNumberBuyDurationText));
        OnPropertyChanged(nameof(PrettyNumberBuyPriceText));
        OnPropertyChanged(nameof(PrettyNumberBuyOriginalPriceText));
        OnPropertyChanged(nameof(PrettyNumberBuyDiscountText));
        OnPropertyChanged(nameof(IsPrettyNumberBuyOriginalPriceVisible));
        OnPropertyChanged(nameof(IsPrettyNumberBuyDiscountVisible));
        OnPropertyChanged(nameof(PrettyNumberBuyButtonText));
        OnPropertyChanged(nameof(CanBuySelectedPrettyNumber));
        BuyPrettyNumberCommand?.NotifyCanExecuteChanged();
        SubmitPrettyNumberRenewCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Called after each change to _prettyNumberPayPasswordInput, so the six mask properties and
    /// the action text are all read again together.
    /// </summary>
    private void NotifyPrettyNumberPayMaskChanged()
    {
        OnPropertyChanged(nameof(PrettyNumberPayMask1));
        OnPropertyChanged(nameof(PrettyNumberPayMask2));
        OnPropertyChanged(nameof(PrettyNumberPayMask3));
        OnPropertyChanged(nameof(PrettyNumberPayMask4));
        OnPropertyChanged(nameof(PrettyNumberPayMask5));
        OnPropertyChanged(nameof(PrettyNumberPayMask6));
        OnPropertyChanged(nameof(PrettyNumberPayActionText));
    }

    /// <summary>
    /// Converts the deadline to local time and formats it as HH:mm:ss with the invariant culture,
    /// so 14:05:09 becomes "14:05:09" in the template's {0}; a null deadline gives the fixed
    /// reminder text.
    /// </summary>
    private static string FormatPrettyNumberPayDeadline(DateTimeOffset? deadline)
    {
        return deadline.HasValue
            ? string.Format(T("请在 {0} 前完成支付"), deadline.Value.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture))
            : T("请及时完成支付");
    }

    /// <summary>
    /// Assigned in InitializePrivateCalls; until then these hold null despite the non-nullable
    /// type.
    /// </summary>
    public AsyncRelayCommand StartVoiceCallCommand { get; private set; } = null!;
    public AsyncRelayCommand StartVideoCallCommand { get; private set; } = null!;
    public AsyncRelayCommand JoinActiveGroupCallCommand { get; private set; } = null!;
    /// <summary>
    /// The banner shows only in a group chat (ChatType 2) whose presence has at least one member;
    /// the video and voice flags both require it to be visible.
    /// </summary>
    public bool IsGroupCallPresenceVisible => SelectedConversation?.ChatType == 2 && _groupCallPresence?.Members is { Count: > 0 };
    public bool IsGroupCallPresenceVideo => IsGroupCallPresenceVisible && _groupCallPresence?.IsVideo == true;
    public bool IsGroupCallPresenceVoice => IsGroupCallPresenceVisible && _groupCallPresence?.IsVideo == false;
    public string GroupCallPresenceText => BuildGroupCallPresenceText(_groupCallPresence);

    /// <summary>
    /// Group chats pass this check too, yet the feature flags come from the private coordinator;
    /// before initialization the null coordinator makes both buttons hidden.
    /// </summary>
    public bool IsVoiceCallButtonVisible => _privateCallCoordinator?.VoiceEnabled == true
                                           && SelectedConversation is { ChatType: 1 or 2, IsSystemNotice: false, IsAIAssistant: false };

    public bool IsVideoCallButtonVisible => _privateCallCoordinator?.VideoEnabled == true
                                           && SelectedConversation is { ChatType: 1 or 2, IsSystemNotice: false, IsAIAssistant: false };

    private void InitializePrivateCalls()
    {
        // Both coordinators share the session, the TCP client and the toast callback.
        _privateCallCoordinator = new PrivateCallCoordinator(_session, _tcpMessageClient, _showToast);
        _groupCallCoordinator = new GroupCallCoordinator(_session, _tcpMessageClient, _showToast);
        _privateCallCoordinator.AvailabilityChanged += OnPrivateCallAvailabilityChanged;
        _groupCallCoordinator.StateChanged += OnGroupCallStateChanged;
        _tcpMessageClient.GroupCallEventReceived += OnShellGroupCallEventReceived;
        // Each command's can-execute goes through CanStartCall, and its exceptions are shown as
        // toasts of their message.
        StartVoiceCallCommand = new AsyncRelayCommand(
            () => StartCallAsync(1),
            () => CanStartCall(1),
            ex => _showToast(ex.Message));
        StartVideoCallCommand = new AsyncRelayCommand(
            () => StartCallAsync(2),
            () => CanStartCall(2),
            ex => _showToast(ex.Message));
        JoinActiveGroupCallCommand = new AsyncRelayCommand(
            JoinActiveGroupCallAsync,
            () => IsGroupCallPresenceVisible,
            ex => _showToast(ex.Message));
        // Not awaited; the call buttons are refreshed by OnPrivateCallAvailabilityChanged, which
        // is subscribed above.
        _ = _privateCallCoordinator.RefreshFeaturesAsync();
    }

    /// <summary>
    /// Clears the previous conversation's banner first, and sends a presence request only for a
    /// group conversation that is not a system notice.
    /// </summary>
    private void RestartGroupCallPresenceSubscription(ConversationItemViewModel? conversation)
    {
        SetGroupCallPresence(null);
        if (conversation is not { ChatType: 2, IsSystemNotice: false })
        {
            return;
        }
        _ = RequestGroupCallPresenceAsync(conversation);
    }

    /// <summary>
    /// Bound to the shell lifetime token; cancellation is ignored, and other errors are only logged
    /// under "group_call.presence", never shown to the user.
    /// </summary>
    private async Task RequestGroupCallPresenceAsync(ConversationItemViewModel conversation)
    {
        try
        {
            await _tcpMessageClient.RequestGroupCallPresenceAsync(
                _session,
                conversation.TargetId,
                _shellLifetimeCts.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("group_call.presence", ex);
        }
    }

    /// <summary>
    /// Takes the conversation and presence once, before the await, and joins only when the chat is
    /// a group and the presence carries a non-blank session id.
    /// </summary>
    private async Task JoinActiveGroupCallAsync()
    {
        var conversation = SelectedConversation;
        var call = _groupCallPresence;
        if (conversation is not { ChatType: 2 }
            || call is null
            || string.IsNullOrWhiteSpace(call.SessionId))
        {
            return;
        }
        await _groupCallCoordinator.JoinAsync(call.SessionId, conversation.TargetId, conversation.Name, conversation.AvatarUrl);
    }

    /// <summary>
    /// Raises the four derived banner properties and re-queries the join command, whose can-execute
    /// is IsGroupCallPresenceVisible.
    /// </summary>
    private void SetGroupCallPresence(GroupCallInfo? value)
    {
        _groupCallPresence = value;
        OnPropertyChanged(nameof(IsGroupCallPresenceVisible));
        OnPropertyChanged(nameof(IsGroupCallPresenceVideo));
        OnPropertyChanged(nameof(IsGroupCallPresenceVoice));
        OnPropertyChanged(nameof(GroupCallPresenceText));
        JoinActiveGroupCallCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Takes at most three names, using the trimmed nickname or else the user id and dropping
    /// blanks; with five members this gives "A、B、C" plus the count 5 in the longer template.
    /// </summary>
    private static string BuildGroupCallPresenceText(GroupCallInfo? call)
    {
        if (call is null || call.Members.Count == 0)
        {
            return string.Empty;
        }
        var names = call.Members
            .Select(member => string.IsNullOrWhiteSpace(member.Nickname) ? member.UserId : member.Nickname.Trim())
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Take(3)
            .ToArray();
        var names_text = string.Join("、", names);
        // A blank name makes names shorter than the member count, so two members with one blank
        // name still use the longer template with count 2.
        return call.Members.Count <= names.Length
            ? string.Format(T("{0}正在通话"), names_text)
            : string.Format(T("{0}等{1}人正在通话"), names_text, call.Members.Count);
    }

    /// <summary>
    /// Refuses while either coordinator has an active call; callType 2 checks the video flag, and
    /// any other value checks the voice flag.
    /// </summary>
    private bool CanStartCall(int callType)
    {
        var conversation = SelectedConversation;
        if (conversation is not { ChatType: 1 or 2, IsSystemNotice: false, IsAIAssistant: false })
        {
            return false;
        }
        if (_privateCallCoordinator.HasActiveCall || _groupCallCoordinator.HasActiveCall)
        {
            return false;
        }
        return callType == 2
            ? _privateCallCoordinator.VideoEnabled
            : _privateCallCoordinator.VoiceEnabled;
    }

    /// <summary>
    /// Any ChatType other than 2 goes to the private coordinator; the commands only reach here
    /// after CanStartCall has limited the chat to type 1 or 2.
    /// </summary>
    private Task StartCallAsync(int callType)
    {
        var conversation = SelectedConversation;
        if (conversation is null)
        {
            return Task.CompletedTask;
        }
        return conversation.ChatType != 2
            ? _privateCallCoordinator.StartAsync(conversation.TargetId, conversation.Name, conversation.AvatarUrl, callType)
            : _groupCallCoordinator.StartAsync(conversation.TargetId, conversation.Name, conversation.AvatarUrl, callType);
    }

    /// <summary>
    /// A group call message rejoins that message's session only while a group chat is selected; a
    /// private call message redials only in a type 1 chat.
    /// </summary>
    public void RedialPrivateCall(ChatMessageItemViewModel message)
    {
        if (!message.IsCallMessage || SelectedConversation is null)
        {
            return;
        }
        if (message.IsGroupCallMessage)
        {
            if (SelectedConversation.ChatType != 2 || string.IsNullOrWhiteSpace(message.CallSessionId))
            {
                return;
            }
            _ = _groupCallCoordinator.JoinAsync(message.CallSessionId, SelectedConversation.TargetId, SelectedConversation.Name, SelectedConversation.AvatarUrl);
            return;
        }
        if (SelectedConversation.ChatType != 1)
        {
            return;
        }
        // CallType 2 picks video and anything else voice; when CanExecute is false, for example
        // during an active call, the redial is dropped without notice.
        var command = message.CallType == 2 ? StartVideoCallCommand : StartVoiceCallCommand;
        if (command.CanExecute(null))
        {
            command.Execute(null);
        }
    }

    /// <summary>
    /// Beyond the call buttons, this handler also refreshes the gomoku, AI assistant and channel
    /// availability.
    /// </summary>
    private void OnPrivateCallAvailabilityChanged(object? sender, EventArgs e)
    {
        OnPropertyChanged(nameof(IsVoiceCallButtonVisible));
        OnPropertyChanged(nameof(IsVideoCallButtonVisible));
        StartVoiceCallCommand.NotifyCanExecuteChanged();
        StartVideoCallCommand.NotifyCanExecuteChanged();
        RefreshGomokuCommand();
        RefreshAIAssistantAvailability();
        RefreshChannelsAvailability();
    }

    /// <summary>
    /// A change in group call state can change HasActiveCall, so the call commands are re-queried
    /// and presence is requested again for the current group.
    /// </summary>
    private void OnGroupCallStateChanged(object? sender, EventArgs e)
    {
        RefreshPrivateCallCommands();
        var conversation = SelectedConversation;
        if (conversation is { ChatType: 2, IsSystemNotice: false })
        {
            _ = RequestGroupCallPresenceAsync(conversation);
        }
    }

    private void OnShellGroupCallEventReceived(object? sender, GroupCallEventNotification notification)
    {
        // Posted to the Avalonia UI thread, so the handler reads SelectedConversation and raises
        // notifications there, whatever thread raised the event.
        Dispatcher.UIThread.Post(() => RefreshGroupCallPresenceForEvent(notification));
    }

    private void RefreshGroupCallPresenceForEvent(GroupCallEventNotification notification)
    {
        var conversation = SelectedConversation;
        if (conversation is not { ChatType: 2, IsSystemNotice: false })
        {
            return;
        }
        // When the notification has no group id, it falls back to the "group_id" field inside the
        // payload's "session" object.
        var groupId = notification.GroupId;
        if (string.IsNullOrWhiteSpace(groupId)
            && notification.Payload.ValueKind == JsonValueKind.Object
            && notification.Payload.TryGetProperty("session", out var sessionPayload))
        {
            groupId = GroupCallInfo.FirstString(sessionPayload, "group_id");
        }
        // Both comparisons are ordinal, and only "call.group.presence" events for the open group
        // go on.
        if (!string.Equals(groupId, conversation.TargetId, StringComparison.Ordinal)
            || !string.Equals(notification.EventName, "call.group.presence", StringComparison.Ordinal))
        {
            return;
        }
        var presencePayload = notification.Payload;
        // Only a JSON true "active" builds a call; {"active":false} or the string "true" yields
        // null, which clears the banner.
        var call = presencePayload.ValueKind == JsonValueKind.Object
            && presencePayload.TryGetProperty("active", out var activeProperty)
            && activeProperty.ValueKind == JsonValueKind.True
                ? GroupCallInfo.FromPayload(presencePayload, _session.ApiBaseUrl, _session.UserId)
                : null;
        // A call with no members or a blank session id is stored as null, so the join command
        // never receives an empty session.
        SetGroupCallPresence(call is { Members.Count: > 0 } && !string.IsNullOrWhiteSpace(call.SessionId) ? call : null);
    }

    /// <summary>
    /// Uses ?. on the commands because this can run before InitializePrivateCalls has assigned
    /// them.
    /// </summary>
    private void RefreshPrivateCallCommands()
    {
        OnPropertyChanged(nameof(IsVoiceCallButtonVisible));
        OnPropertyChanged(nameof(IsVideoCallButtonVisible));
        StartVoiceCallCommand?.NotifyCanExecuteChanged();
        StartVideoCallCommand?.NotifyCanExecuteChanged();
        RefreshGomokuCommand();
    }

    /// <summary>
    /// A null private coordinator means initialization never ran; the two coordinators are created
    /// together, so the group coordinator is then assumed to exist as well.
    /// </summary>
    private async ValueTask DisposePrivateCallsAsync()
    {
        if (_privateCallCoordinator is null)
        {
            return;
        }
        // Handlers are removed before each dispose, so no event reaches this view model while its
        // coordinator is being torn down.
        _privateCallCoordinator.AvailabilityChanged -= OnPrivateCallAvailabilityChanged;
        _tcpMessageClient.GroupCallEventReceived -= OnShellGroupCallEventReceived;
        await _privateCallCoordinator.DisposeAsync();
        _groupCallCoordinator.StateChanged -= OnGroupCallStateChanged;
        await _groupCallCoordinator.DisposeAsync();
        await DisposeGomokuAsync();
    }

    private async Task SyncThenRepairPrivateHistoryAsync(
        ConversationItemViewModel conversation,
        int version,
        CancellationToken token)
    {
        // Repair starts only after sync has finished, so it works against the sync's results.
        await SyncCurrentConversationMessagesSafelyAsync(conversation, version, token);
        await RepairPrivateHistorySafelyAsync(conversation, version, token);
    }

    private async Task RepairPrivateHistorySafelyAsync(
        ConversationItemViewModel conversation,
        int version,
        CancellationToken token)
    {
        // Only private chats (ChatType 1) qualify; CompareExchange claims the flag only when it
        // swaps 0 to 1, and a call that finds it already 1 returns without touching it.
        if (conversation.ChatType != 1
            || DateTimeOffset.UtcNow < _nextPrivateHistoryRepairUtc
            || Interlocked.CompareExchange(ref _privateHistoryRepairRunning, 1, 0) != 0)
        {
            return;
        }
        try
        {
            // Captured so that later steps can check by reference whether the session has been
            // replaced.
            var requestSession = _session;
            if (!CanApplyConversationWork(version, conversation, token))
            {
                return;
            }
            // Set before any network call, so even a run that fails blocks the next one for 30
            // seconds.
            _nextPrivateHistoryRepairUtc = DateTimeOffset.UtcNow.AddSeconds(30);
            var progress = await _localMessageStore.GetPrivateRepairStateAsync(requestSession, conversation.TargetId, token);
            // A complete repair state fetches one page of the 80 newest messages; an incomplete
            // one backfills up to two pages of 50, older than BeforeSequence.
            for (var pageNumber = 0; pageNumber < (progress.Complete ? 1 : 2); pageNumber++)
            {
                if (!CanApplyConversationWork(version, conversation, token))
                {
                    return;
                }
                var recentOnly = progress.Complete;
                var before = recentOnly ? 0 : progress.BeforeSequence;
                var page = await _messageService.GetHistoryAsync(
                    requestSession,
                    1,
                    conversation.TargetId,
                    before.ToString(CultureInfo.InvariantCulture),
                    recentOnly ? 80 : 50,
                    token);
                // MessageService only fetches; nothing reaches the local store until the commit
                // below. The session is compared by reference. A page fetched under a session that has
                // since been replaced is thrown away and never written to the local store.
                if (!CanApplyConversationWork(version, conversation, token) || !ReferenceEquals(requestSession, _session))
                {
                    return;
                }
                // DefaultIfEmpty turns an empty page or one without positive sequences into 0
                // instead of making Min throw; sequences "105", "101" and "0" give 101.
                var pageOldestSequence = page.Messages
                    .Select(m => ParseConversationSeq(m.ConversationSeq))
                    .Where(s => s > 0)
                    .DefaultIfEmpty()
                    .Min();
                // Stops on pages that cannot advance: empty but claiming more, no usable sequence,
                // or not older than the cursor, such as before 200 with oldest 200, which would
                // loop on the same page.
                if ((page.Messages.Count == 0 && page.HasMore)
                    || (page.Messages.Count > 0 && pageOldestSequence <= 0)
                    || (before > 0 && pageOldestSequence > 0 && pageOldestSequence >= before))
                {
                    return;
                }
                // With floor 40 and clear 60, an oldest sequence of 55 is at or below 60, so the
                // history counts as complete.
                var complete = !page.HasMore
                    || pageOldestSequence <= 0
                    || pageOldestSequence <= Math.Max(progress.FloorSequence, progress.ClearSequence);
                // The recent-only pass commits without advancing progress, so fetching the newest
                // page never moves the backfill cursor; a false result ends the run.
                if (!await _localMessageStore.CommitPrivateRepairPageAsync(
                        requestSession,
                        conversation.TargetId,
                        progress,
                        page.Messages,
                        pageOldestSequence,
                        complete,
                        advanceProgress: !recentOnly,
                        token))
                {
                    return;
                }
                if (!CanApplyConversationWork(version, conversation, token))
                {
                    return;
                }
                // The cached-message refresh is started on the UI thread and not awaited.
                await RunOnUiThreadAsync(() => _ = RefreshCachedMessagesAsync(conversation, deferInitialFallback: false));
                if (recentOnly || complete)
                {
                    return;
                }
                // Progress is read again from the store rather than computed here, so the next
                // page uses the cursor that the commit wrote.
                progress = await _localMessageStore.GetPrivateRepairStateAsync(requestSession, conversation.TargetId, token);
                if (progress.Complete)
                {
                    return;
                }
                // A 120 ms pause separates the two backfill pages and ends early through
                // cancellation.
                await Task.Delay(120, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch
        {
        }
        finally
        {
            // Any other exception is swallowed and ends the run; the flag is always released here,
            // while the 30-second wait set earlier still applies.
            Interlocked.Exchange(ref _privateHistoryRepairRunning, 0);
        }
    }

    /// <summary>
    /// Both resolvers pass the current session to the QR code service.
    /// </summary>
    public Task<FriendQrCodeResult> ResolveFriendQrCodeAsync(string token, CancellationToken cancellationToken)
        => _qrCodeService.ResolveFriendAsync(_session, token, cancellationToken);

    public Task<GroupQrCodeResult> ResolveGroupQrCodeAsync(string token, CancellationToken cancellationToken)
        => _qrCodeService.ResolveGroupAsync(_session, token, cancellationToken);

    /// <summary>
    /// Ignores a result with no user id, and cancels any running profile load so that it cannot
    /// overwrite the fields filled below.
    /// </summary>
    public void ShowQrCodeFriendProfile(FriendQrCodeResult? result, string? token)
    {
        if (result is null || string.IsNullOrWhiteSpace(result.UserId))
        {
            return;
        }
        _memberProfileCts?.Cancel();
        var messageMenu = GetMessageMenuItem();
        if (messageMenu is not null)
        {
            SelectedMenuItem = messageMenu;
        }
        _memberProfileUserId = result.UserId.Trim();
        _memberProfileName = FirstNonEmpty(result.Nickname, result.Username, _memberProfileUserId);
        // The username's leading @ characters are stripped and a single one added back, so
        // "@@alice" becomes "@alice"; without a username the account text is "ID：" plus the id.
        _memberProfileAccountText = string.IsNullOrWhiteSpace(result.Username)
            ? "ID：" + _memberProfileUserId
            : "@" + result.Username.Trim().TrimStart('@');
        _memberProfileAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(result.Avatar, _session.ApiBaseUrl);
        _memberProfileAvatarText = BuildAvatarText(_memberProfileName);
        // The QR result supplies no phone number, bio or gender, so placeholder texts and gender 0
        // are used.
        _memberProfileMobileText = T("未设置手机号");
        _memberProfileBioText = T("这个人还没有填写签名");
        _memberProfileGender = 0;
        _memberProfileStatusText = string.IsNullOrWhiteSpace(result.BlockedReason)
            ? T("资料已通过二维码验证")
            : result.BlockedReason.Trim();
        // The user counts as a friend if already known, or if the blocked reason text says so.
        _memberProfileIsFriend = IsKnownFriend(_memberProfileUserId) || IsAlreadyFriendReason(result.BlockedReason);
        // A null token becomes an empty string, and either value is trimmed.
        _memberProfileQrToken = (token ?? string.Empty).Trim();
        _memberProfileQrCanApply = result.CanApply;
        _memberProfileGroupRole = 0;
        _memberProfileSourceGroupId = string.Empty;
        IsMemberProfileLoading = false;
        IsMemberProfileDialogVisible = true;
        RefreshMemberProfileState();
    }

    /// <summary>
    /// Gives QR code errors the same message format as the rest of this view model.
    /// </summary>
    public string FormatQrCodeError(Exception exception) => FormatExceptionMessage(exception);

    /// <summary>
    /// Substring match without regard to case; a null reason becomes an empty string and returns
    /// false.
    /// </summary>
    private static bool IsAlreadyFriendReason(string? reason)
    {
        var value = reason ?? string.Empty;
        return value.Contains("已经是好友", StringComparison.OrdinalIgnoreCase)
               || value.Contains("已是好友", StringComparison.OrdinalIgnoreCase)
               || value.Contains("already friend", StringComparison.OrdinalIgnoreCase);
    }
}
