/*
 * Lets the user drag a rectangle over a full-screen overlay with the left mouse button and returns
 * it to whoever opened the window. A press records `_selectionStart` and sets `_isSelecting`, and
 * these two fields connect the press, move and release handlers. Each pointer position is clamped
 * to `SelectionRoot` and then normalized, so a drag in any direction gives a positive size.
 * `UpdateSelectionVisual` redraws the dim mask, the frame and the size text. A release of at least
 * 8x8 closes the window with a `ScreenshotSelectionResult`, and Escape closes it with null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Layout;
using System;

namespace QuadaLio.Windows
{
    /// <summary>
    /// Result of a region selection; Selection is in the same coordinate space as ViewportSize.
    /// </summary>
    public sealed record ScreenshotSelectionResult(Rect Selection, Size ViewportSize);

    /// <summary>
    /// Full-screen overlay for picking a screenshot region with the mouse.
    /// </summary>
    public partial class ScreenshotSelectionWindow : Window
    {
        private Bitmap? _desktopBitmap;
        private Point _selectionStart;
        private bool _isSelecting;
        private bool _hasDialogResult;

        public ScreenshotSelectionWindow()
        {
            InitializeComponent();

            // On opening, an empty rectangle draws the whole viewport dimmed with no frame, and
            // activating and focusing the window lets the Escape key reach `OnSelectionKeyDown`.
            Opened += (_, _) =>
            {
                UpdateSelectionVisual(new Rect());
                base.Activate();
                Focus();
            };
            Closed += (_, _) => _desktopBitmap?.Dispose();
        }

        private void OnSelectionPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Other buttons are ignored, so they never start a drag.
            if (!e.GetCurrentPoint(SelectionRoot).Properties.IsLeftButtonPressed)
                return;

            _selectionStart = ClampToViewport(e.GetPosition(SelectionRoot));
            _isSelecting = true;
            // Capture keeps move and release events coming to `SelectionRoot` even when the cursor
            // leaves it, so the drag still ends cleanly.
            e.Pointer.Capture(SelectionRoot);
            UpdateSelectionVisual(new Rect(_selectionStart, _selectionStart));
            e.Handled = true;
        }

        private void OnSelectionPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!_isSelecting)
                return;

            var current = ClampToViewport(e.GetPosition(SelectionRoot));
            UpdateSelectionVisual(Normalize(_selectionStart, current));
            e.Handled = true;
        }

        private void OnSelectionPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!_isSelecting)
                return;

            _isSelecting = false;
            e.Pointer.Capture(null);

            var selection = Normalize(_selectionStart, ClampToViewport(e.GetPosition(SelectionRoot)));
            UpdateSelectionVisual(selection);
            // Smaller drags, such as a click or a 20x5 rectangle, keep the window open with the
            // frame shown, and the user can drag again.
            if (selection.Width >= 8 && selection.Height >= 8)
            {
                _hasDialogResult = true;
                Close(new ScreenshotSelectionResult(selection, SelectionRoot.Bounds.Size));
            }
            e.Handled = true;
        }

        private void OnSelectionKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;

            _hasDialogResult = true;
            Close(null);
            e.Handled = true;
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            _hasDialogResult = true;
            base.OnClosing(e);
        }

        /// <summary>
        /// Dims everything outside the selection and positions the selection frame and size badge.
        /// </summary>
        private void UpdateSelectionVisual(Rect selection)
        {
            var viewport = SelectionRoot.Bounds.Size;
            // Before layout, `Bounds` can still be zero, so the window's `Width` and `Height` are
            // used instead, each at least 1.
            if (viewport.Width <= 0 || viewport.Height <= 0)
                viewport = new Size(Math.Max(1, Width), Math.Max(1, Height));

            DimMask.Width = viewport.Width;
            DimMask.Height = viewport.Height;
            // `Exclude` cuts the selection out of the full-viewport rectangle, so only the
            // selected area is left undimmed.
            DimMask.Data = selection.Width > 0 && selection.Height > 0
                ? new CombinedGeometry(
                    GeometryCombineMode.Exclude,
                    new RectangleGeometry(new Rect(viewport)),
                    new RectangleGeometry(selection))
                : new RectangleGeometry(new Rect(viewport));

            var hasSelection = selection.Width > 0 && selection.Height > 0;
            SelectionBorder.IsVisible = hasSelection;
            if (!hasSelection)
                return;

            SelectionBorder.Width = selection.Width;
            SelectionBorder.Height = selection.Height;
            // The left margin and top alignment put the frame's top-left corner at the selection's
            // origin.
            SelectionBorder.Margin = new Thickness(selection.X, selection.Y, 0, 0);
            SelectionBorder.HorizontalAlignment = HorizontalAlignment.Left;
            SelectionBorder.VerticalAlignment = VerticalAlignment.Top;

            // When the selection starts less than 36 from the top, the badge moves down 5 instead
            // of up 31, because there is no room above it.
            SelectionSizeBadge.Margin = (selection.Y < 36)
                ? new Thickness(0, 5, 0, 0)
                : new Thickness(0, -31, 0, 0);

            // Sizes are rounded, so 120.4 by 80.6 shows as "120 x 81".
            SelectionSizeText.Text = $"{Math.Round(selection.Width)} x {Math.Round(selection.Height)}";
        }

        /// <summary>
        /// `Math.Max` keeps the upper bound at zero or more, because `Math.Clamp` throws when its
        /// minimum is larger than its maximum.
        /// </summary>
        private Point ClampToViewport(Point point)
            => new(
                Math.Clamp(point.X, 0, Math.Max(0, SelectionRoot.Bounds.Width)),
                Math.Clamp(point.Y, 0, Math.Max(0, SelectionRoot.Bounds.Height)));

        /// <summary>
        /// For example, start (50,40) and end (10,100) give `Rect(10,40,40,60)`.
        /// </summary>
        private static Rect Normalize(Point start, Point end)
        {
            var x = Math.Min(start.X, end.X);
            var y = Math.Min(start.Y, end.Y);
            return new Rect(x, y, Math.Abs(end.X - start.X), Math.Abs(end.Y - start.Y));
        }
    }
}
