/*
 * Lets the user draw arrows and text labels over a captured image, then renders the annotated
 * surface to a PNG and closes as a dialog with a bool result. A left press on the annotation
 * canvas either starts a press-move-release arrow drag or places the text box contents as a label,
 * depending on the selected tool. The selected tool and color are shared fields that later
 * annotations read when they are built. Finished annotations are kept in creation order so undo
 * removes the newest. A generation counter cancels queued text-box focus requests when the tool
 * changes or the window closes.
 */
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using QuadaLio.Localization;

namespace QuadaLio.Windows;

public partial class ScreenshotEditorWindow : Window
{
    /// <summary>
    /// Decides what a left press on the canvas does: Arrow starts a drag, Text places a label.
    /// </summary>
    private enum EditorTool
    {
        Arrow,
        Text
    }

    /// <summary>
    /// Set only by the path constructor; confirm needs it to size the render.
    /// </summary>
    private Bitmap? _sourceBitmap;
    private EditorTool _selectedTool = EditorTool.Arrow;
    /// <summary>
    /// Same color as the red button, so red is current before any color click.
    /// </summary>
    private Color _selectedColor = Color.Parse("#FF3B30");
    private Point _arrowStart;
    /// <summary>
    /// The arrow being dragged; it is already on the canvas but joins _annotations only on release.
    /// </summary>
    private Canvas? _activeArrow;
    private bool _isDrawingArrow;
    /// <summary>
    /// Set once by CompleteDialog so Close runs only once and queued focus posts stop acting.
    /// </summary>
    private bool _hasDialogResult;
    private bool _isSaving;
    /// <summary>
    /// Bumped by every queue or invalidate; a posted focus runs only if no bump happened after it
    /// was queued.
    /// </summary>
    private int _annotationFocusGeneration;
    /// <summary>
    /// Finished annotations in creation order; undo pops the last one, and the in-progress arrow is
    /// never here.
    /// </summary>
    private readonly List<Control> _annotations = new();

    public string? OutputFilePath { get; private set; }

    public ScreenshotEditorWindow()
    {
        InitializeComponent();
        // Invalidating first stops a queued Focus from reaching the closed window before the
        // bitmap is released.
        Closed += (_, _) =>
        {
            InvalidateAnnotationFocus();
            _sourceBitmap?.Dispose();
        };
    }

    /// <summary>
    /// Opens the capture at imagePath for editing; the surface takes the image's pixel size, so
    /// the saved output keeps the capture's resolution.
    /// </summary>
    public ScreenshotEditorWindow(string imagePath) : this()
    {
        _sourceBitmap = new Bitmap(imagePath);
        ScreenshotImage.Source = _sourceBitmap;
        EditorSurface.Width = _sourceBitmap.PixelSize.Width;
        EditorSurface.Height = _sourceBitmap.PixelSize.Height;
    }

    private void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            return;

        // Presses on buttons or text boxes go to those controls instead of starting a window drag.
        if (IsInsideInteractiveControl(e.Source))
            return;

        BeginMoveDrag(e);
    }

    private void OnArrowToolClicked(object? sender, RoutedEventArgs e) => SelectTool(EditorTool.Arrow);

    private void OnTextToolClicked(object? sender, RoutedEventArgs e)
    {
        SelectTool(EditorTool.Text);
        // Focus is posted rather than immediate, so the box that SelectTool just made visible is
        // checked and focused on a later dispatcher pass.
        QueueAnnotationFocus();
    }

    private void SelectTool(EditorTool tool)
    {
        _selectedTool = tool;
        // Leaving Text cancels any pending focus, so it cannot land on the box that is about to be
        // hidden.
        if (tool != EditorTool.Text)
        {
            InvalidateAnnotationFocus();
        }
        SetSelectedClass(ArrowToolButton, tool == EditorTool.Arrow);
        SetSelectedClass(TextToolButton, tool == EditorTool.Text);
        AnnotationTextBox.IsVisible = tool == EditorTool.Text;
        AnnotationCanvas.Cursor = tool == EditorTool.Arrow
            ? new Cursor(StandardCursorType.Cross)
            : new Cursor(StandardCursorType.Ibeam);
    }

    private void OnRedColorClicked(object? sender, RoutedEventArgs e) =>
        SelectColor(Color.Parse("#FF3B30"), RedColorButton);

    private void OnYellowColorClicked(object? sender, RoutedEventArgs e) =>
        SelectColor(Color.Parse("#FFD60A"), YellowColorButton);

    private void OnBlueColorClicked(object? sender, RoutedEventArgs e) =>
        SelectColor(Color.Parse("#2D8CFF"), BlueColorButton);

    private void OnWhiteColorClicked(object? sender, RoutedEventArgs e) =>
        SelectColor(Colors.White, WhiteColorButton);

    private void SelectColor(Color color, Button selectedButton)
    {
        _selectedColor = color;
        // Afterwards exactly one of the four buttons has the selected class.
        foreach (var button in new[] { RedColorButton, YellowColorButton, BlueColorButton, WhiteColorButton })
            SetSelectedClass(button, button == selectedButton);
    }

    private void OnCanvasPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(AnnotationCanvas).Properties.IsLeftButtonPressed)
            return;

        // Clamped so arrows and labels start inside the canvas bounds.
        var point = ClampToCanvas(e.GetPosition(AnnotationCanvas));
        if (_selectedTool == EditorTool.Text)
        {
            AddTextAnnotation(point);
            e.Handled = true;
            return;
        }

        _arrowStart = point;
        _isDrawingArrow = true;
        // Starts as a zero-length arrow at the press point; moves then reshape it.
        _activeArrow = CreateArrowControl(point, point);
        AnnotationCanvas.Children.Add(_activeArrow);
        // Capture keeps move and release events coming to the canvas when the cursor leaves it
        // mid-drag.
        e.Pointer.Capture(AnnotationCanvas);
        e.Handled = true;
    }

    private void OnCanvasPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isDrawingArrow || _activeArrow == null)
            return;

        UpdateArrowControl(_activeArrow, _arrowStart, ClampToCanvas(e.GetPosition(AnnotationCanvas)));
        e.Handled = true;
    }

    private void OnCanvasPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isDrawingArrow || _activeArrow == null)
            return;

        _isDrawingArrow = false;
        e.Pointer.Capture(null);
        var end = ClampToCanvas(e.GetPosition(AnnotationCanvas));
        UpdateArrowControl(_activeArrow, _arrowStart, end);
        // Drags shorter than 12 units, such as a plain click, are dropped rather than kept as tiny
        // arrows.
        if (Distance(_arrowStart, end) < 12)
        {
            AnnotationCanvas.Children.Remove(_activeArrow);
        }
        else
        {
            _annotations.Add(_activeArrow);
        }

        _activeArrow = null;
        e.Handled = true;
    }

    private Canvas CreateArrowControl(Point start, Point end)
    {
        // Each arrow gets its own full-size overlay so undo removes line and head together; hit
        // testing is off so presses still reach AnnotationCanvas.
        var canvas = new Canvas
        {
            Width = AnnotationCanvas.Width,
            Height = AnnotationCanvas.Height,
            IsHitTestVisible = false
        };
        UpdateArrowControl(canvas, start, end);
        return canvas;
    }

    private void UpdateArrowControl(Canvas canvas, Point start, Point end)
    {
        // Rebuilt from scratch on every move, using the color current at that moment.
        canvas.Children.Clear();
        var brush = new SolidColorBrush(_selectedColor);
        // Thickness scales with the larger image side: 1920 gives about 3.1, raised to 4, and 5580
        // or more gives 9. Head length is 4.2 times that, clamped to 18..38, so 4 gives 16.8 → 18.
        var thickness = Math.Clamp(Math.Max(EditorSurface.Width, EditorSurface.Height) / 620, 4, 9);
        var headLength = Math.Clamp(thickness * 4.2, 18, 38);
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = start,
            EndPoint = end,
            Stroke = brush,
            StrokeThickness = thickness,
            StrokeLineCap = PenLineCap.Round
        });

        var direction = end - start;
        // The floor of 1 avoids dividing by zero on a zero-length drag; the unit vector is then
        // (0,0) and the head collapses onto the end point.
        var length = Math.Max(1, Math.Sqrt(direction.X * direction.X + direction.Y * direction.Y));
        var unit = new Vector(direction.X / length, direction.Y / length);
        var normal = new Vector(-unit.Y, unit.X);
        // Triangle with its tip at end and its base headLength back along the line; each side
        // spreads 0.48 of headLength, so an 18 head has a base about 17.3 wide.
        var baseCenter = end - unit * headLength;
        var p1 = baseCenter + normal * (headLength * 0.48);
        var p2 = baseCenter - normal * (headLength * 0.48);

        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(end, true);
            context.LineTo(p1);
            context.LineTo(p2);
            context.EndFigure(true);
        }

        canvas.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = geometry,
            Fill = brush
        });
    }

    private void AddTextAnnotation(Point point)
    {
        // Blank text adds nothing and only refocuses the box so the user can type.
        var text = AnnotationTextBox.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(text))
        {
            QueueAnnotationFocus();
            return;
        }

        // Larger side / 55, clamped to 26..58: 1920 gives about 34.9, and 1280 gives 23.3, raised
        // to 26.
        var fontSize = Math.Clamp(Math.Max(EditorSurface.Width, EditorSurface.Height) / 55, 26, 58);
        var textBlock = new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(_selectedColor),
            FontSize = fontSize,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = Math.Max(220, EditorSurface.Width * 0.58)
        };
        // Padding and corner radius scale with the font, so labels look alike at any capture size.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.Parse("#A8111318")),
            Padding = new Thickness(fontSize * 0.25, fontSize * 0.08),
            CornerRadius = new CornerRadius(Math.Max(5, fontSize * 0.18)),
            Child = textBlock,
            IsHitTestVisible = false
        };
        // Left is kept at least 120 from the right edge and top one and a half font sizes from the
        // bottom; Math.Max(0, …) keeps the clamp range valid on images smaller than that.
        Canvas.SetLeft(border, Math.Clamp(point.X, 0, Math.Max(0, EditorSurface.Width - 120)));
        Canvas.SetTop(border, Math.Clamp(point.Y, 0, Math.Max(0, EditorSurface.Height - fontSize * 1.5)));
        AnnotationCanvas.Children.Add(border);
        _annotations.Add(border);
        // Cleared so each typed text is placed only once.
        AnnotationTextBox.Text = string.Empty;
    }

    private void OnUndoClicked(object? sender, RoutedEventArgs e)
    {
        if (_annotations.Count == 0)
            return;
        // Only finished annotations are undone; an arrow still being dragged is unaffected.
        var annotation = _annotations[^1];
        _annotations.RemoveAt(_annotations.Count - 1);
        AnnotationCanvas.Children.Remove(annotation);
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e)
    {
        // Also drops the in-progress arrow and resets drag state, so its pending release is
        // ignored.
        AnnotationCanvas.Children.Clear();
        _annotations.Clear();
        _activeArrow = null;
        _isDrawingArrow = false;
    }

    private void OnCancelClicked(object? sender, RoutedEventArgs e) => CompleteDialog(false);

    private async void OnConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // Together with the disabled button, stops repeated clicks from starting overlapping
        // saves.
        if (_isSaving)
            return;

        _isSaving = true;
        ConfirmButton.IsEnabled = false;
        try
        {
            if (string.IsNullOrWhiteSpace(OutputFilePath))
            {
                var tempDir = Path.Combine(Path.GetTempPath(), "IMPC", "screenshots");
                Directory.CreateDirectory(tempDir);
                OutputFilePath = Path.Combine(
                    tempDir,
                    $"screenshot-edited-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png");
            }

            // RenderTargetBitmap at the source pixel size and 96 DPI maps one surface unit to one
            // pixel, matching the surface sizing in the path constructor.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                using var output = new RenderTargetBitmap(_sourceBitmap!.PixelSize, new Vector(96, 96));
                output.Render(EditorSurface);
                output.Save(OutputFilePath);
            }, DispatcherPriority.Render);

            // Reports true only if the file exists and is larger than 32 bytes; otherwise the
            // dialog closes with false.
            CompleteDialog(File.Exists(OutputFilePath) && new FileInfo(OutputFilePath).Length > 32);
        }
        catch
        {
            ConfirmButton.IsEnabled = true;
            _isSaving = false;
        }
    }

    private void OnEditorKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            CompleteDialog(false);
            e.Handled = true;
            return;
        }

        // Control+Z or Meta+Z runs the same undo as the button.
        if (e.Key == Key.Z && (e.KeyModifiers.HasFlag(KeyModifiers.Control) ||
                               e.KeyModifiers.HasFlag(KeyModifiers.Meta)))
        {
            OnUndoClicked(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void CompleteDialog(bool result)
    {
        // Escape, Cancel and Confirm can all reach here; the guard keeps Close to a single call.
        if (_hasDialogResult)
            return;
        _hasDialogResult = true;
        InvalidateAnnotationFocus();
        Close(result);
    }

    private void QueueAnnotationFocus()
    {
        // The captured value is compared inside the post; any later queue or invalidate makes it
        // stale.
        var generation = ++_annotationFocusGeneration;
        Dispatcher.UIThread.Post(() =>
        {
            // Skips focusing if newer requests exist, the dialog has finished, the box is hidden,
            // or it is no longer in a window.
            if (generation != _annotationFocusGeneration ||
                _hasDialogResult ||
                !AnnotationTextBox.IsEffectivelyVisible ||
                TopLevel.GetTopLevel(AnnotationTextBox) == null)
            {
                return;
            }

            AnnotationTextBox.Focus();
        }, DispatcherPriority.Input);
    }

    private void InvalidateAnnotationFocus()
    {
        // unchecked lets the counter wrap instead of throwing if checked arithmetic is enabled.
        unchecked
        {
            _annotationFocusGeneration++;
        }
    }

    /// <summary>
    /// Math.Max keeps the upper bound from dropping below zero, so Math.Clamp never gets an
    /// inverted range.
    /// </summary>
    private Point ClampToCanvas(Point point) =>
        new(Math.Clamp(point.X, 0, Math.Max(0, AnnotationCanvas.Width)),
            Math.Clamp(point.Y, 0, Math.Max(0, AnnotationCanvas.Height)));

    private static double Distance(Point first, Point second)
    {
        var value = second - first;
        return Math.Sqrt(value.X * value.X + value.Y * value.Y);
    }

    private static void SetSelectedClass(Control control, bool selected)
    {
        if (selected)
            control.Classes.Add("selected");
        else
            control.Classes.Remove("selected");
    }

    private static bool IsInsideInteractiveControl(object? source)
    {
        // Walks up the visual ancestors from the event source, so a press on a button's inner
        // content still counts as that button.
        for (var visual = source as Visual; visual != null; visual = visual.GetVisualParent())
        {
            if (visual is Button or TextBox)
                return true;
        }

        return false;
    }
}
