/*
 * Code-behind that pages the wallet bills list as it scrolls. After loading, it finds the list's
 * inner ScrollViewer and listens to its scroll events. Whenever the view is scrolled within 120
 * units of the bottom, it asks the ShellViewModel for more bills. A flag stops a second request
 * while one is still awaited, and the listener is removed when the view leaves the visual tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;
using System;
using System.Linq;

namespace QuadaLio.Views;

public partial class WalletView : UserControl
{
    /// <summary>
    /// Holds the ScrollViewer whose ScrollChanged event is hooked; it is null when nothing is
    /// hooked.
    /// </summary>
    private ScrollViewer? _walletBillsScrollViewer;
    private bool _isWalletBillsPagingFromScroll;

    public WalletView()
    {
        InitializeComponent();
    }

    private void OnWalletBillsSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ListBox listBox && listBox.SelectedIndex >= 0)
        {
            // Clears every selection at once; the nested SelectionChanged this raises sees -1 and
            // stops.
            listBox.SelectedIndex = -1;
        }
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // Both loaded events try to attach; a second call for the same viewer returns early.
        AttachWalletBillsScrollViewer();
    }

    private void OnWalletBillsListLoaded(object? sender, RoutedEventArgs e)
    {
        AttachWalletBillsScrollViewer();
    }

    private void AttachWalletBillsScrollViewer()
    {
        var scrollViewer = WalletBillsListBox
            .GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();

        if (scrollViewer is null || ReferenceEquals(scrollViewer, _walletBillsScrollViewer))
        {
            return;
        }

        // Unhooks any earlier viewer first so a replaced template stops triggering loads.
        DetachWalletBillsScrollViewer();
        _walletBillsScrollViewer = scrollViewer;
        _walletBillsScrollViewer.ScrollChanged += OnWalletBillsScrollChanged;
    }

    private async void OnWalletBillsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer ||
            DataContext is not ShellViewModel viewModel ||
            !IsNearBottom(scrollViewer) ||
            _isWalletBillsPagingFromScroll)
        {
            return;
        }

        try
        {
            // Set before the await, so scroll events during the load return early.
            _isWalletBillsPagingFromScroll = true;
            await viewModel.LoadMoreWalletBillsAsync();
        }
        finally
        {
            _isWalletBillsPagingFromScroll = false;
        }
    }

    private static bool IsNearBottom(ScrollViewer scrollViewer)
    {
        // Example: extent 2000, viewport 600 and offset 1300 give 100, which counts as near the
        // bottom.
        return (scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y) < 120;
    }

    private void DetachWalletBillsScrollViewer()
    {
        if (_walletBillsScrollViewer is null)
        {
            return;
        }

        _walletBillsScrollViewer.ScrollChanged -= OnWalletBillsScrollChanged;
        _walletBillsScrollViewer = null;
    }

    private void OnWalletViewDetachedFromVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        DetachWalletBillsScrollViewer();
    }
}
