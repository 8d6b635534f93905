/*
 * Handles input for the forward-bundle preview dialog. Presses on the overlay and clicks on the
 * close button both call CloseForwardBundlePreview when the DataContext is a ShellViewModel.
 * Presses on the dialog surface are swallowed. Left presses on a previewable message item open a
 * video or image viewer through MediaPreviewService.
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
        // Handling the press here keeps it from bubbling up to ancestor handlers, such as one that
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
        // Returns early unless the sender's item allows preview and has a non-blank URL.
        if (sender is not Control control ||
            control.DataContext is not ChatMessageItemViewModel item ||
            !item.CanPreviewMedia ||
            string.IsNullOrWhiteSpace(item.MediaPreviewUrl))
        {
            return;
        }

        if (!e.GetCurrentPoint(control).Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Video items open the video viewer, and every other message type goes to the image
        // viewer.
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
