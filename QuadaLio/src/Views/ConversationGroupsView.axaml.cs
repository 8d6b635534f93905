/*
 * Loads more session group conversations from the ShellViewModel when the scroll viewer nears its
 * bottom, never running two loads at once. The scroll handler is attached on load and removed on
 * detach. Pressing the dialog backdrop closes the dialog, but pressing its card does not.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class ConversationGroupsView : UserControl
{
    /// <summary>
    /// Scroll events keep firing during the await, so this stops a second load from starting.
    /// </summary>
    private bool _isLoadingMore;

    // Built and registered in code by BuildLayout.
    private ScrollViewer SessionGroupScrollViewer => this.FindControl<ScrollViewer>("SessionGroupScrollViewer")!;

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Removing first keeps a single subscription if this runs again.
        SessionGroupScrollViewer.ScrollChanged -= OnGroupScrollChanged;
        SessionGroupScrollViewer.ScrollChanged += OnGroupScrollChanged;
    }

    private async void OnGroupScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer viewer || DataContext is not ShellViewModel shell)
        {
            return;
        }

        // Example: extent 1000, viewport 400, offset 500 gives 100, which is within 140, so a load
        // starts.
        var distanceFromBottom = viewer.Extent.Height - viewer.Viewport.Height - viewer.Offset.Y;
        if (distanceFromBottom > 140 || _isLoadingMore)
        {
            return;
        }

        try
        {
            _isLoadingMore = true;
            await shell.LoadMoreSessionGroupConversationsAsync();
        }
        finally
        {
            // Reset in finally so that a failed load still allows later loads.
            _isLoadingMore = false;
        }
    }

    private void OnSessionGroupDialogOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses that bubbled up from child elements are ignored.
        if (!ReferenceEquals(e.Source, sender))
        {
            return;
        }

        if (DataContext is ShellViewModel shell)
        {
            shell.CloseSessionGroupDialogCommand.Execute(null);
            e.Handled = true;
        }
    }

    private void OnSessionGroupDialogCardPressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps it from reaching handlers further up the tree.
        e.Handled = true;
    }

    private void OnDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        SessionGroupScrollViewer.ScrollChanged -= OnGroupScrollChanged;
    }
}
