/*
 * Covers the owner window's client area with a snapshot of the owner and a mask that leaves a
 * rounded-rectangle hole around one message bubble. ShowFocus renders the owner into a bitmap,
 * places and sizes the window over the owner, builds the hole geometry, shows the window fully
 * transparent, and posts a fade-in. HideFocus stops hit testing, fades out and closes after a
 * short delay. A press on the overlay raises DismissRequested. The Closed handler detaches and
 * disposes the snapshot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using System;
using System.Threading.Tasks;

namespace QuadaLio.Controls;

public partial class MessageContextFocusWindow : Window
{
    private const double FocusPadding = 0;
    /// <summary>
    /// Owned by this window and disposed when it closes.
    /// </summary>
    private RenderTargetBitmap _backdrop;

    public event EventHandler DismissRequested;

    public MessageContextFocusWindow()
    {
        InitializeComponent();
        Closed += (_, _) =>
        {
            BackdropImage.Source = null;
            _backdrop?.Dispose();
            _backdrop = null;
        };
    }

    public void ShowFocus(
        Window owner,
        Point bubbleOwnerOrigin,
        Size bubbleSize,
        double cornerRadius,
        double topInset = 0,
        double? bottomInset = null)
    {
        // Keeps the top inset inside the client area; with a height of 600, an inset of 700
        // becomes 599.
        topInset = Math.Clamp(topInset, 0, Math.Max(0, owner.ClientSize.Height - 1));
        var ownerOrigin = owner.PointToScreen(new Point(0, 0));
        // At least 1, so the bitmap pixel size is never zero.
        var width = Math.Max(1, owner.ClientSize.Width);
        var height = Math.Max(1, owner.ClientSize.Height);
        try
        {
            // Rendered at 96 DPI, so pixel size equals the client size rounded up; 800.4 wide
            // gives 801 pixels.
            _backdrop = new RenderTargetBitmap(
                new PixelSize((int)Math.Ceiling(width), (int)Math.Ceiling(height)),
                new Vector(96, 96));
            _backdrop.Render(owner);
            BackdropImage.Source = _backdrop;
        }
        catch
        {
            _backdrop?.Dispose();
            _backdrop = null;
        }
        Position = ownerOrigin;
        Width = width;
        Height = height;
        OverlayCanvas.Width = width;
        OverlayCanvas.Height = height;
        var ownerRadius = cornerRadius;
        // The hole is clamped to the window, its top pushed down to the top inset and its bottom
        // pulled up to the bottom inset; a bubble at Y 50 with height 100 and top inset 80 gives a
        // hole from 80 to 150, 70 high.
        var left = Math.Clamp(bubbleOwnerOrigin.X - FocusPadding, 0, width);
        var top = Math.Clamp(Math.Max(bubbleOwnerOrigin.Y - FocusPadding, topInset), 0, height);
        var right = Math.Clamp(bubbleOwnerOrigin.X + bubbleSize.Width + FocusPadding, 0, width);
        var bottom = Math.Clamp(Math.Min(bubbleOwnerOrigin.Y + bubbleSize.Height + FocusPadding, bottomInset ?? height), 0, height);
        var rectangleWidth = Math.Max(0, right - left);
        var rectangleHeight = Math.Max(0, bottom - top);
        // The radius is at most half the shorter side; a 20-high hole with radius 16 gets radius
        // 10.
        var radius = Math.Clamp(ownerRadius, 0, Math.Min(rectangleWidth, rectangleHeight) / 2);
        MaskPath.Width = width;
        MaskPath.Height = height;
        MaskPath.Data = new CombinedGeometry(
            GeometryCombineMode.Exclude,
            new RectangleGeometry(new Rect(0, 0, width, height)),
            new RectangleGeometry(new Rect(left, top, rectangleWidth, rectangleHeight), radius, radius));
        BackdropImage.Width = width;
        BackdropImage.Height = height;
        BackdropImage.Clip = MaskPath.Data;
        // Starting at 0 and raising opacity in a posted Render-priority callback lets the opacity
        // transition run after the window first appears.
        OverlayCanvas.Opacity = 0;
        Show(owner);
        Dispatcher.UIThread.Post(() => OverlayCanvas.Opacity = 1, DispatcherPriority.Render);
    }

    public void HideFocus()
    {
        // Stops presses during the fade-out from raising DismissRequested again.
        IsHitTestVisible = false;
        OverlayCanvas.Opacity = 0;
        Dispatcher.UIThread.Post(async () =>
        {
            // 等待 OverlayCanvas 的 120 ms 透明度过渡完成后再销毁窗口。
            await Task.Delay(130);
            Close();
        }, DispatcherPriority.Background);
    }

    private void OnOverlayPointerPressed(object sender, PointerPressedEventArgs e)
    {
        // The dismiss closes this window before the press's release can reach it, so the press's
        // capture is let go here; left on the closed window, it would take the owner's next click.
        e.Pointer.Capture(null);
        DismissRequested?.Invoke(this, EventArgs.Empty);
        // Handled, so the press does not reach anything beneath the overlay.
        e.Handled = true;
    }
}
