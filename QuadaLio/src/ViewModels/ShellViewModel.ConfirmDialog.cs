namespace QuadaLio.ViewModels;

/// <summary>
/// The shell's shared confirm and alert dialog.
/// </summary>
public sealed partial class ShellViewModel
{
    /// <summary>
    /// Shows the dialog with a cancel button; the action runs only when the user confirms.
    /// </summary>
    private void ShowConfirmDialog(string title, string message, string confirmText, Func<Task> confirmAction)
    {
        _pendingConfirmAction = confirmAction;
        ConfirmDialogTitle = title ?? string.Empty;
        ConfirmDialogMessage = message ?? string.Empty;
        ConfirmDialogConfirmText = confirmText ?? string.Empty;
        IsConfirmDialogCancelVisible = true;
        IsConfirmDialogVisible = true;
    }

    /// <summary>
    /// Shows the dialog with only its confirm button, which just closes it.
    /// </summary>
    private void ShowAlertDialog(string title, string message, string confirmText)
    {
        _pendingConfirmAction = null;
        ConfirmDialogTitle = title ?? string.Empty;
        ConfirmDialogMessage = message ?? string.Empty;
        ConfirmDialogConfirmText = confirmText ?? string.Empty;
        IsConfirmDialogCancelVisible = false;
        IsConfirmDialogVisible = true;
    }

    /// <summary>
    /// Closes the dialog first, so a second click cannot run the action twice, then runs it.
    /// </summary>
    private async Task ConfirmDialogAsync()
    {
        var action = _pendingConfirmAction;
        _pendingConfirmAction = null;
        IsConfirmDialogVisible = false;
        if (action is null)
        {
            return;
        }

        try
        {
            await action();
        }
        catch (Exception exception)
        {
            _showToast(FormatExceptionMessage(exception));
        }
    }

    private void CancelConfirmDialog()
    {
        _pendingConfirmAction = null;
        IsConfirmDialogVisible = false;
    }
}
