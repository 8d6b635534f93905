/*
 * Handles input for the forward-bundle preview dialog. Overlay presses and the close button both
 * call CloseForwardBundlePreview when the DataContext is a ShellViewModel, and do nothing
 * otherwise. Presses on the dialog surface are swallowed. Left presses on a previewable message
 * item open a video or image viewer through MediaPreviewService.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ForwardBundlePreviewDialogView : UserControl
{
    public ForwardBundlePreviewDialogView()
    {
        InitializeComponent();
    }

    private void OnOverlayPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel shell)
        {
            shell.CloseForwardBundlePreview();
        }
    }

    private void OnDialogSurfacePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled stops it from bubbling to ancestor handlers, such as one that
        // would close the dialog.
        e.Handled = true;
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ShellViewModel shell)
        {
            shell.CloseForwardBundlePreview();
        }
    }

    private void OnPreviewMediaPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Stops unless the pressed control's item allows preview and has a non-blank URL.
        if (sender is not Control control ||
            control.DataContext is not ChatMessageItemViewModel item ||
            !item.CanPreviewMedia ||
            string.IsNullOrWhiteSpace(item.MediaPreviewUrl))
        {
            return;
        }

        // Right or middle presses are ignored and left unhandled.
        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        if (item.MessageType == ChatMessageTypeText.Video)
        {
            MediaPreviewService.OpenVideo(control, item.MediaPreviewUrl);
        }
        else
        {
            MediaPreviewService.OpenImage(control, item.MediaPreviewUrl);
        }

        e.Handled = true;
    }
}
