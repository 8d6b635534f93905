/*
 * Loads more candidate group members as the user scrolls this drawer's list near its bottom, by
 * asking the ShellViewModel in the DataContext; a flag stops a new load from starting while one is
 * still awaited.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;
using System.Linq;

namespace QuadaLio.Views;

public partial class AddGroupMembersDrawerView : UserControl
{
    private bool _isLoadingNextPage;

    public AddGroupMembersDrawerView()
    {
        InitializeComponent();

        // With handledEventsToo set, scroll changes bubbling up from the list's inner ScrollViewer
        // still reach the handler even after being marked handled.
        AddGroupMembersListBox.AddHandler(
            ScrollViewer.ScrollChangedEvent,
            OnAddGroupMembersScrollChanged,
            RoutingStrategies.Bubble,
            handledEventsToo: true);
    }

    private async void OnAddGroupMembersScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (e.Source is not ScrollViewer scrollViewer)
        {
            // Otherwise the first ScrollViewer in the list's visual tree is used.
            scrollViewer = AddGroupMembersListBox
                .GetVisualDescendants()
                .OfType<ScrollViewer>()
                .FirstOrDefault();
        }

        if (_isLoadingNextPage ||
            scrollViewer is null ||
            DataContext is not ShellViewModel viewModel ||
            !IsNearBottom(scrollViewer))
        {
            return;
        }

        try
        {
            _isLoadingNextPage = true;
            await viewModel.LoadMoreAddGroupMembersAsync();
        }
        finally
        {
            // Cleared even if loading throws, so later scrolls can trigger again.
            _isLoadingNextPage = false;
        }
    }

    private static bool IsNearBottom(ScrollViewer scrollViewer)
    {
        const double threshold = 180d;
        // Example: extent 1000, viewport 400, offset 450 leaves 150 below the view, under 180, so
        // it counts as near the bottom.
        return scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y < threshold;
    }
}
