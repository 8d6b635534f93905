using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Calls;
using QuadaLio.Localization;
using QuadaLio.Shared;

namespace QuadaLio.Windows;

/// <summary>
/// The window of a one-to-one call. It shows the peer and the call state and hands every action
/// to the coordinator; the call's signalling goes through the coordinator, and this build carries
/// no audio or video of its own.
/// </summary>
public partial class PrivateCallWindow : Window
{
    private readonly PrivateCallCoordinator _coordinator;
    private readonly PrivateCallInfo _call;
    private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private DateTimeOffset _stateStartedAt = DateTimeOffset.Now;
    private bool _closed;
    private bool _connected;

    public PrivateCallWindow(PrivateCallCoordinator coordinator, PrivateCallInfo call, PrivateCallWindowState state)
    {
        _coordinator = coordinator;
        _call = call;
        State = state;
        InitializeComponent();

        PeerAvatar.ImageUrl = call.PeerAvatarUrl;
        PeerAvatar.FallbackText = string.IsNullOrWhiteSpace(call.PeerName) ? call.PeerId : call.PeerName;
        PeerNameText.Text = string.IsNullOrWhiteSpace(call.PeerName) ? call.PeerId : call.PeerName;
        CallTypeText.Text = LocalizedText.T(call.IsVideo ? "视频通话" : "语音通话");
        Title = PeerNameText.Text;

        _clock.Tick += (_, _) => OnClockTick();
        _clock.Start();
        Closing += OnWindowClosing;
        Closed += OnWindowClosed;
        UpdateView();
    }

    public PrivateCallWindowState State { get; private set; }

    public bool IsTerminal { get; private set; }

    public string SessionId => _call.SessionId;

    /// <summary>
    /// Called once the call is accepted (by either side): the window shows the connected call and
    /// starts counting its duration.
    /// </summary>
    public Task SetAcceptedAsync(bool outgoing, JsonElement payload)
    {
        if (IsTerminal)
        {
            return Task.CompletedTask;
        }

        if (!_connected)
        {
            _connected = true;
            State = PrivateCallWindowState.Connecting;
            _stateStartedAt = DateTimeOffset.Now;
        }

        UpdateView();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Media is not carried by this build, so there is no connection to restart.
    /// </summary>
    public Task RestartIceAsync()
    {
        AppDebugLog.Info($"call.ice_restart session={SessionId}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Signals from the peer. Only the restart request needs an answer here (the caller restarts);
    /// media offers and candidates have no media engine to go to.
    /// </summary>
    public async Task ApplySignalAsync(string kind, JsonElement payload)
    {
        if (IsTerminal)
        {
            return;
        }

        if (string.Equals(kind, "ice_restart", StringComparison.Ordinal) && _call.Outgoing)
        {
            await RestartIceAsync();
        }
    }

    /// <summary>
    /// Ends the call in the window: shows why, hides the actions and closes shortly after.
    /// </summary>
    public void Finish(string text)
    {
        if (IsTerminal)
        {
            return;
        }

        IsTerminal = true;
        _clock.Stop();
        StatusText.Text = LocalizedText.T(text);
        AcceptButton.IsVisible = false;
        RejectButton.IsVisible = false;
        HangupButton.IsVisible = false;
        DispatcherTimer.RunOnce(() =>
        {
            if (!_closed)
            {
                Close();
            }
        }, TimeSpan.FromSeconds(1.5));
    }

    private void UpdateView()
    {
        var ringing = !_connected && State is PrivateCallWindowState.IncomingRinging;
        AcceptButton.IsVisible = !IsTerminal && ringing;
        RejectButton.IsVisible = !IsTerminal && ringing;
        HangupButton.IsVisible = !IsTerminal && !ringing;
        StatusText.Text = _connected ? FormatDuration(DateTimeOffset.Now - _stateStartedAt) : State switch
        {
            PrivateCallWindowState.OutgoingRinging => LocalizedText.T("等待对方接听..."),
            PrivateCallWindowState.IncomingRinging => LocalizedText.T(_call.IsVideo ? "邀请你视频通话" : "邀请你语音通话"),
            PrivateCallWindowState.Connecting => LocalizedText.T("连接中"),
            _ => StatusText.Text
        };
    }

    private void OnClockTick()
    {
        if (IsTerminal)
        {
            return;
        }

        // A ringing call that nobody answers within the server's timeout is given up: the caller
        // cancels it, the callee just closes its window.
        var ringing = !_connected && State is PrivateCallWindowState.OutgoingRinging or PrivateCallWindowState.IncomingRinging;
        if (ringing && DateTimeOffset.Now - _stateStartedAt >= TimeSpan.FromSeconds(Math.Max(1, _call.NoAnswerTimeoutSeconds)))
        {
            if (State == PrivateCallWindowState.OutgoingRinging)
            {
                _ = _coordinator.EndCurrentAsync("no_answer");
            }
            else
            {
                Finish("未接听");
            }

            return;
        }

        UpdateView();
    }

    private static string FormatDuration(TimeSpan elapsed) =>
        elapsed.TotalHours >= 1
            ? elapsed.ToString(@"h\:mm\:ss")
            : elapsed.ToString(@"mm\:ss");

    private void OnAcceptClicked(object? sender, RoutedEventArgs e)
    {
        _ = _coordinator.AcceptCurrentAsync();
    }

    private void OnRejectClicked(object? sender, RoutedEventArgs e)
    {
        _ = _coordinator.RejectCurrentAsync();
    }

    private void OnHangupClicked(object? sender, RoutedEventArgs e)
    {
        _ = _coordinator.EndCurrentAsync("hangup");
    }

    private void OnWindowClosing(object? sender, WindowClosingEventArgs e)
    {
        // Closing a live call's window ends the call on the server first.
        if (!IsTerminal)
        {
            _ = _coordinator.WindowClosedByUserAsync();
        }
    }

    private void OnWindowClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _clock.Stop();
        _coordinator.NotifyWindowClosed(this);
    }
}
