/*
 * Code-behind for a view that pages three lists as the user scrolls near their bottoms, and lets a
 * horizontally overflowing price strip be scrolled by the mouse wheel or by a left-button drag.
 * The shop and mine scroll viewers are subscribed in the constructor. The bills list's inner
 * ScrollViewer can only be found after its ListBox has loaded. Each near-bottom scroll asks a
 * ShellViewModel DataContext for more items, with a per-list flag blocking overlapping loads.
 * Wheel input runs a cancellable eased animation, and a press cancels it before drag tracking
 * starts. Detaching from the visual tree removes every subscription and stops the animation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuadaLio.ViewModels;

namespace QuadaLio.Views;

public partial class PrettyNumberView : UserControl
{
    /// <summary>
    /// Each paging flag is set while that list's load is awaited, so repeated ScrollChanged events
    /// near the bottom do not start a second load of the same list; the three lists page
    /// independently.
    /// </summary>
    private bool _isShopPaging;
    private bool _isMinePaging;
    private bool _isBillsPaging;
    /// <summary>
    /// The drag is pending after a left press and dragging once the pointer has moved 4 pixels and
    /// capture is taken. _didBuyPriceDrag records that movement happened so the release can be
    /// marked handled.
    /// </summary>
    private bool _isBuyPriceDragPending;
    private bool _isBuyPriceDragging;
    private bool _didBuyPriceDrag;
    /// <summary>
    /// The drag offset is computed from these press-time values, not added up move by move.
    /// </summary>
    private double _buyPriceDragStartOffset;
    private Avalonia.Point _buyPriceDragStartPoint;
    private CancellationTokenSource? _buyPriceScrollAnimationCts;
    /// <summary>
    /// Null until the bills ListBox has loaded, and set back to null on detach.
    /// </summary>
    private ScrollViewer? _prettyNumberBillsScrollViewer;

    public PrettyNumberView()
    {
        InitializeComponent();
        PrettyNumberShopScrollViewer.ScrollChanged += OnShopScrollChanged;
        PrettyNumberMineScrollViewer.ScrollChanged += OnMineScrollChanged;
        PrettyNumberBillsListBox.Loaded += OnPrettyNumberBillsListBoxLoaded;
        // Tunnel routing with handledEventsToo lets the strip see presses and moves before its
        // children do, even when a child marks them handled.
        PrettyNumberBuyPriceScrollViewer.AddHandler(PointerPressedEvent, OnBuyPricePointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        PrettyNumberBuyPriceScrollViewer.AddHandler(PointerMovedEvent, OnBuyPricePointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        PrettyNumberBuyPriceScrollViewer.AddHandler(PointerReleasedEvent, OnBuyPricePointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        PrettyNumberBuyPriceScrollViewer.PointerCaptureLost += OnBuyPricePointerCaptureLost;
        DetachedFromVisualTree += (_, _) => DetachScrollViewers();
    }

    private void OnPrettyNumberBillsListBoxLoaded(object? sender, RoutedEventArgs e)
    {
        AttachPrettyNumberBillsScrollViewer();
    }

    private void AttachPrettyNumberBillsScrollViewer()
    {
        // The first ScrollViewer descendant of the ListBox template is looked up here, because it
        // is only realized by the time Loaded fires.
        var scrollViewer = PrettyNumberBillsListBox.GetVisualDescendants()
            .OfType<ScrollViewer>()
            .FirstOrDefault();
        // Loaded can fire again. The same instance is skipped to avoid subscribing twice, and a
        // different instance replaces the old one after the old one is unsubscribed.
        if (scrollViewer is null || ReferenceEquals(scrollViewer, _prettyNumberBillsScrollViewer))
        {
            return;
        }

        if (_prettyNumberBillsScrollViewer is not null)
        {
            _prettyNumberBillsScrollViewer.ScrollChanged -= OnBillsScrollChanged;
        }

        _prettyNumberBillsScrollViewer = scrollViewer;
        _prettyNumberBillsScrollViewer.ScrollChanged += OnBillsScrollChanged;
    }

    private async void OnShopScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Loads only when a ShellViewModel is bound, no shop load is in flight, and the viewer is
        // within 180 pixels of its bottom.
        if (sender is not ScrollViewer scrollViewer || DataContext is not ShellViewModel viewModel || _isShopPaging || !IsNearBottom(scrollViewer))
        {
            return;
        }

        try
        {
            _isShopPaging = true;
            await viewModel.LoadMorePrettyNumberShopAsync();
        }
        finally
        {
            // Cleared in finally, so a failed load does not block later paging, although the
            // exception still leaves this async void handler.
            _isShopPaging = false;
        }
    }

    private async void OnMineScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Same guard and flag pattern as the shop list, for the mine list.
        if (sender is not ScrollViewer scrollViewer || DataContext is not ShellViewModel viewModel || _isMinePaging || !IsNearBottom(scrollViewer))
        {
            return;
        }

        try
        {
            _isMinePaging = true;
            await viewModel.LoadMorePrettyNumberMineAsync();
        }
        finally
        {
            _isMinePaging = false;
        }
    }

    private async void OnBillsScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Same pattern again, for the bills list's inner ScrollViewer.
        if (sender is not ScrollViewer scrollViewer || DataContext is not ShellViewModel viewModel || _isBillsPaging || !IsNearBottom(scrollViewer))
        {
            return;
        }

        try
        {
            _isBillsPaging = true;
            await viewModel.LoadMorePrettyNumberBillsAsync();
        }
        finally
        {
            _isBillsPaging = false;
        }
    }

    private void OnBuyOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        // A backdrop press closes the buy dialog only when the command allows it.
        if (DataContext is ShellViewModel viewModel && viewModel.ClosePrettyNumberBuyDialogCommand.CanExecute(null))
        {
            viewModel.ClosePrettyNumberBuyDialogCommand.Execute(null);
        }
    }

    private void OnDialogOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel && viewModel.ClosePrettyNumberRenewDialogCommand.CanExecute(null))
        {
            viewModel.ClosePrettyNumberRenewDialogCommand.Execute(null);
        }
    }

    private void OnPayOverlayPressed(object? sender, PointerPressedEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel && viewModel.ClosePrettyNumberPayDialogCommand.CanExecute(null))
        {
            viewModel.ClosePrettyNumberPayDialogCommand.Execute(null);
        }
    }

    private void OnDialogSurfacePressed(object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled keeps it from reaching bubbling handlers on ancestors that do
        // not listen for handled events.
        e.Handled = true;
    }

    private async void OnBuyPriceWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var maxOffset = GetHorizontalMaxOffset(scrollViewer);
        if (maxOffset <= 0)
        {
            return;
        }

        // The axis with the larger magnitude wins, so a plain vertical wheel scrolls the strip
        // sideways. The sign is flipped so a Delta.Y of -1 gives +1 and moves right.
        var scrollDelta = Math.Abs(e.Delta.X) > Math.Abs(e.Delta.Y)
            ? -e.Delta.X
            : -e.Delta.Y;

        if (Math.Abs(scrollDelta) < 0.01)
        {
            return;
        }

        e.Handled = true;
        // One wheel unit is 108 pixels, clamped to the scroll range: offset 300, max 350 and delta
        // 1 give 408, clamped to 350.
        var targetOffset = Clamp(scrollViewer.Offset.X + scrollDelta * 108d, 0, maxOffset);
        // Cancellation by a newer wheel event or a press is expected and ignored.
        try
        {
            await AnimateBuyPriceScrollAsync(scrollViewer, targetOffset);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void OnBuyPricePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer || !HasHorizontalOverflow(scrollViewer))
        {
            return;
        }

        var pointerPoint = e.GetCurrentPoint(scrollViewer);
        if (!pointerPoint.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Only the start state is recorded here; the drag begins after movement passes the
        // threshold, so a plain click still reaches the items.
        CancelBuyPriceScrollAnimation();
        _isBuyPriceDragPending = true;
        _isBuyPriceDragging = false;
        _didBuyPriceDrag = false;
        _buyPriceDragStartPoint = pointerPoint.Position;
        _buyPriceDragStartOffset = scrollViewer.Offset.X;
    }

    private void OnBuyPricePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isBuyPriceDragPending && !_isBuyPriceDragging)
        {
            return;
        }

        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var currentPoint = e.GetCurrentPoint(scrollViewer);
        // The button is no longer down, so the release was missed. State is reset, and capture is
        // left alone because it may never have been taken.
        if (!currentPoint.Properties.IsLeftButtonPressed)
        {
            EndBuyPriceDrag(e.Pointer, releaseCapture: false);
            return;
        }

        var deltaX = currentPoint.Position.X - _buyPriceDragStartPoint.X;
        // Moves under 4 pixels before any drag count as a possible click. Once a drag has started,
        // small deltas still scroll, such as moving back to the start.
        if (Math.Abs(deltaX) < 4 && !_didBuyPriceDrag)
        {
            return;
        }

        if (!_isBuyPriceDragging)
        {
            _isBuyPriceDragging = true;
            // Capture keeps moves and the release coming to the strip after the pointer leaves it.
            e.Pointer.Capture(scrollViewer);
        }

        _didBuyPriceDrag = true;
        var maxOffset = GetHorizontalMaxOffset(scrollViewer);
        // The content follows the pointer: dragging 50 pixels right from offset 200 gives offset
        // 150, clamped to the range.
        scrollViewer.Offset = new Avalonia.Vector(Clamp(_buyPriceDragStartOffset - deltaX, 0, maxOffset), scrollViewer.Offset.Y);
        e.Handled = true;
    }

    private void OnBuyPricePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isBuyPriceDragPending && !_isBuyPriceDragging)
        {
            return;
        }

        // A release after real movement is marked handled, so the child under the pointer does not
        // treat the drag as a click.
        var wasDragging = _didBuyPriceDrag;
        EndBuyPriceDrag(e.Pointer, releaseCapture: _isBuyPriceDragging);

        if (wasDragging)
        {
            e.Handled = true;
        }
    }

    private void OnBuyPricePointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        _isBuyPriceDragPending = false;
        _isBuyPriceDragging = false;
        _didBuyPriceDrag = false;
    }

    private async Task AnimateBuyPriceScrollAsync(ScrollViewer scrollViewer, double targetOffset)
    {
        // A new animation always cancels the previous one first, so only one loop writes the
        // offset at a time.
        CancelBuyPriceScrollAnimation();
        _buyPriceScrollAnimationCts = new CancellationTokenSource();
        var cancellationToken = _buyPriceScrollAnimationCts.Token;
        var startOffset = scrollViewer.Offset.X;
        var distance = targetOffset - startOffset;
        // Moves under half a pixel skip the animation; the new token source stays stored until the
        // next cancel.
        if (Math.Abs(distance) < 0.5)
        {
            return;
        }

        const int frameCount = 14;
        for (var frame = 1; frame <= frameCount; frame++)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var t = frame / (double)frameCount;
            // Ease-out cubic: at t = 0.5 eased is 1 - 0.125 = 0.875, so most of the distance is
            // covered early.
            var eased = 1 - Math.Pow(1 - t, 3);
            scrollViewer.Offset = new Avalonia.Vector(startOffset + distance * eased, scrollViewer.Offset.Y);
            // Cancelling during the delay throws OperationCanceledException to the wheel handler.
            // ConfigureAwait(true) resumes on the UI context, where Offset is set.
            await Task.Delay(11, cancellationToken).ConfigureAwait(true);
        }

        if (!cancellationToken.IsCancellationRequested)
        {
            // A final snap lands exactly on the target despite floating-point steps.
            scrollViewer.Offset = new Avalonia.Vector(targetOffset, scrollViewer.Offset.Y);
        }
    }

    private static bool IsNearBottom(ScrollViewer scrollViewer)
    {
        // Extent 2000, viewport 600 and offset 1250 leave 150 pixels below, so this returns true.
        return scrollViewer.Extent.Height - scrollViewer.Viewport.Height - scrollViewer.Offset.Y < 180;
    }

    private static bool HasHorizontalOverflow(ScrollViewer scrollViewer)
    {
        return GetHorizontalMaxOffset(scrollViewer) > 0;
    }

    private static double GetHorizontalMaxOffset(ScrollViewer scrollViewer)
    {
        // Never negative: content narrower than the viewport gives 0, which turns off wheel and
        // drag handling.
        return Math.Max(0, scrollViewer.Extent.Width - scrollViewer.Viewport.Width);
    }

    private static double Clamp(double value, double min, double max)
    {
        // Max then Min; callers always pass a max of at least 0 here.
        return Math.Min(Math.Max(value, min), max);
    }

    private void EndBuyPriceDrag(IPointer pointer, bool releaseCapture)
    {
        _isBuyPriceDragPending = false;
        _isBuyPriceDragging = false;
        // Capture is released only when the move handler took it.
        if (releaseCapture)
        {
            pointer.Capture(null);
        }
    }

    private void CancelBuyPriceScrollAnimation()
    {
        _buyPriceScrollAnimationCts?.Cancel();
        // The running loop holds its own copy of the now-cancelled token, so it stops at its next
        // check or delay.
        _buyPriceScrollAnimationCts?.Dispose();
        _buyPriceScrollAnimationCts = null;
    }

    private void DetachScrollViewers()
    {
        // Mirrors every subscription made in the constructor and in
        // AttachPrettyNumberBillsScrollViewer.
        CancelBuyPriceScrollAnimation();
        PrettyNumberBuyPriceScrollViewer.RemoveHandler(PointerPressedEvent, OnBuyPricePointerPressed);
        PrettyNumberBuyPriceScrollViewer.RemoveHandler(PointerMovedEvent, OnBuyPricePointerMoved);
        PrettyNumberBuyPriceScrollViewer.RemoveHandler(PointerReleasedEvent, OnBuyPricePointerReleased);
        PrettyNumberBuyPriceScrollViewer.PointerCaptureLost -= OnBuyPricePointerCaptureLost;
        PrettyNumberShopScrollViewer.ScrollChanged -= OnShopScrollChanged;
        PrettyNumberMineScrollViewer.ScrollChanged -= OnMineScrollChanged;
        PrettyNumberBillsListBox.Loaded -= OnPrettyNumberBillsListBoxLoaded;
        if (_prettyNumberBillsScrollViewer is not null)
        {
            _prettyNumberBillsScrollViewer.ScrollChanged -= OnBillsScrollChanged;
            _prettyNumberBillsScrollViewer = null;
        }
    }
}
