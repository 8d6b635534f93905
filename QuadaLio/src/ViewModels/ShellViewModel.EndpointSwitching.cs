/*
 * Keeps the shell's realtime connection on a working server node and also hosts the forwarded-chat
 * preview and the friend-picker scopes. Automatic recovery and manual node selection both resolve
 * a node through the bootstrap service, then pass it to ApplyResolvedEndpointAsync, which persists
 * it and calls SwitchRuntimeEndpointAsync to restart the TCP client and wait for a ready signal.
 * That wait is a TaskCompletionSource that CompleteRealtimeReadyWaiter finishes.
 * `_realtimeReadyWaiterGate` guards both that waiter and the current recovery
 * CancellationTokenSource, so completion and auth invalidation can stop a running recovery loop.
 * The forward-bundle members parse a JSON snapshot into history items for a read-only preview
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Sessions;
using QuadaLio.Infrastructure.Friends;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Infrastructure.Moments;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Shared;
using QRCoder;
using NAudio.Wave;

namespace QuadaLio.ViewModels;

public sealed partial class ShellViewModel : ViewModelBase, IAsyncDisposable
{
    /// <summary>
    /// Retries until `_isRealtimeConnectionReady` is true or the shell shuts down. Each pass asks
    /// the bootstrap service for the best node, applies it, and then backs off with a growing delay
    /// that ends early once the connection reports ready.
    /// </summary>
    private async System.Threading.Tasks.Task AutoSwitchEndpointAsync(string reason)
    {
        // A second trigger while a recovery run is active returns at once, so only one loop runs
        // at a time.
        if (IsAutoSwitchingEndpoint)
        {
            return;
        }

        // Linking to ShellLifetimeToken makes shutdown stop recovery. Auth invalidation and
        // CompleteRealtimeReadyWaiter can also cancel this source through `_endpointRecoveryCts`.
        var recoveryCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        try
        {
            lock (_realtimeReadyWaiterGate)
            {
                // Any older recovery source is cancelled before this one replaces it, so the field
                // always points at the newest run.
                _endpointRecoveryCts?.Cancel();
                _endpointRecoveryCts = recoveryCts;
            }

            try
            {
                IsAutoSwitchingEndpoint = true;
                IsSwitchingEndpoint = true;
                SetShellTopConnectionState(ShellTopConnectionState.Retrying);
                var attempt = 0;
                while (!ShellLifetimeToken.IsCancellationRequested && !_isRealtimeConnectionReady)
                {
                    attempt++;
                    // From the second pass on, the attempt number is appended to the status text,
                    // e.g. the third pass shows the text followed by "（3）".
                    EndpointStatusText = attempt == 1
                        ? T("正在自动切换最优节点...")
                        : $"{T("正在自动切换最优节点...")}（{attempt}）";
                    try
                    {
                        // The per-attempt timeout only bounds SwitchBestAsync. The apply step
                        // below has its own ready timeout and is not given this token.
                        using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(recoveryCts.Token);
                        attemptCts.CancelAfter(EndpointResolveTimeout);
                        // The entry URL is taken from the edited field first, then the saved
                        // settings, then the active endpoint. The first non-empty value wins.
                        var entry = FirstNonEmpty(
                            EndpointEntryUrl,
                            _endpointSettings.BootstrapEntryUrl,
                            _activeEndpoint?.BootstrapEntryUrl ?? string.Empty);
                        // The bootstrap API base prefers the active endpoint, then the last good
                        // saved URL, then the session's current API base.
                        var bootstrap = FirstNonEmpty(
                            _activeEndpoint?.BootstrapApiBaseUrl ?? string.Empty,
                            _endpointSettings.LastGoodApiBaseUrl,
                            _session.ApiBaseUrl);
                        var result = await _endpointBootstrapService.SwitchBestAsync(entry, bootstrap, attemptCts.Token);
                        AppDebugLog.Info($"endpoint auto recovery attempt={attempt} selected={result.Config.DisplayName} reason={reason}");
                        // If the realtime connection does not report ready within
                        // EndpointReadyTimeout, this throws TimeoutException. The general catch
                        // below then logs it and the loop retries.
                        await ApplyResolvedEndpointAsync(result, T("已切换到节点") + "：" + result.Config.DisplayName, EndpointReadyTimeout);
                        if (_isRealtimeConnectionReady)
                        {
                            return;
                        }
                    }
                    catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
                    {
                        throw;
                    }
                    catch (OperationCanceledException) when (_isRealtimeConnectionReady)
                    {
                        return;
                    }
                    catch (OperationCanceledException timeoutException)
                    {
                        EndpointStatusText = T("自动切换节点失败") + "：连接超时，继续重试";
                        AppDebugLog.Exception("endpoint.auto-recovery.timeout", timeoutException);
                    }
                    catch (Exception exception)
                    {
                        EndpointStatusText = T("自动切换节点失败") + "：" + FirstNonEmpty(exception.Message, reason) + "，继续重试";
                        AppDebugLog.Exception("endpoint.auto-recovery", exception);
                    }

                    if (!_isRealtimeConnectionReady)
                    {
                        // The wait returns early if the ready flag flips. It throws when the
                        // recovery token is cancelled, which ends the loop through the outer
                        // catch.
                        await WaitForRealtimeReadyOrDelayAsync(ResolveEndpointRecoveryDelay(attempt), recoveryCts.Token);
                    }
                }
            }
            catch (OperationCanceledException) when (ShellLifetimeToken.IsCancellationRequested)
            {
            }
            catch (OperationCanceledException) when (recoveryCts.IsCancellationRequested)
            {
            }
            finally
            {
                // Flags are reset on every exit path, including shutdown and external
                // cancellation, so the UI never stays stuck in a switching state.
                IsSwitchingEndpoint = false;
                IsAutoSwitchingEndpoint = false;
                lock (_realtimeReadyWaiterGate)
                {
                    // The field is cleared only if it still holds this run's source; a newer run
                    // may already have replaced it.
                    if (ReferenceEquals(_endpointRecoveryCts, recoveryCts))
                    {
                        _endpointRecoveryCts = null;
                    }
                }

                // The in-flight marker is reset atomically, matching the Interlocked access used
                // on this field.
                Interlocked.Exchange(ref _endpointAutoSwitchInFlight, 0);
            }
        }
        finally
        {
            // The source is disposed only after it has been detached from `_endpointRecoveryCts`,
            // so later Cancel calls through the field no longer reach it.
            recoveryCts.Dispose();
        }
    }

    /// <summary>
    /// Detaches the ready waiter and the recovery source under the gate, then cancels them outside
    /// the lock and puts the shell into the offline, logged-out state.
    /// </summary>
    private void CancelEndpointAutoRecoveryForAuthInvalidation()
    {
        TaskCompletionSource<bool>? waiter;
        CancellationTokenSource? recoveryCts;
        lock (_realtimeReadyWaiterGate)
        {
            waiter = _realtimeReadyWaiter;
            _realtimeReadyWaiter = null;
            recoveryCts = _endpointRecoveryCts;
            _endpointRecoveryCts = null;
        }

        try
        {
            // Exceptions from Cancel are ignored; the source may already have been disposed by a
            // recovery run that was just finishing.
            recoveryCts?.Cancel();
        }
        catch
        {
        }

        // A pending SwitchRuntimeEndpointAsync wait ends with cancellation. Unless the shell is
        // shutting down, that call reports it as TimeoutException.
        waiter?.TrySetCanceled(ShellLifetimeToken);
        IsSwitchingEndpoint = false;
        IsAutoSwitchingEndpoint = false;
        EndpointStatusText = T("登录状态已失效，请重新登录");
        SetShellTopConnectionState(ShellTopConnectionState.Offline);
        Interlocked.Exchange(ref _endpointAutoSwitchInFlight, 0);
    }

    /// <summary>
    /// Opens the node panel, clears the old list, and refills it from the bootstrap service's node
    /// list. The status line shows the node count, e.g. 4 nodes gives the hint text followed by " ·
    /// 4".
    /// </summary>
    private async Task OpenEndpointNodeListAsync()
    {
        try
        {
            IsEndpointNodeListOpen = true;
            IsLoadingEndpointNodes = true;
            EndpointNodeStatusText = string.Empty;
            EndpointNodes.Clear();
            var entry = FirstNonEmpty(
                EndpointEntryUrl,
                _endpointSettings.BootstrapEntryUrl,
                _activeEndpoint?.BootstrapEntryUrl ?? string.Empty);
            ClearCachedEndpointIfEntryChanged(entry);
            var bootstrap = FirstNonEmpty(
                _activeEndpoint?.BootstrapApiBaseUrl ?? string.Empty,
                _endpointSettings.LastGoodApiBaseUrl,
                _session.ApiBaseUrl);
            var nodes = await _endpointBootstrapService.LoadNodeListAsync(entry, bootstrap, ShellLifetimeToken);
            foreach (var node in nodes.Nodes)
            {
                EndpointNodes.Add(new EndpointNodeItemViewModel(node));
            }

            EndpointNodeStatusText = EndpointNodes.Count == 0
                ? T("暂无可展示节点")
                : $"{T("点击右侧切换按钮切换节点")} · {EndpointNodes.Count}";
        }
        catch (Exception exception)
        {
            EndpointNodeStatusText = exception.Message;
            _showToast(exception.Message);
        }
        finally
        {
            IsLoadingEndpointNodes = false;
        }
    }

    /// <summary>
    /// This is an async void command handler, so every failure is caught here. Nothing escapes to
    /// the dispatcher.
    /// </summary>
    private async void SelectEndpointNode(object? parameter)
    {
        // Non-node parameters, nodes that cannot be selected, and calls made while the node panel
        // is busy are ignored.
        if (parameter is not EndpointNodeItemViewModel node || !node.CanSelect || IsEndpointNodeBusy)
        {
            return;
        }

        try
        {
            IsSelectingEndpointNode = true;
            EndpointNodeStatusText = T("正在切换到节点") + "：" + node.DisplayName;
            var entry = FirstNonEmpty(
                EndpointEntryUrl,
                _endpointSettings.BootstrapEntryUrl,
                _activeEndpoint?.BootstrapEntryUrl ?? string.Empty);
            // The chosen node's API base is resolved against the current entry URL to get a full
            // endpoint config.
            var result = await _endpointBootstrapService.ResolveApiBaseAsync(entry, node.ApiBaseUrl, ShellLifetimeToken);
            await ApplyResolvedEndpointAsync(result, T("已切换到节点") + "：" + result.Config.DisplayName, EndpointReadyTimeout);
            // The panel closes only after the switch and the realtime wait succeed. On failure it
            // stays open and shows the error.
            IsEndpointNodeListOpen = false;
            _showToast(T("已切换到节点") + "：" + result.Config.DisplayName);
        }
        catch (Exception exception)
        {
            EndpointNodeStatusText = exception.Message;
            _showToast(exception.Message);
        }
        finally
        {
            IsSelectingEndpointNode = false;
        }
    }

    /// <summary>
    /// Order matters here. The endpoint is made active and persisted, then registered, then the
    /// bound properties are refreshed, and only then is the realtime connection switched. A connect
    /// timeout therefore still leaves the new node saved.
    /// </summary>
    private async Task ApplyResolvedEndpointAsync(EndpointBootstrapResult result, string statusText, TimeSpan? readyTimeout = null)
    {
        var endpoint = result.Config;
        _activeEndpoint = endpoint;
        // The settings object is replaced as a whole. Values from the previous settings that are
        // not assigned here are not carried over.
        _endpointSettings = new EndpointSettings
        {
            BootstrapEntryUrl = endpoint.BootstrapEntryUrl,
            LastGoodApiBaseUrl = endpoint.BootstrapApiBaseUrl,
            BootstrapApiList = result.BootstrapApiList,
            CurrentEndpoint = endpoint
        };
        _endpointSettingsStore.Save(_endpointSettings);
        RuntimeEndpointRegistry.Set(endpoint);
        ScheduleResourceProbeRecoveryIfNeeded();
        EndpointEntryUrl = endpoint.BootstrapEntryUrl;
        EndpointDialogUrl = endpoint.BootstrapEntryUrl;
        EndpointStatusText = statusText;
        RefreshEndpointComputedProperties();
        await SwitchRuntimeEndpointAsync(endpoint, readyTimeout);
    }

    /// <summary>
    /// Rebuilds the session around the new endpoint and publishes it. The TCP client restarts only
    /// when the trimmed TCP base URL actually changed (compared case-insensitively); otherwise it
    /// just receives the new session endpoints, and there is no ready wait.
    /// </summary>
    private async Task SwitchRuntimeEndpointAsync(RuntimeEndpointConfig endpoint, TimeSpan? readyTimeout = null)
    {
        var previousTcpBaseUrl = _session.TcpBaseUrl?.Trim() ?? string.Empty;
        _session = CloneSessionWithEndpoint(_session, endpoint);
        RefreshDoudizhuScope();
        _sessionUpdated(_session);

        if (string.Equals(previousTcpBaseUrl, _session.TcpBaseUrl?.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _tcpMessageClient.UpdateSessionEndpoints(_session);
            return;
        }

        // The waiter is created before the client restarts, so a ready signal raised during
        // StartAsync completes this waiter instead of being lost.
        var readyWaiter = CreateRealtimeReadyWaiter();
        _isRealtimeConnectionReady = false;
        SetShellTopConnectionState(ShellTopConnectionState.Connecting);
        await _tcpMessageClient.StopAsync();
        await _tcpMessageClient.StartAsync(_session);

        using var readyCts = CancellationTokenSource.CreateLinkedTokenSource(ShellLifetimeToken);
        readyCts.CancelAfter(readyTimeout ?? EndpointReadyTimeout);
        try
        {
            // Normal completion comes from CompleteRealtimeReadyWaiter.
            await readyWaiter.Task.WaitAsync(readyCts.Token);
        }
        catch (OperationCanceledException) when (!ShellLifetimeToken.IsCancellationRequested)
        {
            CancelRealtimeReadyWaiter();
            throw new TimeoutException("实时连接建立超时");
        }

        // Conversations and session groups are reloaded in the background without awaiting, once
        // the new connection is ready.
        _ = LoadConversationsAsync(true);
        _ = LoadSessionGroupsPageAsync(true);
    }

    /// <summary>
    /// Installs a fresh waiter and cancels any earlier one, so only the latest switch waits.
    /// RunContinuationsAsynchronously keeps awaiting code from running inline on the thread that
    /// completes the waiter.
    /// </summary>
    private TaskCompletionSource<bool> CreateRealtimeReadyWaiter()
    {
        var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_realtimeReadyWaiterGate)
        {
            _realtimeReadyWaiter?.TrySetCanceled(ShellLifetimeToken);
            _realtimeReadyWaiter = waiter;
        }

        return waiter;
    }

    /// <summary>
    /// Finishes the current ready wait. It also cancels the recovery source so a backoff delay in
    /// AutoSwitchEndpointAsync wakes at once. The field itself is left for the recovery run's
    /// finally to clear.
    /// </summary>
    private void CompleteRealtimeReadyWaiter()
    {
        TaskCompletionSource<bool>? waiter;
        CancellationTokenSource? recoveryCts;
        lock (_realtimeReadyWaiterGate)
        {
            waiter = _realtimeReadyWaiter;
            _realtimeReadyWaiter = null;
            recoveryCts = _endpointRecoveryCts;
        }

        waiter?.TrySetResult(true);

        try
        {
            // Cancel may hit a source the recovery run has already disposed, so its exceptions are
            // ignored.
            recoveryCts?.Cancel();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Cancels the pending ready wait without touching the recovery source;
    /// SwitchRuntimeEndpointAsync uses it on timeout.
    /// </summary>
    private void CancelRealtimeReadyWaiter()
    {
        TaskCompletionSource<bool>? waiter;
        lock (_realtimeReadyWaiterGate)
        {
            waiter = _realtimeReadyWaiter;
            _realtimeReadyWaiter = null;
        }

        waiter?.TrySetCanceled(ShellLifetimeToken);
    }

    /// <summary>
    /// Backoff by attempt number: 1 gives 1 s, 2 gives 2 s, 3 gives 3 s, 4 gives 5 s, and 5 or more
    /// gives 8 s. Zero or negative values also map to 1 s.
    /// </summary>
    private static TimeSpan ResolveEndpointRecoveryDelay(int attempt)
    {
        return attempt switch
        {
            <= 1 => TimeSpan.FromSeconds(1),
            2 => TimeSpan.FromSeconds(2),
            3 => TimeSpan.FromSeconds(3),
            4 => TimeSpan.FromSeconds(5),
            _ => TimeSpan.FromSeconds(8)
        };
    }

    /// <summary>
    /// Polls the ready flag in steps of at most 250 ms until the deadline, so a ready connection
    /// ends the wait within about a quarter second. For example, a 600 ms delay sleeps 250, 250 and
    /// then about 100 ms. Cancellation throws OperationCanceledException.
    /// </summary>
    private async Task WaitForRealtimeReadyOrDelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        var deadline = DateTimeOffset.UtcNow + delay;
        while (!_isRealtimeConnectionReady && DateTimeOffset.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var remaining = deadline - DateTimeOffset.UtcNow;
            var delayChunk = remaining < TimeSpan.FromMilliseconds(250)
                ? remaining
                : TimeSpan.FromMilliseconds(250);
            // Guards against a zero or negative remaining time left after the clock moves past the
            // deadline between checks.
            if (delayChunk <= TimeSpan.Zero)
            {
                break;
            }

            await Task.Delay(delayChunk, cancellationToken);
        }
    }

    /// <summary>
    /// These summary properties are computed from endpoint fields that change without property
    /// setters, so they need explicit change notifications.
    /// </summary>
    private void RefreshEndpointComputedProperties()
    {
        OnPropertyChanged(nameof(EndpointSummaryText));
        OnPropertyChanged(nameof(CurrentEndpointNodeText));
        OnPropertyChanged(nameof(EndpointApiBaseUrlText));
        OnPropertyChanged(nameof(EndpointTcpBaseUrlText));
    }

    /// <summary>
    /// Drops the stored endpoint settings and the node list when the given entry and the cached
    /// entry normalize to different URLs. If either side is empty, the cache is kept.
    /// </summary>
    private void ClearCachedEndpointIfEntryChanged(string entryUrl)
    {
        var currentEntry = NormalizeEndpointEntryForCompare(entryUrl);
        var cachedEntry = NormalizeEndpointEntryForCompare(FirstNonEmpty(
            EndpointEntryUrl,
            _endpointSettings.BootstrapEntryUrl,
            _activeEndpoint?.BootstrapEntryUrl ?? string.Empty));
        if (string.IsNullOrWhiteSpace(currentEntry)
            || string.IsNullOrWhiteSpace(cachedEntry)
            || string.Equals(currentEntry, cachedEntry, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _endpointSettingsStore.Clear();
        _endpointSettings = new EndpointSettings
        {
            BootstrapEntryUrl = currentEntry
        };
        EndpointNodes.Clear();
        EndpointNodeStatusText = T("入口已变化，已清空旧节点缓存");
    }

    private static string NormalizeEndpointEntryForCompare(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            return string.Empty;
        }

        if (!normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            normalized = "http://" + normalized;
        }

        return Uri.TryCreate(normalized, UriKind.Absolute, out var uri)
            ? uri.ToString().TrimEnd('/')
            : normalized.TrimEnd('/');
    }

    /// <summary>
    /// Prefers the active endpoint's display name. Otherwise it uses the host of the session API
    /// base, and as a last resort the raw API base text.
    /// </summary>
    private string ResolveCurrentEndpointDisplayName()
    {
        if (_activeEndpoint?.HasAnyEndpoint == true)
        {
            return _activeEndpoint.DisplayName;
        }

        return Uri.TryCreate(_session.ApiBaseUrl, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host)
            ? uri.Host
            : FirstNonEmpty(_session.ApiBaseUrl);
    }

    /// <summary>
    /// Returns null when the session has no static, TCP or WebSocket URL, since an API base alone
    /// does not make an endpoint. Otherwise the values are normalized through the registry.
    /// </summary>
    private static RuntimeEndpointConfig? CreateEndpointFromSession(LoginSession session)
    {
        if (string.IsNullOrWhiteSpace(session.StaticBaseUrl)
            && string.IsNullOrWhiteSpace(session.TcpBaseUrl)
            && string.IsNullOrWhiteSpace(session.WsBaseUrl))
        {
            return null;
        }

        return RuntimeEndpointRegistry.Normalize(new RuntimeEndpointConfig
        {
            ApiBaseUrl = session.ApiBaseUrl,
            StaticBaseUrl = session.StaticBaseUrl,
            TcpBaseUrl = session.TcpBaseUrl,
            WsBaseUrl = session.WsBaseUrl,
            BootstrapEntryUrl = session.BootstrapEntryUrl,
            BootstrapApiBaseUrl = session.BootstrapApiBaseUrl
        });
    }

    /// <summary>
    /// Builds a new session with the endpoint's URLs and the user's identity and token. Any
    /// LoginSession member not assigned here keeps its default value.
    /// </summary>
    private static LoginSession CloneSessionWithEndpoint(LoginSession session, RuntimeEndpointConfig endpoint)
    {
        return new LoginSession
        {
            ApiBaseUrl = endpoint.ApiBaseUrl,
            StaticBaseUrl = endpoint.StaticBaseUrl,
            TcpBaseUrl = endpoint.TcpBaseUrl,
            WsBaseUrl = endpoint.WsBaseUrl,
            BootstrapEntryUrl = endpoint.BootstrapEntryUrl,
            BootstrapApiBaseUrl = endpoint.BootstrapApiBaseUrl,
            Token = session.Token,
            UserId = session.UserId,
            Username = session.Username,
            PrettyNumber = session.PrettyNumber,
            Mobile = session.Mobile,
            DisplayName = session.DisplayName,
            AvatarUrl = session.AvatarUrl,
            Gender = session.Gender,
            DeviceId = session.DeviceId
        };
    }

    /// <summary>
    /// Holds the messages of the forwarded bundle currently being previewed; it is rebuilt on open
    /// and cleared on close.
    /// </summary>
    public ObservableCollection<ChatMessageItemViewModel> ForwardBundlePreviewMessages { get; } = new();

    public bool IsForwardBundlePreviewOpen
    {
        get => _isForwardBundlePreviewOpen;
        private set
        {
            // The dependent visibility flags are raised only when the open state actually changes.
            if (SetProperty(ref _isForwardBundlePreviewOpen, value))
            {
                OnPropertyChanged(nameof(HasForwardBundlePreviewMessages));
                OnPropertyChanged(nameof(IsForwardBundlePreviewEmptyVisible));
            }
        }
    }

    public string ForwardBundlePreviewTitle
    {
        get => _forwardBundlePreviewTitle;
        private set => SetProperty(ref _forwardBundlePreviewTitle, value);
    }

    public string ForwardBundlePreviewSubtitle
    {
        get => _forwardBundlePreviewSubtitle;
        private set => SetProperty(ref _forwardBundlePreviewSubtitle, value);
    }

    public bool HasForwardBundlePreviewMessages => ForwardBundlePreviewMessages.Count > 0;
    public bool IsForwardBundlePreviewEmptyVisible => !HasForwardBundlePreviewMessages;

    /// <summary>
    /// Ignores messages that are not forward bundles. The list is rebuilt before the open flag is
    /// set, so the view already has its contents when it becomes visible.
    /// </summary>
    public void OpenForwardBundlePreview(ChatMessageItemViewModel message)
    {
        if (!message.IsForwardBundleMessage)
        {
            return;
        }

        var items = ParseForwardBundleSnapshot(message);
        ForwardBundlePreviewMessages.Clear();
        foreach (var item in items)
        {
            ForwardBundlePreviewMessages.Add(CreateChatMessageViewModel(item, _session.UserId));
        }

        ForwardBundlePreviewTitle = FirstNonEmpty(message.ForwardCardTitle, T("聊天记录"));
        // Subtitle falls back to a count-based text (e.g. 3 parsed items give the count 3), or to
        // a generic snapshot label when nothing parsed.
        ForwardBundlePreviewSubtitle = FirstNonEmpty(
            message.ForwardCardCountText,
            items.Count > 0 ? $"{T("共")} {items.Count} {T("条消息")}" : T("聊天记录快照"));
        // Clearing and adding items does not notify these computed flags. If the preview is
        // already open, the setter below does not fire either, so they are raised here.
        OnPropertyChanged(nameof(HasForwardBundlePreviewMessages));
        OnPropertyChanged(nameof(IsForwardBundlePreviewEmptyVisible));
        IsForwardBundlePreviewOpen = true;
    }

    /// <summary>
    /// Does nothing when the preview is closed. Otherwise it resets the title to its default and
    /// clears the messages and subtitle.
    /// </summary>
    public void CloseForwardBundlePreview()
    {
        if (!IsForwardBundlePreviewOpen)
        {
            return;
        }

        IsForwardBundlePreviewOpen = false;
        ForwardBundlePreviewMessages.Clear();
        ForwardBundlePreviewTitle = T("聊天记录");
        ForwardBundlePreviewSubtitle = string.Empty;
        OnPropertyChanged(nameof(HasForwardBundlePreviewMessages));
        OnPropertyChanged(nameof(IsForwardBundlePreviewEmptyVisible));
    }

    /// <summary>
    /// Expects an object with an "items" array. Anything else, or malformed JSON, yields an empty
    /// list instead of an exception.
    /// </summary>
    private IReadOnlyList<HistoryMessageItem> ParseForwardBundleSnapshot(ChatMessageItemViewModel message)
    {
        if (string.IsNullOrWhiteSpace(message.RawContent))
        {
            return Array.Empty<HistoryMessageItem>();
        }

        try
        {
            using var document = JsonDocument.Parse(message.RawContent);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("items", out var itemsElement)
                || itemsElement.ValueKind != JsonValueKind.Array)
            {
                return Array.Empty<HistoryMessageItem>();
            }

            var items = new List<HistoryMessageItem>(itemsElement.GetArrayLength());
            var index = 0;
            foreach (var itemElement in itemsElement.EnumerateArray())
            {
                // Non-object entries are skipped and do not advance the index, so sequence numbers
                // stay consecutive.
                if (itemElement.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                index++;
                var messageType = ReadForwardInt(itemElement, "msg_type");
                var content = ReadForwardString(itemElement, "content");
                var sendTimestamp = ReadForwardLong(itemElement, "send_time");
                // A missing, zero or negative send time falls back to the current time so the item
                // still gets a time label.
                if (sendTimestamp <= 0)
                {
                    sendTimestamp = DateTimeOffset.Now.ToUnixTimeSeconds();
                }

                var fromUserId = ReadForwardString(itemElement, "from_uid");
                var fromName = FirstNonEmpty(
                    ReadForwardString(itemElement, "from_nickname"),
                    fromUserId,
                    T("对方"));
                var fromAvatar = MediaUrlResolver.ResolveAvatarUrl(
                    ReadForwardString(itemElement, "from_avatar"),
                    _session.ApiBaseUrl);
                // The current user's own messages fall back to the session avatar when the
                // snapshot has none.
                if (string.IsNullOrWhiteSpace(fromAvatar)
                    && string.Equals(fromUserId, _session.UserId, StringComparison.Ordinal))
                {
                    fromAvatar = _session.AvatarUrl;
                }

                var isRevoked = ReadForwardBool(itemElement, "is_revoke");
                items.Add(new HistoryMessageItem
                {
                    MessageId = FirstNonEmpty(
                        ReadForwardString(itemElement, "msg_id"),
                        $"forward_snapshot_{index}"),
                    ConversationId = message.MessageId,
                    ConversationSeq = index.ToString(CultureInfo.InvariantCulture),
                    ChatType = ReadForwardInt(itemElement, "chat_type"),
                    ToId = ReadForwardString(itemElement, "target_id"),
                    MessageType = messageType,
                    FromUserId = fromUserId,
                    FromNickname = fromName,
                    FromAvatarUrl = fromAvatar,
                    ContentText = isRevoked
                        ? T("该消息已撤回")
                        : BuildForwardSnapshotPreview(messageType, content),
                    RawContent = content,
                    ApiBaseUrl = _session.ApiBaseUrl,
                    SendTimeText = TimeLabelFormatter.FormatChatTime(sendTimestamp),
                    SendTimestamp = sendTimestamp,
                    IsRevoked = isRevoked
                });
            }

            return items;
        }
        catch (JsonException)
        {
            return Array.Empty<HistoryMessageItem>();
        }
    }

    /// <summary>
    /// Produces the preview line for one snapshot item from its content JSON. Types 1 and 7 use the
    /// text field or else the raw content. Types 3 and 5 get fixed placeholder labels. Types 6 and
    /// 11 use a name or title field with a fallback label. Every other type tries text, content and
    /// then title.
    /// </summary>
    private static string BuildForwardSnapshotPreview(int messageType, string content)
    {
        var root = TryParseJsonObject(content);
        string Text(params string[] names)
        {
            if (root is null)
            {
                return string.Empty;
            }

            foreach (var name in names)
            {
                var value = ReadForwardString(root.Value, name);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        return messageType switch
        {
            1 or 7 => FirstNonEmpty(Text("text", "content"), content),
            3 => T("[图片]"),
            5 => T("[视频]"),
            6 => FirstNonEmpty(Text("name", "file_name"), T("[文件]")),
            11 => FirstNonEmpty(Text("title", "name"), T("[贴纸]")),
            _ => FirstNonEmpty(Text("text", "content", "title"), T("[消息]"))
        };
    }

    /// <summary>
    /// The element is cloned because the JsonDocument is disposed when the using block ends. A
    /// non-object root or invalid JSON returns null.
    /// </summary>
    private static JsonElement? TryParseJsonObject(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(raw);
            return document.RootElement.ValueKind == JsonValueKind.Object
                ? document.RootElement.Clone()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts any property to text: numbers keep their JSON spelling, booleans become "true" or
    /// "false", and objects and arrays return raw JSON. A missing property or null yields an empty
    /// string.
    /// </summary>
    private static string ReadForwardString(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Object or JsonValueKind.Array => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Clamps to the int range through the long reader: zero or negative gives 0, and 5000000000
    /// gives int.MaxValue.
    /// </summary>
    private static int ReadForwardInt(JsonElement root, string propertyName)
    {
        var value = ReadForwardLong(root, propertyName);
        return value <= 0
            ? 0
            : (int)Math.Min(value, int.MaxValue);
    }

    /// <summary>
    /// Accepts a JSON integer, an integer string, or a date string converted to Unix seconds
    /// (treated as UTC when it has no offset). Fractional numbers and anything else give 0.
    /// </summary>
    private static long ReadForwardLong(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(propertyName, out var value))
        {
            return 0L;
        }

        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var numberValue))
        {
            return numberValue;
        }

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = value.GetString();
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed))
            {
                return parsed;
            }

            if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var timestamp))
            {
                return timestamp.ToUnixTimeSeconds();
            }
        }

        return 0L;
    }

    /// <summary>
    /// A number counts as true when non-zero. A string counts only if bool.TryParse accepts it, so
    /// "True" is true but "1" is false.
    /// </summary>
    private static bool ReadForwardBool(JsonElement root, string propertyName)
    {
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var parsedBool) && parsedBool,
            JsonValueKind.Number => value.TryGetInt32(out var parsedNumber) && parsedNumber != 0,
            _ => false
        };
    }

    /// <summary>
    /// Any open picker of the same kind is ended first, so each kind has at most one live scope
    /// tied to the shell lifetime.
    /// </summary>
    private FriendPickerScope BeginFriendPicker(FriendPickerKind kind)
    {
        EndFriendPicker(kind);
        var scope = new FriendPickerScope(kind, ShellLifetimeToken);
        _friendPickers[kind] = scope;
        return scope;
    }

    /// <summary>
    /// Disposes the kind's scope if one exists and resets that kind's submitting flag. Batch
    /// pickers keep their selection-invalidation entry; every other kind clears it.
    /// </summary>
    private void EndFriendPicker(FriendPickerKind kind)
    {
        if (_friendPickers.Remove(kind, out var scope))
        {
            scope.Dispose();
        }

        if (kind != FriendPickerKind.Batch)
        {
            _pickerSelectionInvalidated.Remove(kind);
        }

        switch (kind)
        {
            case FriendPickerKind.CreateGroup:
                IsCreateGroupSubmitting = false;
                break;
            case FriendPickerKind.Invite:
                IsAddGroupMembersSubmitting = false;
                break;
            case FriendPickerKind.Forward:
                IsForwardSending = false;
                break;
            case FriendPickerKind.Moments:
                IsMomentPublishing = false;
                break;
            case FriendPickerKind.Batch:
                IsBatchSendSubmitting = false;
                break;
        }
    }

    private void EndAllFriendPickers()
    {
        // The keys are copied first because EndFriendPicker removes entries from the dictionary
        // while this loop runs.
        foreach (var kind in _friendPickers.Keys.ToArray())
        {
            EndFriendPicker(kind);
        }
    }
}
