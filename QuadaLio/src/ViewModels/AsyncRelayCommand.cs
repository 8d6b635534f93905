using System.Windows.Input;
using QuadaLio.Shared;

namespace QuadaLio.ViewModels;

/// <summary>
/// Async relay command. CanExecute returns false while the async function is running.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    /// <summary>
    /// Window in which a repeated click on a submit or open command is dropped.
    /// </summary>
    public const int SubmitCooldownMilliseconds = 500;

    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private readonly Action<Exception>? _onError;
    private bool _isRunning;

    public AsyncRelayCommand(
        Func<Task> execute,
        Func<bool>? canExecute = null,
        Action<Exception>? onError = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        _onError = onError;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Check whether the command can execute. Returns false while a previous command is still running.
    /// </summary>
    /// <param name="parameter">Passed command parameter. This command does not use it.</param>
    public bool CanExecute(object? parameter)
    {
        // The guard checks both the running flag and the optional predicate, so a missing
        // predicate means "can run" unless a call is in flight.
        return !_isRunning && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        try
        {
            // The flag is set and announced before awaiting so bound buttons disable at once and a
            // second Execute returns early.
            _isRunning = true;
            NotifyCanExecuteChanged();
            await _execute();
        }
        catch (Exception ex)
        {
            // The exception is logged and passed to the optional handler rather than rethrown,
            // because an async void method would otherwise raise it on the synchronization
            // context.
            AppDebugLog.Exception("async-command", ex);
            _onError?.Invoke(ex);
        }
        finally
        {
            // The flag is reset in finally so a failed run still re-enables the command.
            _isRunning = false;
            NotifyCanExecuteChanged();
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
