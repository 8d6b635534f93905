/*
 * Keeps at most one game window open per coordinator. OpenAsync first brings a visible existing
 * window to the front on the UI thread. Otherwise it fetches the game config through the bridge
 * service and then builds and shows the window on the UI thread. An interlocked flag drops
 * overlapping open calls. A lifetime token, also handed to the window, cancels pending work once
 * DisposeAsync runs, and DisposeAsync then closes the window and disposes the service.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Games;
using QuadaLio.Localization;

namespace QuadaLio.Windows;

public sealed class DoudizhuGameCoordinator : IAsyncDisposable
{
    private readonly GameBridgeService _service = new();
    private readonly LoginSession _session;
    private readonly Action<string> _showToast;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _lifetimeToken;
    private DoudizhuGameWindow? _window;
    /// <summary>
    /// Set to 1 while an OpenAsync call is running and 0 otherwise, so a concurrent call returns at
    /// once instead of creating a second window.
    /// </summary>
    private int _opening;
    /// <summary>
    /// The first DisposeAsync sets this to 1, so any later call returns without doing anything.
    /// </summary>
    private int _disposed;

    public DoudizhuGameCoordinator(LoginSession session, Action<string> showToast)
    {
        _session = session;
        _showToast = showToast;
        // The token is cached because reading Token from a disposed source throws, and the token
        // is still checked after _lifetime.Dispose.
        _lifetimeToken = _lifetime.Token;
    }

    public async Task OpenAsync(CancellationToken cancellationToken)
    {
        if (_lifetimeToken.IsCancellationRequested
            || Interlocked.CompareExchange(ref _opening, 1, 0) != 0)
        {
            return;
        }

        try
        {
            var fetchFailed = false;
            try
            {
                // _window and the window's state are read and changed here on the UI thread.
                var existing = await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    var candidate = _window;
                    if (candidate is null || !candidate.IsVisible)
                    {
                        return false;
                    }

                    if (candidate.WindowState == WindowState.Minimized)
                    {
                        candidate.WindowState = WindowState.Normal;
                    }

                    candidate.Activate();
                    return true;
                });
                if (existing)
                {
                    return;
                }

                // With a linked source, either the caller's token or disposal of the coordinator
                // cancels the config fetch.
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken,
                    _lifetimeToken);
                var config = await _service.GetConfigAsync(_session, linked.Token);
                linked.Token.ThrowIfCancellationRequested();
                if (!config.Enabled)
                {
                    await Dispatcher.UIThread.InvokeAsync(() =>
                        _showToast(LocalizedText.T("斗地主暂未开放，请稍后再试")));
                    return;
                }

                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    // Checked again because cancellation may have happened while this callback
                    // waited in the dispatcher queue.
                    if (_lifetimeToken.IsCancellationRequested
                        || cancellationToken.IsCancellationRequested)
                    {
                        return;
                    }

                    var window = new DoudizhuGameWindow(_service, _session, config, _lifetimeToken);
                    _window = window;
                    // The field is cleared only if it still points to this window, so closing an
                    // older window cannot wipe a newer one.
                    window.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_window, window))
                        {
                            _window = null;
                        }
                    };
                    if (Application.Current?.ApplicationLifetime
                            is IClassicDesktopStyleApplicationLifetime lifetime
                        && lifetime.MainWindow is { IsVisible: true } owner)
                    {
                        window.Show(owner);
                    }
                    else
                    {
                        window.Show();
                    }
                });
            }
            catch (OperationCanceledException) when (_lifetimeToken.IsCancellationRequested
                || cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch
            {
                fetchFailed = true;
            }

            if (fetchFailed && !_lifetimeToken.IsCancellationRequested)
            {
                await Dispatcher.UIThread.InvokeAsync(() =>
                    _showToast(LocalizedText.T("斗地主暂时无法打开，请稍后重试")));
            }
        }
        finally
        {
            // Resetting the flag in finally keeps a failed or cancelled open from blocking later
            // opens.
            Interlocked.Exchange(ref _opening, 0);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Cancelling first stops an in-flight OpenAsync from creating a window during shutdown.
        _lifetime.Cancel();
        if (Dispatcher.UIThread.CheckAccess())
        {
            _window?.Close();
        }
        else
        {
            await Dispatcher.UIThread.InvokeAsync(() => _window?.Close());
        }
        _window = null;
        // The service is disposed only after the window that uses it has been closed.
        _service.Dispose();
        _lifetime.Dispose();
    }
}
