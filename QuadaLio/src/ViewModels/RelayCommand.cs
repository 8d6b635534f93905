/*
 * Wraps delegates as an ICommand and can suppress repeat invocations. With a positive window, an
 * Execute whose parameter equals the last one and comes within that many milliseconds is ignored.
 * CanExecute is checked first. CanExecuteChanged is raised only through NotifyCanExecuteChanged.
 */
using System;
using System.Diagnostics;
using System.Windows.Input;

namespace QuadaLio.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Predicate<object?>? _canExecute;
    private readonly int _duplicateWindowMilliseconds;
    private long? _lastExecution;
    private object? _lastParameter;

    public RelayCommand(
        Action execute,
        Func<bool>? canExecute = null,
        int initialCooldownMilliseconds = 0)
        : this(
            _ => execute(),
            canExecute is null ? null : _ => canExecute(),
            initialCooldownMilliseconds)
    {
    }

    public RelayCommand(
        Action<object?> execute,
        Predicate<object?>? canExecute = null,
        int initialCooldownMilliseconds = 0)
    {
        _execute = execute;
        _canExecute = canExecute;
        // Negative values clamp to 0, which turns duplicate suppression off.
        _duplicateWindowMilliseconds = Math.Max(0, initialCooldownMilliseconds);
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        var now = Stopwatch.GetTimestamp();
        // For example, with a 500 ms window, a second call with the same parameter 200 ms later
        // returns here. A different parameter, or a call after 500 ms, runs.
        if (_duplicateWindowMilliseconds > 0 &&
            _lastExecution is { } lastExecution &&
            Equals(_lastParameter, parameter) &&
            Stopwatch.GetElapsedTime(lastExecution, now).TotalMilliseconds <
            _duplicateWindowMilliseconds)
        {
            return;
        }

        // The timestamp is recorded before running, so a re-entrant call with the same parameter
        // during execution is also suppressed.
        if (_duplicateWindowMilliseconds > 0)
        {
            _lastParameter = parameter;
            _lastExecution = now;
        }

        try
        {
            _execute(parameter);
        }
        catch
        {
            // Clearing the timestamp on failure lets an immediate retry run instead of being
            // swallowed by the window.
            _lastExecution = null;
            throw;
        }
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
