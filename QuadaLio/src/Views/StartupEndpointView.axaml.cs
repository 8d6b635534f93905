/*
 * Focuses the endpoint URL box each time the view joins the visual tree, placing the caret after
 * its text.
 */
using Avalonia.Controls;
using Avalonia.Threading;

namespace QuadaLio.Views;

public partial class StartupEndpointView : UserControl
{
    public StartupEndpointView()
    {
        InitializeComponent();
        AttachedToVisualTree += (_, _) => FocusEndpointBox();
    }

    private void FocusEndpointBox()
    {
        Dispatcher.UIThread.Post(() =>
        {
            // The task runs later, so the box may be hidden or detached by then; skip focusing.
            if (!StartupEndpointDialogUrlBox.IsEffectivelyVisible ||
                TopLevel.GetTopLevel(StartupEndpointDialogUrlBox) == null)
            {
                return;
            }

            StartupEndpointDialogUrlBox.Focus();
            // Null text counts as length 0, putting the caret at the start.
            var length = StartupEndpointDialogUrlBox.Text?.Length ?? 0;
            StartupEndpointDialogUrlBox.SelectionStart = length;
            StartupEndpointDialogUrlBox.SelectionEnd = length;
            StartupEndpointDialogUrlBox.CaretIndex = length;
        }, DispatcherPriority.Loaded);
    }
}
