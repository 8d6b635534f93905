using System;
using System.Threading.Tasks;
using QuadaLio.Shared;
using QuadaLio.Windows;

namespace QuadaLio.ViewModels;

/// <summary>
/// The Doudizhu game is opened from its navigation entry in a window of its own; the window's
/// coordinator is bound to the session it was created for.
/// </summary>
public sealed partial class ShellViewModel
{
    private void InitializeDoudizhu()
    {
        RefreshDoudizhuScope();
    }

    /// <summary>
    /// Called whenever the session object is replaced (token refresh, endpoint switch): a new
    /// coordinator is made for the new session and the old one is disposed, which closes a game
    /// window opened under the old session. The same session object keeps its coordinator.
    /// </summary>
    private void RefreshDoudizhuScope()
    {
        if (_doudizhuCoordinator is not null && ReferenceEquals(_doudizhuSession, _session))
        {
            return;
        }

        var previous = _doudizhuCoordinator;
        _doudizhuSession = _session;
        _doudizhuCoordinator = Volatile.Read(ref _disposeStarted) != 0
            ? null
            : new DoudizhuGameCoordinator(_session, _showToast);
        if (previous is not null)
        {
            _ = DisposeDoudizhuCoordinatorAsync(previous);
        }
    }

    private static async Task DisposeDoudizhuCoordinatorAsync(DoudizhuGameCoordinator coordinator)
    {
        try
        {
            await coordinator.DisposeAsync();
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("doudizhu-dispose", exception);
        }
    }

    /// <summary>
    /// Opens the game window, or brings the open one to the front. The navigation selection
    /// stays on the current page.
    /// </summary>
    private void OpenDoudizhuGame()
    {
        RefreshDoudizhuScope();
        if (_doudizhuCoordinator is { } coordinator)
        {
            _ = coordinator.OpenAsync(ShellLifetimeToken);
        }
    }
}
