/*
 * Coordinates one Gomoku game window at a time for the logged-in session, on top of a TCP message
 * client. InviteAsync and OpenAsync fetch the game from the service, then ShowWindow swaps in a
 * fresh window on the UI thread. Incoming game updates are re-raised through GameUpdated and
 * applied to the open window when its game id matches. A single lifetime cancellation token goes
 * into every service call, and disposing the coordinator cancels it and closes the window.
 */
using Avalonia.Controls.ApplicationLifetimes;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Games;
using QuadaLio.Infrastructure.Realtime;
using Avalonia.Threading;

namespace QuadaLio.Windows;

public sealed class GomokuCoordinator : IAsyncDisposable
{
    private readonly LoginSession _session;
    private readonly TcpMessageClient _tcpMessageClient;
    private readonly Action<string> _showToast;
    private readonly GomokuService _service;
    private readonly CancellationTokenSource _lifetimeCts = new();
    private GomokuGameWindow? _window;
    /// <summary>
    /// True while an invite or open request is awaiting the service; any invite or open arriving
    /// meanwhile returns without doing anything.
    /// </summary>
    private bool _opening;

    public event EventHandler<GomokuGameEventNotification>? GameUpdated;

    public GomokuCoordinator(LoginSession session, TcpMessageClient tcpMessageClient, Action<string> showToast)
    {
        _session = session;
        _tcpMessageClient = tcpMessageClient;
        _service = new GomokuService(tcpMessageClient);
        _showToast = showToast;
        // DisposeAsync removes this handler, so updates stop reaching the coordinator after
        // disposal.
        _tcpMessageClient.GomokuGameUpdatedReceived += OnGameUpdated;
    }

    public string CurrentUserId => _session.UserId;

    public async Task InviteAsync(string peerUserId, string peerName, string? peerAvatarUrl)
    {
        if (_opening || string.IsNullOrWhiteSpace(peerUserId)) return;
        _opening = true;
        // A cancellation caused by disposal is swallowed silently; any other failure, including a
        // cancellation not from the lifetime token, is shown as a toast.
        try
        {
            var game = await _service.InviteAsync(_session, peerUserId, _lifetimeCts.Token);
            ShowWindow(game, peerName, peerAvatarUrl);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _showToast(exception.Message);
        }
        finally
        {
            _opening = false;
        }
    }

    public async Task OpenAsync(string gameId, string peerName, string? peerAvatarUrl)
    {
        if (_opening || string.IsNullOrWhiteSpace(gameId)) return;
        // If this game is already showing, it is focused instead of refetched; a hidden window or
        // one for another game falls through and gets replaced.
        if (_window is { IsVisible: true } && string.Equals(_window.GameId, gameId, StringComparison.Ordinal))
        {
            _window.Activate();
            return;
        }
        _opening = true;
        try
        {
            var game = await _service.DetailAsync(_session, gameId, _lifetimeCts.Token);
            ShowWindow(game, peerName, peerAvatarUrl);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            _showToast(exception.Message);
        }
        finally
        {
            _opening = false;
        }
    }

    /// <summary>
    /// Each request carries the lifetime token, so disposing the coordinator cancels any request
    /// still in flight.
    /// </summary>
    internal Task<GomokuGameInfo> AcceptAsync(string gameId) => _service.AcceptAsync(_session, gameId, _lifetimeCts.Token);
    internal Task<GomokuGameInfo> DeclineAsync(string gameId) => _service.DeclineAsync(_session, gameId, _lifetimeCts.Token);
    internal Task<GomokuGameInfo> CancelAsync(string gameId) => _service.CancelAsync(_session, gameId, _lifetimeCts.Token);
    internal Task<GomokuGameInfo> ResignAsync(string gameId) => _service.ResignAsync(_session, gameId, _lifetimeCts.Token);
    internal Task<GomokuGameInfo> MoveAsync(string gameId, int row, int column, long version) => _service.MoveAsync(_session, gameId, row, column, version, _lifetimeCts.Token);

    private void ShowWindow(GomokuGameInfo game, string peerName, string? peerAvatarUrl)
    {
        // The previous window is closed before the new one is stored, so _window holds at most one
        // window.
        Dispatcher.UIThread.Post(() =>
        {
            _window?.Close();
            var window = new GomokuGameWindow(this, game, peerName, peerAvatarUrl, _session.AvatarUrl);
            _window = window;
            // _window is cleared only if it still refers to this window, so a late Closed event
            // from a replaced window cannot drop the current one.
            window.Closed += (_, _) => { if (ReferenceEquals(_window, window)) _window = null; };
            // The window is owned by the main window when that is visible; otherwise it is shown
            // on its own.
            if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow.IsVisible: true } desktop)
                window.Show(desktop.MainWindow!);
            else
                window.Show();
        });
    }

    private void OnGameUpdated(object? sender, GomokuGameEventNotification notification)
    {
        // Subscribers get every notification, even ones whose payload has no usable game id.
        GameUpdated?.Invoke(this, notification);
        var game = GomokuGameInfo.FromPayload(notification.Payload);
        if (string.IsNullOrWhiteSpace(game.Id)) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The check runs inside the posted callback because the window may be replaced or
            // closed before the callback runs.
            if (_window is { IsVisible: true } && string.Equals(_window.GameId, game.Id, StringComparison.Ordinal))
                _window.ApplyGame(game);
        });
    }

    public ValueTask DisposeAsync()
    {
        _tcpMessageClient.GomokuGameUpdatedReceived -= OnGameUpdated;
        // Cancel runs before Dispose, so pending requests see a cancelled lifetime token and their
        // exceptions hit the silent catch.
        _lifetimeCts.Cancel();
        _window?.Close();
        _window = null;
        _lifetimeCts.Dispose();
        return ValueTask.CompletedTask;
    }
}
