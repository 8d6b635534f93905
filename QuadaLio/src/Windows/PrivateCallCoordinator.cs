/*
 * Coordinates at most one private call at a time between the realtime TCP client, the HTTP call
 * service and a single PrivateCallWindow. User actions (start, accept, reject, end) and pushed
 * call events both act on _currentCall and _window, and _operationInFlight lets only one user
 * action run at once. Pushed events, feature updates and reconnects are posted to the Avalonia UI
 * thread before they touch that state. Once a call takes the accepted path, a dispatcher timer
 * sends heartbeats, and each heartbeat, acceptance or reconnect pulls missed signals from a
 * cursor, deduplicated by signal id against pushed ones. Disposal unsubscribes, ends any live
 * call, then cancels every pending request.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;

namespace QuadaLio.Windows;

public sealed class PrivateCallCoordinator : IAsyncDisposable
{
    private readonly LoginSession _session;
    private readonly TcpMessageClient _tcpMessageClient;
    /// <summary>
    /// One service instance per coordinator; every request passes _session and the lifetime token.
    /// </summary>
    private readonly PrivateCallService _service = new();
    private readonly Action<string> _showToast;
    /// <summary>
    /// Cancelled only in DisposeAsync; each catch swallows the OperationCanceledException it
    /// produces, so pending requests end silently on logout.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    private readonly DispatcherTimer _heartbeatTimer = new();
    private PrivateCallWindow? _window;
    private PrivateCallInfo? _currentCall;
    /// <summary>
    /// Stops overlapping heartbeat requests when a request takes longer than the timer interval,
    /// which can be as short as 3 seconds.
    /// </summary>
    private bool _heartbeatInFlight;
    private bool _signalSyncInFlight;
    /// <summary>
    /// Set while a user action awaits the server; besides blocking a second action, it makes
    /// incoming invites be rejected as busy.
    /// </summary>
    private bool _operationInFlight;
    private bool _disposed;
    /// <summary>
    /// Empty means sync from the start; it only moves forward to the server's latest_id and is
    /// cleared per call by ResetSignalRecovery.
    /// </summary>
    private string _signalSyncCursor = string.Empty;
    /// <summary>
    /// The set gives fast duplicate checks and the queue keeps insertion order, so the oldest id
    /// can be evicted once there are more than 1024.
    /// </summary>
    private readonly HashSet<string> _seenSignalIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenSignalOrder = new();
    /// <summary>
    /// Same bounded pattern for ended sessions, capped at 256, used to drop late invites for calls
    /// that already finished.
    /// </summary>
    private readonly HashSet<string> _terminalSessionIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _terminalSessionOrder = new();

    /// <summary>
    /// These subscriptions are removed again in DisposeAsync.
    /// </summary>
    public PrivateCallCoordinator(LoginSession session, TcpMessageClient tcpMessageClient, Action<string> showToast)
    {
        _session = session;
        _tcpMessageClient = tcpMessageClient;
        _showToast = showToast;
        _tcpMessageClient.PrivateCallEventReceived += OnPrivateCallEventReceived;
        _tcpMessageClient.ClientFeaturesUpdatedReceived += OnClientFeaturesUpdatedReceived;
        _tcpMessageClient.ConnectionStateChanged += OnConnectionStateChanged;
        _heartbeatTimer.Tick += OnHeartbeatTick;
    }

    /// <summary>
    /// Raised after feature refreshes, around StartAsync and when a window opens or closes, so
    /// listeners can re-read the flags and HasActiveCall.
    /// </summary>
    public event EventHandler? AvailabilityChanged;

    public bool VoiceEnabled { get; private set; }

    public bool VideoEnabled { get; private set; }

    public bool GomokuEnabled { get; private set; }

    public bool AIAssistantEnabled { get; private set; }

    public bool ChannelsEnabled { get; private set; }

    /// <summary>
    /// A window that has finished but is still open does not count, so a new call may start while
    /// it is showing its end text.
    /// </summary>
    public bool HasActiveCall => _window is { IsTerminal: false };

    /// <summary>
    /// On any failure except cancellation, every feature flag is cleared, hiding the features. On
    /// cancellation the flags are left unchanged and no event is raised.
    /// </summary>
    public async Task RefreshFeaturesAsync()
    {
        try
        {
            var features = await _service.GetFeaturesAsync(_session, _lifetimeCancellation.Token);
            VoiceEnabled = features.VoiceEnabled;
            VideoEnabled = features.VideoEnabled;
            GomokuEnabled = features.GomokuEnabled;
            AIAssistantEnabled = features.AIAssistantEnabled;
            ChannelsEnabled = features.ChannelsEnabled;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.features", ex);
            VoiceEnabled = false;
            VideoEnabled = false;
            GomokuEnabled = false;
            AIAssistantEnabled = false;
            ChannelsEnabled = false;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void OnClientFeaturesUpdatedReceived(object? sender, ClientFeaturesUpdatedNotification notification)
    {
        // Fire-and-forget is acceptable here because RefreshFeaturesAsync catches its own
        // exceptions.
        Dispatcher.UIThread.Post(() => _ = RefreshFeaturesAsync());
    }

    public async Task StartAsync(string peerId, string peerName, string? peerAvatarUrl, int callType)
    {
        // Silently ignored after disposal or while another action is awaiting the server.
        if (_disposed || _operationInFlight) return;
        if (HasActiveCall)
        {
            ShowError("当前已有通话进行中");
            _window?.Activate();
            return;
        }
        // Only callType 1 and 2 are gated, by the voice and video flags. Any other value is sent
        // to the server unchecked.
        if ((callType == 1 && !VoiceEnabled) ||
            (callType == 2 && !VideoEnabled))
        {
            ShowError("音视频通话暂未开放");
            return;
        }

        // Raised before the request so listeners see the busy state while _operationInFlight is
        // true.
        _operationInFlight = true;
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var payload = await _service.StartAsync(_session, peerId, callType, _lifetimeCancellation.Token);
            var call = PrivateCallInfo.FromPayload(payload, _session.ApiBaseUrl);
            call.Outgoing = true;
            call.FillPeerFallback(peerId, peerName, peerAvatarUrl);
            // An empty session id would break every later request, so it is turned into an
            // exception, and the catch below shows that exception's message as a toast.
            if (string.IsNullOrWhiteSpace(call.SessionId))
            {
                throw new ApiRequestException("服务器未返回有效的通话会话");
            }
            _currentCall = call;
            // Cleared before the window opens so a cursor or seen ids left from an earlier call
            // cannot filter this call's signals.
            ResetSignalRecovery();
            // When the start response already has status 2, ringing is skipped: the window opens
            // in Connecting, and heartbeat, acceptance and signal sync run at once. Otherwise the
            // call waits for a call.accepted event.
            OpenWindow(call, call.Status == 2 ? PrivateCallWindowState.Connecting : PrivateCallWindowState.OutgoingRinging);
            if (call.Status == 2 && _window is not null)
            {
                StartHeartbeat(call);
                await _window.SetAcceptedAsync(true, payload);
                await SyncSignalsAsync();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            _operationInFlight = false;
            AvailabilityChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public async Task AcceptCurrentAsync()
    {
        // Needs an open window, because the accepted payload is applied to it.
        if (_operationInFlight || _currentCall is null || _window is null) return;
        _operationInFlight = true;
        try
        {
            var payload = await _service.AcceptAsync(_session, _currentCall.SessionId, _lifetimeCancellation.Token);
            _currentCall.ApplyRuntimePayload(payload);
            StartHeartbeat(_currentCall);
            await _window.SetAcceptedAsync(false, payload);
            await SyncSignalsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors that name another device, or the not-answerable state message, mean the call
            // was taken elsewhere. The window is finished with that text instead of showing a
            // toast.
            if (IsOtherDeviceCallError(ex.Message) || ex.Message.Contains("状态不可接听", StringComparison.Ordinal))
            {
                StopHeartbeat();
                _window?.Finish("已在其他设备接听");
            }
            else
            {
                ShowError(ex.Message);
            }
        }
        finally
        {
            _operationInFlight = false;
        }
    }

    /// <summary>
    /// Only sends the reject. The heartbeat is left alone, and the window is finished only if the
    /// server call succeeds.
    /// </summary>
    public async Task RejectCurrentAsync()
    {
        if (_operationInFlight || _currentCall is null) return;
        _operationInFlight = true;
        try
        {
            await _service.RejectAsync(_session, _currentCall.SessionId, "reject", _lifetimeCancellation.Token);
            _window?.Finish("已拒绝");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            _operationInFlight = false;
        }
    }

    /// <summary>
    /// The fields are copied to locals so the same window and call are used after the await, even
    /// if an event replaces them meanwhile.
    /// </summary>
    public async Task EndCurrentAsync(string reason)
    {
        var call = _currentCall;
        var window = _window;
        if (_operationInFlight || call is null || window is null || window.IsTerminal) return;
        _operationInFlight = true;
        try
        {
            // The window state picks the server operation: cancel while ringing outward, reject
            // while ringing inward, otherwise hangup with the caller's reason.
            if (window.State == PrivateCallWindowState.OutgoingRinging)
            {
                await _service.CancelAsync(_session, call.SessionId, "cancel", _lifetimeCancellation.Token);
                window.Finish("通话已取消");
            }
            else if (window.State == PrivateCallWindowState.IncomingRinging)
            {
                await _service.RejectAsync(_session, call.SessionId, "reject", _lifetimeCancellation.Token);
                window.Finish("已拒绝");
            }
            else
            {
                await _service.HangupAsync(_session, call.SessionId, reason, _lifetimeCancellation.Token);
                window.Finish("通话已结束");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            ShowError(ex.Message);
            // The window is still finished locally on failure, so the user is not left in a call
            // the server may still hold open.
            window.Finish("通话已结束");
        }
        finally
        {
            // Runs on every path, including cancellation, so no heartbeat outlives an end attempt.
            StopHeartbeat();
            _operationInFlight = false;
        }
    }

    public async Task WindowClosedByUserAsync()
    {
        // Closing the window is treated as ending the call, with reason window_closed.
        await EndCurrentAsync("window_closed");
    }

    /// <summary>
    /// Outgoing signals are dropped once the window is terminal. Send failures are only logged and
    /// never retried here.
    /// </summary>
    public async Task SendSignalAsync(string kind, JsonElement payload)
    {
        if (_currentCall is null || _window is null || _window.IsTerminal || string.IsNullOrWhiteSpace(kind)) return;
        try
        {
            AppDebugLog.Info($"call.signal.out session={_currentCall.SessionId} kind={kind}");
            await _service.SignalAsync(_session, _currentCall.SessionId, kind, payload, _lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.signal", ex);
        }
    }

    public void NotifyWindowClosed(PrivateCallWindow window)
    {
        // OpenWindow clears _window before it closes a replaced window, so a notice from that old
        // window returns here and leaves the new call's state alone.
        if (!ReferenceEquals(window, _window)) return;
        StopHeartbeat();
        // Recorded so a redelivered invite for this session is ignored after the window is gone.
        RememberTerminalSession(window.SessionId);
        _window = null;
        _currentCall = null;
        ResetSignalRecovery();
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    public void ShowError(string message)
    {
        // Blank messages fall back to a generic failure text; all others are trimmed.
        _showToast(string.IsNullOrWhiteSpace(message) ? "通话操作失败" : message.Trim());
    }

    private void OnPrivateCallEventReceived(object? sender, PrivateCallEventNotification notification)
    {
        Dispatcher.UIThread.Post(() => _ = HandleCallEventSafelyAsync(notification));
    }

    private void OnConnectionStateChanged(object? sender, RealtimeConnectionStateChangedEventArgs e)
    {
        // Only a transition to Connected triggers restoration. Disconnects are left to heartbeat
        // and sync failures.
        if (e.State != RealtimeConnectionState.Connected) return;
        Dispatcher.UIThread.Post(() => _ = RestoreAfterReconnectSafelyAsync());
    }

    /// <summary>
    /// Wrapper for the fire-and-forget post: failures are logged and shown as a generic toast
    /// instead of being lost as an unobserved task.
    /// </summary>
    private async Task HandleCallEventSafelyAsync(PrivateCallEventNotification notification)
    {
        try
        {
            await HandleCallEventAsync(notification);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.event", ex);
            ShowError("通话状态处理失败");
        }
    }

    private async Task RestoreAfterReconnectSafelyAsync()
    {
        try
        {
            // Features are refreshed before the call is restored. A failure in either is only
            // logged.
            await RefreshFeaturesAsync();
            await RestoreCurrentCallAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.reconnect", ex);
        }
    }

    private async Task RestoreCurrentCallAsync()
    {
        var call = _currentCall;
        var window = _window;
        if (_disposed || call is null || window is null || window.IsTerminal) return;
        try
        {
            // The status payload is parsed into a separate snapshot only to read its status.
            // Runtime fields are applied to the existing call, which keeps its Outgoing flag and
            // peer fallbacks.
            var payload = await _service.StatusAsync(_session, call.SessionId, _lifetimeCancellation.Token);
            var snapshot = PrivateCallInfo.FromPayload(payload, _session.ApiBaseUrl);
            call.ApplyRuntimePayload(payload);
            if (snapshot.Status == 2)
            {
                StartHeartbeat(call);
                await window.SetAcceptedAsync(call.Outgoing, payload);
                await SyncSignalsAsync();
                // ICE is restarted after the reconnect: the outgoing side restarts it itself,
                // while the incoming side asks the peer with an ice_restart signal.
                if (call.Outgoing)
                {
                    await window.RestartIceAsync();
                }
                else
                {
                    // Clone detaches the element from the document, which is disposed when this
                    // block exits.
                    using var emptyPayload = JsonDocument.Parse("{}");
                    await SendSignalAsync("ice_restart", emptyPayload.RootElement.Clone());
                }
            }
            else if (snapshot.Status is >= 3 and <= 6)
            {
                window.Finish("通话已结束");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.restore", ex);
            if (IsOtherDeviceCallError(ex.Message))
            {
                StopHeartbeat();
                window.Finish(call.Outgoing ? "已在其他设备继续通话" : "已在其他设备接听");
            }
        }
    }

    private async Task HandleCallEventAsync(PrivateCallEventNotification notification)
    {
        if (_disposed) return;
        var payload = notification.Payload;
        // Recorded before the session check below, so these sessions are remembered even when they
        // belong to no open window. call.accepted also blocks later invites for its session.
        if (notification.EventName is "call.rejected" or "call.canceled" or "call.ended" or "call.accepted")
        {
            RememberTerminalSession(notification.SessionId);
        }
        if (notification.EventName == "call.invite")
        {
            var incoming = PrivateCallInfo.FromPayload(payload, _session.ApiBaseUrl);
            incoming.Outgoing = false;
            // An invite is dropped if it has no session id, a status above 1, a session already
            // known to be over, or has expired by the current UTC milliseconds.
            if (string.IsNullOrWhiteSpace(incoming.SessionId) ||
                incoming.Status > 1 ||
                _terminalSessionIds.Contains(incoming.SessionId) ||
                PrivateCallInfo.IsInviteExpired(payload, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            {
                return;
            }
            // A repeated invite for the call already shown is ignored.
            if (string.Equals(_currentCall?.SessionId, incoming.SessionId, StringComparison.Ordinal)) return;
            if (HasActiveCall || _operationInFlight)
            {
                // Busy rejection is best effort; any failure is ignored because there is nothing
                // to show the user.
                try { await _service.RejectAsync(_session, incoming.SessionId, "busy", _lifetimeCancellation.Token); } catch { }
                return;
            }
            _currentCall = incoming;
            ResetSignalRecovery();
            OpenWindow(incoming, PrivateCallWindowState.IncomingRinging);
            return;
        }
        // Every event other than an invite must belong to the current session.
        if (_currentCall is null || _window is null || !string.Equals(notification.SessionId, _currentCall.SessionId, StringComparison.Ordinal))
        {
            return;
        }
        switch (notification.EventName)
        {
            case "call.accepted":
            {
                AppDebugLog.Info($"call.accepted session={_currentCall.SessionId} outgoing={_currentCall.Outgoing}");
                // An active device other than this one means the call continues elsewhere, so this
                // window ends.
                var activeDeviceId = ReadString(payload, "active_device_id");
                if (!string.IsNullOrWhiteSpace(activeDeviceId) &&
                    !string.Equals(activeDeviceId, _session.DeviceId, StringComparison.Ordinal))
                {
                    StopHeartbeat();
                    _window.Finish(_currentCall.Outgoing ? "已在其他设备继续通话" : "已在其他设备接听");
                    break;
                }
                // With no active device named, an incoming call still ringing and no local accept
                // pending, the acceptance is treated as coming from another device. While
                // AcceptCurrentAsync is awaiting, the event falls through and applies here.
                if (string.IsNullOrWhiteSpace(activeDeviceId) &&
                    !_currentCall.Outgoing &&
                    _window.State == PrivateCallWindowState.IncomingRinging &&
                    !_operationInFlight)
                {
                    StopHeartbeat();
                    _window.Finish("已在其他设备接听");
                    break;
                }
                _currentCall.ApplyRuntimePayload(payload);
                StartHeartbeat(_currentCall);
                await _window.SetAcceptedAsync(_currentCall.Outgoing, payload);
                await SyncSignalsAsync();
                break;
            }
            case "call.signal":
            {
                var signalActiveDeviceId = ReadString(payload, "active_device_id");
                if (!string.IsNullOrWhiteSpace(signalActiveDeviceId) &&
                    !string.Equals(signalActiveDeviceId, _session.DeviceId, StringComparison.Ordinal))
                {
                    StopHeartbeat();
                    _window.Finish(_currentCall.Outgoing ? "已在其他设备继续通话" : "已在其他设备接听");
                    break;
                }
                // Two payload shapes are accepted: kind and payload at the top level, or nested
                // under signal. The top-level kind wins when present.
                var kind = ReadString(payload, "kind");
                var signalPayload = ReadObject(payload, "payload");
                if (string.IsNullOrWhiteSpace(kind))
                {
                    var signal = ReadObject(payload, "signal");
                    kind = ReadString(signal, "kind");
                    signalPayload = ReadObject(signal, "payload");
                }
                if (string.IsNullOrWhiteSpace(kind) || signalPayload.ValueKind != JsonValueKind.Object) break;
                var signalId = ReadString(payload, "signal_id");
                if (string.IsNullOrWhiteSpace(signalId)) signalId = ReadString(ReadObject(payload, "signal"), "signal_id");
                // Signals already applied through sync are skipped here. Signals without an id
                // always pass, because they cannot be deduplicated.
                if (!RememberSignalId(signalId)) break;
                AppDebugLog.Info($"call.signal.in session={_currentCall.SessionId} kind={kind}");
                // Cloned so the element does not depend on the notification's document staying
                // alive.
                await _window.ApplySignalAsync(kind, signalPayload.Clone());
                break;
            }
            case "call.rejected":
                StopHeartbeat();
                _window.Finish(_currentCall.Outgoing ? "对方已拒绝" : "已拒绝");
                break;
            case "call.canceled":
                StopHeartbeat();
                _window.Finish(_currentCall.Outgoing ? "通话已取消" : "对方已取消通话");
                break;
            case "call.ended":
                StopHeartbeat();
                _window.Finish(ResolveEndedText(payload));
                break;
        }
    }

    /// <summary>
    /// Blank or already known ids return without being queued. Adding the 257th distinct id evicts
    /// the oldest one.
    /// </summary>
    private void RememberTerminalSession(string sessionId)
    {
        if (string.IsNullOrWhiteSpace(sessionId) || !_terminalSessionIds.Add(sessionId)) return;
        _terminalSessionOrder.Enqueue(sessionId);
        while (_terminalSessionOrder.Count > 256)
        {
            _terminalSessionIds.Remove(_terminalSessionOrder.Dequeue());
        }
    }

    /// <summary>
    /// Replaces any existing window: its heartbeat stops and its session is marked over before it
    /// closes, so a later invite for it is ignored.
    /// </summary>
    private void OpenWindow(PrivateCallInfo call, PrivateCallWindowState state)
    {
        var oldWindow = _window;
        _window = null;
        if (oldWindow is not null)
        {
            StopHeartbeat();
            RememberTerminalSession(oldWindow.SessionId);
            oldWindow.Close();
        }
        _currentCall = call;
        _window = new PrivateCallWindow(this, call, state);
        // The window is owned by the main window only if that window is visible; otherwise it is
        // shown on its own.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { IsVisible: true } owner })
        {
            _window.Show(owner);
        }
        else
        {
            _window.Show();
        }
        AvailabilityChanged?.Invoke(this, EventArgs.Empty);
    }

    private void StartHeartbeat(PrivateCallInfo call)
    {
        // The server interval is clamped to 3 to 60 seconds, so 0 becomes 3 and 120 becomes 60. A
        // running timer only gets its new interval.
        var interval = Math.Clamp(call.HeartbeatIntervalSeconds, 3, 60);
        _heartbeatTimer.Interval = TimeSpan.FromSeconds(interval);
        if (!_heartbeatTimer.IsEnabled) _heartbeatTimer.Start();
        // One heartbeat is sent at once instead of waiting a full interval.
        _ = SendHeartbeatAsync();
    }

    private void StopHeartbeat()
    {
        _heartbeatTimer.Stop();
        // Clearing the flag lets a heartbeat started right after this be sent even if an old
        // request is still pending. That old request clears the flag again when it finishes.
        _heartbeatInFlight = false;
    }

    /// <summary>
    /// async void is required by the timer's event signature. SendHeartbeatAsync catches
    /// everything, so nothing escapes the tick.
    /// </summary>
    private async void OnHeartbeatTick(object? sender, EventArgs e)
    {
        await SendHeartbeatAsync();
    }

    private async Task SendHeartbeatAsync()
    {
        if (_heartbeatInFlight || _currentCall is null || _window is null || _window.IsTerminal) return;
        _heartbeatInFlight = true;
        try
        {
            var payload = await _service.HeartbeatAsync(_session, _currentCall.SessionId, _lifetimeCancellation.Token);
            _currentCall.ApplyRuntimePayload(payload);
            // Every successful heartbeat also pulls signals, which serves as the periodic catch-up
            // for pushes that never arrived.
            await SyncSignalsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.heartbeat", ex);
            if (IsOtherDeviceCallError(ex.Message))
            {
                StopHeartbeat();
                _window?.Finish(_currentCall?.Outgoing == true ? "已在其他设备继续通话" : "已在其他设备接听");
            }
        }
        finally
        {
            _heartbeatInFlight = false;
        }
    }

    /// <summary>
    /// Works on a copy of the call. After the request, results are dropped if the current session
    /// changed, and the cursor moves only when latest_id is present.
    /// </summary>
    private async Task SyncSignalsAsync()
    {
        var call = _currentCall;
        var window = _window;
        if (_signalSyncInFlight || call is null || window is null || window.IsTerminal) return;
        _signalSyncInFlight = true;
        try
        {
            var payload = await _service.SyncSignalsAsync(_session, call.SessionId, _signalSyncCursor, _lifetimeCancellation.Token);
            if (_currentCall is null || _window is null || !string.Equals(_currentCall.SessionId, call.SessionId, StringComparison.Ordinal))
            {
                return;
            }
            if (payload.ValueKind == JsonValueKind.Object && payload.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    var kind = ReadString(item, "kind");
                    var signalId = ReadString(item, "signal_id");
                    var signalPayload = ReadObject(item, "payload");
                    if (string.IsNullOrWhiteSpace(kind) || signalPayload.ValueKind != JsonValueKind.Object) continue;
                    if (!RememberSignalId(signalId)) continue;
                    AppDebugLog.Info($"call.signal.sync session={call.SessionId} kind={kind} id={signalId}");
                    // Cloned because the elements belong to the response payload.
                    await _window.ApplySignalAsync(kind, signalPayload.Clone());
                }
            }
            var latestId = ReadString(payload, "latest_id");
            if (!string.IsNullOrWhiteSpace(latestId)) _signalSyncCursor = latestId;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("call.signal.sync", ex);
            if (IsOtherDeviceCallError(ex.Message))
            {
                StopHeartbeat();
                _window?.Finish(call.Outgoing ? "已在其他设备继续通话" : "已在其他设备接听");
            }
        }
        finally
        {
            // The flag is cleared only for the same session. Otherwise ResetSignalRecovery already
            // cleared it, and a sync for the new call may be running that must keep it set.
            if (_currentCall is not null && string.Equals(_currentCall.SessionId, call.SessionId, StringComparison.Ordinal))
            {
                _signalSyncInFlight = false;
            }
        }
    }

    /// <summary>
    /// Returns false only for a trimmed id that was already seen. Blank ids always return true and
    /// are not stored.
    /// </summary>
    private bool RememberSignalId(string signalId)
    {
        var value = signalId?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return true;
        if (!_seenSignalIds.Add(value)) return false;
        _seenSignalOrder.Enqueue(value);
        while (_seenSignalOrder.Count > 1024)
        {
            _seenSignalIds.Remove(_seenSignalOrder.Dequeue());
        }
        return true;
    }

    private void ResetSignalRecovery()
    {
        _signalSyncInFlight = false;
        _signalSyncCursor = string.Empty;
        _seenSignalIds.Clear();
        _seenSignalOrder.Clear();
    }

    private string ResolveEndedText(JsonElement payload)
    {
        // end_reason is read from the nested session object, while the operator uid is read from
        // the top level.
        var session = ReadObject(payload, "session");
        var endReason = ReadString(session, "end_reason");
        var endedBy = ReadString(payload, "operator_uid");
        if (endReason == "timeout")
        {
            // A timeout reads as no answer for the caller, but as a plain end for the callee.
            return _currentCall?.Outgoing == true ? "无人接听" : "通话已结束";
        }
        if (endReason == "heartbeat_timeout")
        {
            return "网络连接中断，通话已结束";
        }
        // If the operator is the peer, the text says the peer hung up. In every other case,
        // including when this user ended the call, the generic text is used.
        if (_currentCall is not null &&
            !string.IsNullOrWhiteSpace(endedBy) &&
            string.Equals(endedBy, _currentCall.PeerId, StringComparison.Ordinal))
        {
            return "对方已挂断";
        }
        return "通话已结束";
    }

    /// <summary>
    /// Returns a default element (ValueKind Undefined) when the value is missing or not an object,
    /// so chained ReadObject and ReadString calls stay safe.
    /// </summary>
    private static JsonElement ReadObject(JsonElement item, string propertyName)
    {
        return item.ValueKind == JsonValueKind.Object &&
               item.TryGetProperty(propertyName, out var value) &&
               value.ValueKind == JsonValueKind.Object ? value : default;
    }

    private static string ReadString(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }
        // Non-string values come back as raw JSON text, so a numeric signal_id 42 becomes "42" and
        // can still be deduplicated.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText().Trim('"');
    }

    /// <summary>
    /// Detected by the other-device phrase in the server's error message text, not by an error
    /// code.
    /// </summary>
    private static bool IsOtherDeviceCallError(string message)
    {
        return !string.IsNullOrWhiteSpace(message) && message.Contains("其他设备", StringComparison.Ordinal);
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        // Set first so that events, starts and restores arriving during shutdown return early.
        _disposed = true;
        _tcpMessageClient.PrivateCallEventReceived -= OnPrivateCallEventReceived;
        _tcpMessageClient.ClientFeaturesUpdatedReceived -= OnClientFeaturesUpdatedReceived;
        _tcpMessageClient.ConnectionStateChanged -= OnConnectionStateChanged;
        StopHeartbeat();
        if (_window is not null && !_window.IsTerminal)
        {
            // The call is ended before the token is cancelled, so the hangup request can still
            // reach the server.
            await EndCurrentAsync("client_logout");
        }
        _window?.Close();
        _window = null;
        _currentCall = null;
        // Cancelled after the window is closed, so requests still pending end through their
        // OperationCanceledException catches.
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}
