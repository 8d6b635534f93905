/*
 * Runs one group call at a time on the client. It starts or joins the call through
 * PrivateCallService, opens a single GroupCallWindow, and keeps that window in step with the
 * server. Member and media state come from realtime push events, periodic heartbeat snapshots and
 * a status snapshot taken after a reconnect, and all of them are merged into the shared
 * GroupCallInfo. Joined-at and state-updated timestamps decide which version wins. Signalling
 * messages arrive both as push events and from a cursor-based sync on a two-second timer, and a
 * bounded set of seen signal ids stops either path from applying one twice. Disposal leaves any
 * live call, unhooks events and only then cancels pending requests.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.Windows;

public sealed class GroupCallCoordinator : IAsyncDisposable
{
    private readonly LoginSession _session;
    private readonly PrivateCallService _service = new();
    private readonly TcpMessageClient _tcpMessageClient;
    /// <summary>
    /// Token passed to every service and TCP request, including the retry pause in
    /// LeaveCurrentAsync; DisposeAsync cancels it after the leave attempt has finished.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Its interval is set per call in StartHeartbeat, clamped to 3–60 seconds.
    /// </summary>
    private readonly DispatcherTimer _heartbeatTimer = new();
    private readonly DispatcherTimer _signalSyncTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// The set answers "seen?" lookups and the queue records insertion order, so the oldest ids can
    /// be evicted once more than 2048 are held.
    /// </summary>
    private readonly HashSet<string> _seenSignalIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenSignalOrder = new();
    private readonly Action<string> _showToast;
    private GroupCallInfo? _currentCall;
    private GroupCallWindow? _window;
    /// <summary>
    /// Each in-flight flag drops a new request of the same kind while one is pending, rather than
    /// queueing it.
    /// </summary>
    private bool _heartbeatInFlight;
    private bool _signalSyncInFlight;
    private bool _operationInFlight;
    /// <summary>
    /// The latest_id from the last successful sync, sent back so the server returns only newer
    /// signals; empty for a new call.
    /// </summary>
    private string _signalCursor = string.Empty;
    /// <summary>
    /// Set in DisposeAsync only after the leave attempt, so that leave can still run.
    /// </summary>
    private bool _disposed;

    public GroupCallCoordinator(LoginSession session, TcpMessageClient tcpMessageClient, Action<string> showToast)
    {
        _session = session;
        _tcpMessageClient = tcpMessageClient;
        _showToast = showToast;
        _tcpMessageClient.GroupCallEventReceived += OnGroupCallEventReceived;
        _tcpMessageClient.ConnectionStateChanged += OnConnectionStateChanged;
        _heartbeatTimer.Tick += OnHeartbeatTick;
        _signalSyncTimer.Tick += OnSignalSyncTick;
    }
    /// <summary>
    /// A finished window still held in _window counts as no active call, so Start and Join are
    /// allowed again after a call ends.
    /// </summary>
    public bool HasActiveCall => _window is not null && !_window.IsTerminal;
    public event EventHandler? StateChanged;

    /// <summary>
    /// Reuses the heartbeat path, so a refresh requested while a heartbeat is pending is dropped.
    /// </summary>
    internal Task RefreshMembersAsync() => SendHeartbeatAsync();

    /// <summary>
    /// Ignored while another start, join or leave is running. StateChanged fires both when the busy
    /// flag is set and when it clears. Cancellation is swallowed silently, and any other failure,
    /// including a reply with no session id, is shown as a toast.
    /// </summary>
    public async Task StartAsync(string groupId, string groupName, string groupAvatarUrl, int callType)
    {
        if (_disposed || _operationInFlight) return;
        if (HasActiveCall)
        {
            ShowError("当前已有群通话进行中");
            _window?.Activate();
            return;
        }
        _operationInFlight = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var payload = await _service.StartGroupAsync(_session, groupId, callType, _lifetimeCancellation.Token);
            await OpenFromPayloadAsync(payload, groupId, groupName, groupAvatarUrl);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
        finally
        {
            _operationInFlight = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Joining the session that is already open only brings its window forward; any other session
    /// while a call is live is refused with a toast.
    /// </summary>
    public async Task JoinAsync(string sessionId, string groupId, string groupName, string groupAvatarUrl)
    {
        if (_disposed || _operationInFlight || string.IsNullOrWhiteSpace(sessionId)) return;
        if (HasActiveCall)
        {
            if (string.Equals(_currentCall?.SessionId, sessionId, StringComparison.Ordinal))
                _window?.Activate();
            else
                ShowError("当前已有通话进行中");
            return;
        }
        _operationInFlight = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            var payload = await _service.JoinGroupAsync(_session, sessionId, _lifetimeCancellation.Token);
            await OpenFromPayloadAsync(payload, groupId, groupName, groupAvatarUrl);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            ShowError(exception.Message);
        }
        finally
        {
            _operationInFlight = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Tries the server leave up to twice, pausing 250 ms between attempts. Whatever the server
    /// says, the finally block stops the timers and finishes the window, so the local call always
    /// ends.
    /// </summary>
    public async Task LeaveCurrentAsync(string reason)
    {
        var call = _currentCall;
        var window = _window;
        if (_operationInFlight || call is null || window is null || window.IsTerminal) return;
        _operationInFlight = true;
        try
        {
            Exception? lastError = null;
            // Trace: if attempt 0 throws, the filter matches, the error is stored and the loop
            // pauses. If attempt 1 throws as well, the filter no longer matches (attempt is 1), so
            // the exception reaches the outer catch and is logged there.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    await _service.LeaveGroupAsync(_session, call.SessionId, _lifetimeCancellation.Token);
                    lastError = null;
                    break;
                }
                catch (Exception exception) when (exception is not OperationCanceledException && attempt == 0)
                {
                    lastError = exception;
                    await Task.Delay(250, _lifetimeCancellation.Token);
                }
            }
            if (lastError is not null)
            {
                AppDebugLog.Exception("group_call.leave", lastError);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.leave", exception);
        }
        finally
        {
            StopHeartbeat();
            // Only the "window_closed" reason selects the first message; every other reason,
            // including "client_logout", gets the second.
            window.Finish(reason == "window_closed" ? "已退出群通话" : "群通话已结束");
            _operationInFlight = false;
        }
    }

    /// <summary>
    /// Dropped silently when there is no live call or the target or kind is blank; send failures
    /// are only logged, never shown.
    /// </summary>
    public async Task SendSignalAsync(string toUserId, string kind, JsonElement payload)
    {
        var call = _currentCall;
        if (call is null || _window is null || _window.IsTerminal
            || string.IsNullOrWhiteSpace(toUserId) || string.IsNullOrWhiteSpace(kind)) return;
        try
        {
            await _service.SignalGroupAsync(_session, call.SessionId, toUserId, kind, payload, _lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.signal", exception);
        }
    }

    public async Task RequestPeerRestartAsync(string userId)
    {
        if (string.IsNullOrWhiteSpace(userId)) return;
        // Clone gives an element that does not depend on the JsonDocument, which is disposed at
        // the end of this scope.
        using var json = JsonDocument.Parse("{}");
        await SendSignalAsync(userId, "ice_restart", json.RootElement.Clone());
    }

    /// <summary>
    /// Applies the new state to the local member before the server call, then rolls it back on
    /// failure. Returns early when the state has not changed.
    /// </summary>
    public async Task UpdateMediaStateAsync(bool microphoneEnabled, bool cameraEnabled)
    {
        var call = _currentCall;
        if (call is null || _window is null || _window.IsTerminal) return;
        var self = call.FindMember(_session.UserId);
        if (self is not null && self.MicrophoneEnabled == microphoneEnabled && self.CameraEnabled == cameraEnabled) return;
        // Without a self member the fallbacks are mic on and camera off, the same defaults
        // ParseMember uses.
        var previousMicrophoneEnabled = self?.MicrophoneEnabled ?? true;
        var previousCameraEnabled = self?.CameraEnabled ?? false;
        if (self is not null)
        {
            self.MicrophoneEnabled = microphoneEnabled;
            self.CameraEnabled = cameraEnabled;
            // Bumping the timestamp by one makes the local state newer than the last server value,
            // so a heartbeat snapshot carrying the old timestamp does not overwrite it in
            // ReconcileMembersFromSnapshot. For example, 5000 becomes 5001, and a snapshot with
            // 5000 is then kept local. Math.Max keeps the result at least 1, so 0 gives 1 and -3
            // gives 1.
            self.StateUpdatedAtUnixMs = Math.Max(1, self.StateUpdatedAtUnixMs + 1);
        }
        try
        {
            await _service.UpdateGroupMediaStateAsync(_session, call.SessionId, microphoneEnabled, cameraEnabled, _lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.media_state", exception);
            if (self is not null)
            {
                self.MicrophoneEnabled = previousMicrophoneEnabled;
                self.CameraEnabled = previousCameraEnabled;
                // The rollback bumps the timestamp again, so the restored values also outrank a
                // snapshot holding the failed state's timestamp.
                self.StateUpdatedAtUnixMs = Math.Max(1, self.StateUpdatedAtUnixMs + 1);
            }
            // The window is reset explicitly because its toggles already show the new state.
            _window?.SetLocalMedia(previousMicrophoneEnabled, previousCameraEnabled);
            ShowError(exception.Message);
        }
    }

    /// <summary>
    /// Only the current window clears the coordinator; a close from an older, replaced window is
    /// ignored. No server leave is sent from here.
    /// </summary>
    public void NotifyWindowClosed(GroupCallWindow window)
    {
        if (!ReferenceEquals(window, _window)) return;
        StopHeartbeat();
        _window = null;
        _currentCall = null;
        ResetSignalRecovery();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A blank message falls back to a fixed generic text; other messages are trimmed before the
    /// toast.
    /// </summary>
    public void ShowError(string message) => _showToast(string.IsNullOrWhiteSpace(message) ? "群通话操作失败" : message.Trim());

    /// <summary>
    /// Fills any group id, name or avatar the server left blank from the caller's values. The
    /// signal cursor and seen ids are reset before the window opens, so state from a previous call
    /// cannot filter out or skip signals for this one.
    /// </summary>
    private async Task OpenFromPayloadAsync(JsonElement payload, string groupId, string groupName, string groupAvatarUrl)
    {
        var call = GroupCallInfo.FromPayload(payload, _session.ApiBaseUrl, _session.UserId);
        if (string.IsNullOrWhiteSpace(call.SessionId))
            throw new ApiRequestException("服务器未返回有效的群通话会话");
        if (string.IsNullOrWhiteSpace(call.GroupId)) call.GroupId = groupId;
        if (string.IsNullOrWhiteSpace(call.GroupName)) call.GroupName = groupName;
        if (string.IsNullOrWhiteSpace(call.GroupAvatarUrl)) call.GroupAvatarUrl = groupAvatarUrl;
        _currentCall = call;
        ResetSignalRecovery();
        OpenWindow(call);
        StartHeartbeat(call);
        await SyncSignalsAsync();
    }

    private void OpenWindow(GroupCallInfo call)
    {
        // Any previous window is closed before it is replaced, so only one call window exists.
        _window?.Close();
        _window = new GroupCallWindow(this, call);
        // Uses the main window as owner only when it is visible; otherwise the call window is
        // shown unowned.
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { IsVisible: true } owner })
            _window.Show(owner);
        else
            _window.Show();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnGroupCallEventReceived(object? sender, GroupCallEventNotification notification)
    {
        // Handling moves onto the UI thread, where the window and shared fields are used. The task
        // is discarded, so the Safely wrapper must catch every exception itself.
        Dispatcher.UIThread.Post(() => _ = HandleGroupCallEventSafelyAsync(notification));
    }

    private void OnConnectionStateChanged(object? sender, RealtimeConnectionStateChangedEventArgs e)
    {
        // Only a transition to Connected starts the restore; other states are ignored.
        if (e.State != RealtimeConnectionState.Connected) return;
        Dispatcher.UIThread.Post(() => _ = RestoreAfterReconnectSafelyAsync());
    }

    private async Task HandleGroupCallEventSafelyAsync(GroupCallEventNotification notification)
    {
        try
        {
            await HandleGroupCallEventAsync(notification);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.event", exception);
        }
    }

    /// <summary>
    /// Events for any other session, or arriving after the window has finished, are ignored.
    /// </summary>
    private async Task HandleGroupCallEventAsync(GroupCallEventNotification notification)
    {
        var call = _currentCall;
        var window = _window;
        if (_disposed || call is null || window is null || window.IsTerminal
            || !string.Equals(call.SessionId, notification.SessionId, StringComparison.Ordinal)) return;
        var payload = notification.Payload;
        switch (notification.EventName)
        {
            case "call.group.ended":
                // References are cleared at once, so HasActiveCall turns false and later events
                // for this session are dropped by the guard above.
                StopHeartbeat();
                window.Finish("群通话已结束");
                _currentCall = null;
                _window = null;
                StateChanged?.Invoke(this, EventArgs.Empty);
                break;
            case "call.group.member_joined":
                var joined = ParseMember(ReadObject(payload, "member"));
                // The user's own join event is skipped; the local member is managed from snapshots
                // instead.
                if (joined is not null && !string.Equals(joined.UserId, _session.UserId, StringComparison.Ordinal))
                {
                    var existing = call.FindMember(joined.UserId);
                    // Keeps a newer join over a stale event. If the known member joined at 2000
                    // and the event says 1000, the event is ignored. A joined time of 0 means
                    // unknown and is always applied.
                    if (existing is not null && joined.JoinedAtUnixMs > 0 && existing.JoinedAtUnixMs > joined.JoinedAtUnixMs)
                        break;
                    call.Members.RemoveAll(item => string.Equals(item.UserId, joined.UserId, StringComparison.Ordinal));
                    call.Members.Add(joined);
                    window.UpsertMember(joined, ShouldInitiatePeer(joined.UserId));
                }
                break;
            case "call.group.member_left":
                var left = ParseMember(ReadObject(payload, "member"));
                if (left is not null)
                {
                    var leftMember = call.FindMember(left.UserId);
                    // Removes only when the times are unknown or match. A leave for a join at 1000
                    // does not remove a member who rejoined at 2000.
                    if (leftMember is not null && left.JoinedAtUnixMs > 0 && leftMember.JoinedAtUnixMs > 0
                        && leftMember.JoinedAtUnixMs != left.JoinedAtUnixMs)
                        break;
                    call.Members.RemoveAll(item => string.Equals(item.UserId, left.UserId, StringComparison.Ordinal));
                    window.RemoveMember(left.UserId);
                }
                break;
            case "call.group.media_state":
                var member = ParseMember(ReadObject(payload, "member"));
                if (member is not null)
                {
                    var existingMember = call.FindMember(member.UserId);
                    if (existingMember is not null)
                    {
                        // Skips an older media update for the same join: with equal joined times,
                        // a known state time of 5001 beats an event carrying 5000.
                        if (member.JoinedAtUnixMs == existingMember.JoinedAtUnixMs
                            && member.StateUpdatedAtUnixMs > 0
                            && existingMember.StateUpdatedAtUnixMs > member.StateUpdatedAtUnixMs)
                            break;
                        existingMember.MicrophoneEnabled = member.MicrophoneEnabled;
                        existingMember.CameraEnabled = member.CameraEnabled;
                        existingMember.StateUpdatedAtUnixMs = member.StateUpdatedAtUnixMs;
                    }
                    // The window is updated even when the member is not in call.Members yet.
                    window.UpdateMemberMedia(member.UserId, member.MicrophoneEnabled, member.CameraEnabled);
                }
                break;
            case "call.group.signal":
                var activeDeviceId = GroupCallInfo.FirstString(payload, "active_device_id");
                // A signal aimed at another of this user's devices is skipped; a blank device id
                // applies to every device.
                if (!string.IsNullOrWhiteSpace(activeDeviceId)
                    && !string.Equals(activeDeviceId, _session.DeviceId, StringComparison.Ordinal))
                {
                    break;
                }
                var signalId = GroupCallInfo.FirstString(payload, "signal_id");
                // Deduplicates against SyncSignalsAsync, which can deliver the same signal; a
                // blank id is always let through.
                if (!RememberSignalId(signalId)) break;
                var fromUserId = GroupCallInfo.FirstString(payload, "from_uid");
                var kind = GroupCallInfo.FirstString(payload, "kind");
                var signalPayload = ReadObject(payload, "payload");
                if (!string.IsNullOrWhiteSpace(fromUserId) && !string.IsNullOrWhiteSpace(kind)
                    && signalPayload.ValueKind == JsonValueKind.Object)
                    window.ApplySignal(fromUserId, kind, signalPayload.Clone());
                break;
        }
        await Task.CompletedTask;
    }

    /// <summary>
    /// After a reconnect, fetches a fresh status snapshot, merges it, restarts the timers and pulls
    /// any signals missed while offline. On failure, only messages containing the fixed phrases
    /// checked here end the window; other errors are just logged.
    /// </summary>
    private async Task RestoreAfterReconnectSafelyAsync()
    {
        var call = _currentCall;
        var window = _window;
        if (_disposed || call is null || window is null || window.IsTerminal) return;
        try
        {
            var snapshot = await _service.StatusGroupAsync(_session, call.SessionId, _lifetimeCancellation.Token);
            ReconcileMembersFromSnapshot(snapshot, call, window);
            StartHeartbeat(call);
            await SyncSignalsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.restore", exception);
            if (exception.Message.Contains("其他设备", StringComparison.Ordinal)
                || exception.Message.Contains("已结束", StringComparison.Ordinal) || IsAuthorizationFailure(exception.Message))
            {
                StopHeartbeat();
                window.Finish(exception.Message.Contains("其他设备", StringComparison.Ordinal)
                    ? "群通话已在其他设备继续" : "群通话已结束");
            }
        }
    }

    private void StartHeartbeat(GroupCallInfo call)
    {
        // Examples: 1 becomes 3, 120 becomes 60 and 15 stays 15. Calling this again during a call
        // only adjusts the interval and sends one more heartbeat right away.
        _heartbeatTimer.Interval = TimeSpan.FromSeconds(Math.Clamp(call.HeartbeatIntervalSeconds, 3, 60));
        if (!_heartbeatTimer.IsEnabled) _heartbeatTimer.Start();
        if (!_signalSyncTimer.IsEnabled) _signalSyncTimer.Start();
        _ = SendHeartbeatAsync();
    }

    private void StopHeartbeat()
    {
        _heartbeatTimer.Stop();
        _signalSyncTimer.Stop();
        // Clearing the flag lets the next call's first heartbeat start even if a request from the
        // previous call is still pending.
        _heartbeatInFlight = false;
    }

    /// <summary>
    /// These async void handlers cannot throw into the dispatcher, because both target methods
    /// catch every exception inside their try blocks.
    /// </summary>
    private async void OnHeartbeatTick(object? sender, EventArgs e) => await SendHeartbeatAsync();
    private async void OnSignalSyncTick(object? sender, EventArgs e) => await SyncSignalsAsync();

    /// <summary>
    /// Each heartbeat returns a member snapshot, which is merged, and then triggers a signal sync.
    /// The error check matches one more phrase than the reconnect path before the window is
    /// finished.
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        var call = _currentCall;
        var window = _window;
        if (_heartbeatInFlight || call is null || window is null || window.IsTerminal) return;
        _heartbeatInFlight = true;
        try
        {
            var snapshot = await _tcpMessageClient.HeartbeatGroupCallAsync(_session, call.SessionId, _lifetimeCancellation.Token);
            ReconcileMembersFromSnapshot(snapshot, call, window);
            await SyncSignalsAsync();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.heartbeat", exception);
            if (exception.Message.Contains("其他设备", StringComparison.Ordinal)
                || exception.Message.Contains("已结束", StringComparison.Ordinal)
                || exception.Message.Contains("失效", StringComparison.Ordinal) || IsAuthorizationFailure(exception.Message))
            {
                StopHeartbeat();
                window.Finish(exception.Message.Contains("其他设备", StringComparison.Ordinal)
                    ? "群通话已在其他设备继续" : "群通话已结束");
            }
        }
        finally
        {
            _heartbeatInFlight = false;
        }
    }

    /// <summary>
    /// Ordinal substring tests on the server's error text; a message containing any of the four
    /// fixed phrases counts.
    /// </summary>
    private static bool IsAuthorizationFailure(string message)
    {
        return message.Contains("不是群成员", StringComparison.Ordinal)
            || message.Contains("群聊不可用", StringComparison.Ordinal)
            || message.Contains("账号不可用", StringComparison.Ordinal)
            || message.Contains("群成员不存在", StringComparison.Ordinal);
    }

    /// <summary>
    /// Applies queued signals in list order and skips those meant for another device. The cursor
    /// moves only when latest_id is non-blank, so a failed or empty reply leaves it in place and
    /// the next tick retries from the same point.
    /// </summary>
    private async Task SyncSignalsAsync()
    {
        var call = _currentCall;
        var window = _window;
        if (_signalSyncInFlight || call is null || window is null || window.IsTerminal) return;
        _signalSyncInFlight = true;
        try
        {
            var result = await _tcpMessageClient.SyncGroupCallSignalsAsync(_session, call.SessionId, _signalCursor, _lifetimeCancellation.Token);
            if (result.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in list.EnumerateArray())
                {
                    var activeDeviceId = GroupCallInfo.FirstString(item, "active_device_id");
                    if (!string.IsNullOrWhiteSpace(activeDeviceId)
                        && !string.Equals(activeDeviceId, _session.DeviceId, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    var signalId = GroupCallInfo.FirstString(item, "signal_id");
                    var fromUserId = GroupCallInfo.FirstString(item, "from_uid");
                    var kind = GroupCallInfo.FirstString(item, "kind");
                    var signalPayload = ReadObject(item, "payload");
                    // RememberSignalId runs first, so a signal id is recorded even if the entry is
                    // then rejected for a blank sender, kind or payload.
                    if (RememberSignalId(signalId) && !string.IsNullOrWhiteSpace(fromUserId)
                        && !string.IsNullOrWhiteSpace(kind) && signalPayload.ValueKind == JsonValueKind.Object)
                        window.ApplySignal(fromUserId, kind, signalPayload.Clone());
                }
            }
            var cursor = GroupCallInfo.FirstString(result, "latest_id");
            if (!string.IsNullOrWhiteSpace(cursor)) _signalCursor = cursor;
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("group_call.signal_sync", exception);
        }
        finally
        {
            _signalSyncInFlight = false;
        }
    }

    /// <summary>
    /// Returns true when the signal should be applied: for a blank id or an id not seen before.
    /// </summary>
    private bool RememberSignalId(string signalId)
    {
        if (string.IsNullOrWhiteSpace(signalId))
            return true;
        if (!_seenSignalIds.Add(signalId))
            return false;
        _seenSignalOrder.Enqueue(signalId);
        // When the 2049th id is added, the oldest is evicted, so at most 2048 are kept. An evicted
        // id that is delivered again would be applied a second time.
        while (_seenSignalOrder.Count > 2048)
            _seenSignalIds.Remove(_seenSignalOrder.Dequeue());
        return true;
    }

    private void ResetSignalRecovery()
    {
        _signalCursor = string.Empty;
        // The flag is cleared as well, so a sync still pending from the previous call cannot block
        // the first sync of the new one.
        _signalSyncInFlight = false;
        _seenSignalIds.Clear();
        _seenSignalOrder.Clear();
    }

    /// <summary>
    /// Accepts either key name for each field; mic defaults to on and camera to off. Returns null
    /// without a user id, and callers skip those entries.
    /// </summary>
    private GroupCallMemberInfo? ParseMember(JsonElement member)
    {
        var userId = GroupCallInfo.FirstString(member, "user_id", "uid");
        if (string.IsNullOrWhiteSpace(userId)) return null;
        return new GroupCallMemberInfo
        {
            UserId = userId,
            Nickname = GroupCallInfo.FirstString(member, "nickname", "name"),
            AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(GroupCallInfo.FirstString(member, "avatar", "avatar_url"), _session.ApiBaseUrl),
            MicrophoneEnabled = ReadBool(member, "mic_enabled", true),
            CameraEnabled = ReadBool(member, "camera_enabled", false),
            IsSelf = string.Equals(userId, _session.UserId, StringComparison.Ordinal),
            JoinedAtUnixMs = ReadLong(member, "joined_at_unix_ms"),
            StateUpdatedAtUnixMs = ReadLong(member, "state_updated_at_unix_ms")
        };
    }

    /// <summary>
    /// A snapshot for another session is ignored. First, members missing from the snapshot are
    /// removed; then each snapshot member replaces its local copy under the same join and
    /// state-time rules as the push events. The user's own entry stays in call.Members but is never
    /// sent to the window.
    /// </summary>
    private void ReconcileMembersFromSnapshot(JsonElement payload, GroupCallInfo call, GroupCallWindow window)
    {
        var snapshot = GroupCallInfo.FromPayload(payload, _session.ApiBaseUrl, _session.UserId);
        if (!string.Equals(snapshot.SessionId, call.SessionId, StringComparison.Ordinal)) return;
        var snapshotIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in snapshot.Members) snapshotIds.Add(member.UserId);
        // Iterates over a copy, because removing from a List while enumerating it throws
        // InvalidOperationException.
        foreach (var member in new List<GroupCallMemberInfo>(call.Members))
        {
            if (!snapshotIds.Contains(member.UserId))
            {
                call.Members.Remove(member);
                window.RemoveMember(member.UserId);
            }
        }
        foreach (var member in snapshot.Members)
        {
            var existing = call.FindMember(member.UserId);
            if (existing is not null && member.JoinedAtUnixMs > 0 && existing.JoinedAtUnixMs > member.JoinedAtUnixMs)
                continue;
            // Keeps a newer local media state, such as the bumped value from
            // UpdateMediaStateAsync, but still adopts the snapshot's other fields.
            if (existing is not null && member.JoinedAtUnixMs == existing.JoinedAtUnixMs
                && member.StateUpdatedAtUnixMs > 0 && existing.StateUpdatedAtUnixMs > member.StateUpdatedAtUnixMs)
            {
                member.MicrophoneEnabled = existing.MicrophoneEnabled;
                member.CameraEnabled = existing.CameraEnabled;
                member.StateUpdatedAtUnixMs = existing.StateUpdatedAtUnixMs;
            }
            if (existing is not null) call.Members.Remove(existing);
            call.Members.Add(member);
            if (!member.IsSelf) window.UpsertMember(member, ShouldInitiatePeer(member.UserId));
        }
    }

    /// <summary>
    /// The user with the numerically larger id initiates. Both sides apply the same rule, so one
    /// side of each pair starts: between ids "12" and "9", user 12 initiates.
    /// </summary>
    private bool ShouldInitiatePeer(string peerUserId) => CompareNumericIds(_session.UserId, peerUserId) > 0;

    /// <summary>
    /// Compares ids as decimal strings without parsing, so very long ids cannot overflow.
    /// Whitespace and leading zeros are stripped first, a longer string ranks higher, and equal
    /// lengths compare ordinally. Example: "007" against "10" becomes "7" against "10", which is
    /// shorter, so the result is negative. Null or blank counts as "0".
    /// </summary>
    private static int CompareNumericIds(string? left, string? right)
    {
        var normalizedLeft = (left ?? string.Empty).Trim().TrimStart('0');
        var normalizedRight = (right ?? string.Empty).Trim().TrimStart('0');
        if (normalizedLeft.Length == 0) normalizedLeft = "0";
        if (normalizedRight.Length == 0) normalizedRight = "0";
        return normalizedLeft.Length == normalizedRight.Length
            ? string.CompareOrdinal(normalizedLeft, normalizedRight)
            : normalizedLeft.Length.CompareTo(normalizedRight.Length);
    }

    /// <summary>
    /// Returns the default element, whose ValueKind is Undefined, when the property is missing or
    /// not an object; callers check ValueKind before using it.
    /// </summary>
    private static JsonElement ReadObject(JsonElement item, string propertyName)
    {
        return item.ValueKind == JsonValueKind.Object
            && item.TryGetProperty(propertyName, out var value)
            && value.ValueKind == JsonValueKind.Object
            ? value : default;
    }

    private static bool ReadBool(JsonElement item, string propertyName, bool fallback)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var value))
            return fallback;
        // A present value that is neither JSON true nor a string parsing as true yields false, not
        // the fallback. For example, "yes" or 1 give false.
        return value.ValueKind == JsonValueKind.True || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var parsed) && parsed);
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string; anything else gives 0, which the merge rules
    /// treat as an unknown timestamp.
    /// </summary>
    private static long ReadLong(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var value))
            return 0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number))
            return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out var parsed) ? parsed : 0;
    }

    /// <summary>
    /// The leave runs before _disposed is set and before the token is cancelled, so that request
    /// can still complete. Events are then unhooked, timers stopped and the window closed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        if (_window is not null && !_window.IsTerminal)
            await LeaveCurrentAsync("client_logout");
        _disposed = true;
        _tcpMessageClient.GroupCallEventReceived -= OnGroupCallEventReceived;
        _tcpMessageClient.ConnectionStateChanged -= OnConnectionStateChanged;
        StopHeartbeat();
        _window?.Close();
        _window = null;
        _currentCall = null;
        _lifetimeCancellation.Cancel();
        _lifetimeCancellation.Dispose();
    }
}
