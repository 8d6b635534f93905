/*
 * Sizes the window from the current screen's working area in device-independent units, choosing
 * minimum and initial sizes by size bands. If no screen is found during construction, sizing is
 * retried and centered when the window opens. The window follows whichever host view model is its
 * data context, mirroring its badge count to the native badge service, reapplying the count on
 * activation and clearing it on close. A Ctrl+Alt+Shift+D shortcut opens a support debug dialog,
 * whose code can be pasted from the clipboard or decoded from a QR image.
 */
using System;
using System.IO;
using System.Linq;
using QuadaLio.Behaviors;
using QuadaLio.Controls;
using QuadaLio.Platform;
using QuadaLio.Media;
using QuadaLio.Shared;
using QuadaLio.ViewModels;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Platform.Storage;

namespace QuadaLio.Views;

public partial class MainWindow : Window
{
    private const string WindowIconResource = "avares://QuadaLio.Presentation/Assets/Brand/logo.png";
    private const double FallbackWindowWidth = 1040;
    private const double FallbackWindowHeight = 600;
    private const double CompactMinWidth = 760;
    private const double CompactMinHeight = 520;
    private const double ComfortableMinWidth = 920;
    private const double ComfortableMinHeight = 560;

    private AppHostViewModel? _hostViewModel;
    private int _lastBadgeCount;
    private bool _responsiveInitialSizeApplied;

    public MainWindow()
    {
        InitializeComponent();
        ApplyResponsiveInitialSize(centerWindow: false);
        TrySetWindowIcon();
        DataContextChanged += OnDataContextChanged;
        // Tunnel routing with handledEventsToo lets the window see the key before child controls,
        // even when a child marks it handled.
        AddHandler(KeyDownEvent, OnHiddenSupportDebugShortcut, RoutingStrategies.Tunnel, handledEventsToo: true);
        Activated += OnActivated;
        Opened += OnOpened;
        Closed += OnClosed;
    }

    private void ApplyResponsiveInitialSize(bool centerWindow)
    {
        var screen = Screens.ScreenFromWindow(this) ?? Screens.Primary;
        if (screen is null)
        {
            Width = FallbackWindowWidth;
            Height = FallbackWindowHeight;
            return;
        }

        // A scaling of zero or less is treated as 1, so the division below stays valid. Physical
        // pixels become DIPs; for example, 2880 px at scaling 2.0 gives 1440.
        var density = screen.Scaling <= 0 ? 1 : screen.Scaling;
        var workingArea = screen.WorkingArea;
        var workingWidth = Math.Max(1, workingArea.Width / density);
        var workingHeight = Math.Max(1, workingArea.Height / density);
        // MinWidth and MinHeight are set first because the width and height resolvers use them as
        // their floors.
        MinWidth = ResolveResponsiveMinimum(workingWidth, ComfortableMinWidth, CompactMinWidth);
        MinHeight = ResolveResponsiveMinimum(workingHeight, ComfortableMinHeight, CompactMinHeight);
        Width = ResolveResponsiveWidth(workingWidth, MinWidth);
        Height = ResolveResponsiveHeight(workingHeight, MinHeight);
        // The flag is set only when a screen was found, so OnOpened repeats the sizing only after
        // the fallback path ran.
        _responsiveInitialSizeApplied = true;

        if (centerWindow)
        {
            CenterOnScreen(screen, density);
        }
    }

    private void CenterOnScreen(Screen screen, double density)
    {
        var workingArea = screen.WorkingArea;
        // Width and Height are in DIPs, while WorkingArea and Position are in physical pixels, so
        // the size is scaled back before centering. When the window is larger than the working
        // area, Math.Max(0, ...) pins it to the area's top-left corner.
        var width = (int)Math.Ceiling(Width * density);
        var height = (int)Math.Ceiling(Height * density);
        var x = workingArea.X + Math.Max(0, (workingArea.Width - width) / 2);
        var y = workingArea.Y + Math.Max(0, (workingArea.Height - height) / 2);
        Position = new PixelPoint(x, y);
    }

    private static double ResolveResponsiveMinimum(
        double workingSize,
        double comfortableMinimum,
        double compactMinimum)
    {
        // Example: a working width of 1200 gives a display bound of 1168 and a target of min(920,
        // 760 + 160 × 0.65 = 864) = 864, so the result is 864. A width of 700 gives min(760, 668)
        // = 668. The bound never drops below 360.
        var displayConstrainedMinimum = Math.Max(360, workingSize - 32);
        var targetMinimum = workingSize switch
        {
            < 900 => compactMinimum,
            < 1400 => Math.Min(comfortableMinimum, compactMinimum + ((comfortableMinimum - compactMinimum) * 0.65)),
            _ => comfortableMinimum
        };
        return Math.Round(Math.Min(targetMinimum, displayConstrainedMinimum));
    }

    private static double ResolveResponsiveWidth(double workingWidth, double minWidth)
    {
        var ratio = workingWidth switch
        {
            < 1000 => 0.86,
            < 1400 => 0.74,
            < 1800 => 0.72,
            < 2600 => 0.68,
            _ => 0.50
        };
        var preferredMaximum = workingWidth switch
        {
            < 1400 => 1040d,
            < 1800 => 1220d,
            < 2600 => 1500d,
            _ => 1900d
        };
        // Example: a working width of 1440 with MinWidth 920 uses ratio 0.72 and cap min(1220,
        // 1368) = 1220, so 1036.8 is clamped and rounded to 1037.
        return ClampSize(workingWidth * ratio, minWidth, Math.Min(preferredMaximum, Math.Max(minWidth, workingWidth - 72)));
    }

    private static double ResolveResponsiveHeight(double workingHeight, double minHeight)
    {
        var ratio = workingHeight switch
        {
            < CompactMinWidth => 0.78,
            < 900 => 0.74,
            < 1200 => 0.74,
            < 1700 => 0.68,
            _ => 0.58
        };
        var preferredMaximum = workingHeight switch
        {
            < 900 => 600d,
            < 1200 => 780d,
            < 1700 => 980d,
            _ => 1320d
        };
        // Example: a working height of 860 gives MinHeight 520, ratio 0.74 (636.4) and cap
        // min(600, 788) = 600, so the height is 600.
        return ClampSize(workingHeight * ratio, minHeight, Math.Min(preferredMaximum, Math.Max(minHeight, workingHeight - 72)));
    }

    private static double ClampSize(double value, double min, double max)
    {
        // If max falls below min, min wins, so the result is never under the minimum.
        var normalizedMax = Math.Max(min, max);
        return Math.Round(Math.Min(Math.Max(value, min), normalizedMax));
    }

    private void TrySetWindowIcon()
    {
        try
        {
            using var stream = AssetLoader.Open(new Uri(WindowIconResource));
            Icon = new WindowIcon(stream);
        }
        catch (Exception ex)
        {
            // A load failure is only logged, and the window keeps its default icon.
            AppDebugLog.Exception("window.icon.load_failed", ex);
        }
    }

    private void OnDataContextChanged(object? sender, EventArgs e)
    {
        // The previous view model is detached first so its badge event stops reaching this window.
        // A data context that is not an AppHostViewModel leaves nothing subscribed.
        DetachHostViewModel();
        _hostViewModel = DataContext as AppHostViewModel;
        if (_hostViewModel is not null)
        {
            _hostViewModel.ApplicationBadgeChanged += OnApplicationBadgeChanged;
        }
    }

    private void OnApplicationBadgeChanged(object? sender, int badgeCount)
    {
        // The count is cached so OnActivated can reapply it after clearing transient badge state.
        _lastBadgeCount = badgeCount;
        NativeApplicationBadgeService.SetBadge(this, badgeCount);
    }

    private void OnActivated(object? sender, EventArgs e)
    {
        if (_hostViewModel is not null && _hostViewModel.CurrentPage is not StartupEndpointViewModel)
        {
            // The returned task is discarded and not awaited here.
            _ = _hostViewModel.Updates.OnActivatedAsync();
        }
        // Transient state is cleared on every activation, and only a positive cached count is set
        // again.
        NativeApplicationBadgeService.ClearTransientState(this);
        if (_lastBadgeCount > 0)
        {
            NativeApplicationBadgeService.SetBadge(this, _lastBadgeCount);
        }
    }

    private void OnOpened(object? sender, EventArgs e)
    {
        if (!_responsiveInitialSizeApplied)
        {
            ApplyResponsiveInitialSize(centerWindow: true);
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // The badge is reset to zero, and the handlers are removed so the closed window holds no
        // view model subscription.
        NativeApplicationBadgeService.SetBadge(this, 0);
        DetachHostViewModel();
        Opened -= OnOpened;
    }

    private void OnHiddenSupportDebugShortcut(object? sender, KeyEventArgs e)
    {
        // The shortcut is ignored while the updates UI is visible.
        if (_hostViewModel?.Updates.IsVisible == true)
        {
            return;
        }

        // The mask keeps only Control, Alt and Shift, so all three must be held. Other modifiers
        // do not block the shortcut.
        if (e.Key != Key.D || (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift))
            != (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Shift) || _hostViewModel is null)
        {
            return;
        }

        _hostViewModel.OpenSupportDebugDialog();
        e.Handled = true;
    }

    /// <summary>
    /// Because this is an async void handler, failures inside the try block are logged and shown as
    /// an input error on the view model rather than thrown.
    /// </summary>
    private async void OnPasteSupportDebugCodeClick(object? sender, RoutedEventArgs e)
    {
        if (_hostViewModel is null || Clipboard is null)
        {
            return;
        }

        try
        {
            var text = await Clipboard.TryGetTextAsync();
            // Null, empty or whitespace-only clipboard text produces an error message. Any other
            // text is passed to the view model unchanged.
            if (string.IsNullOrWhiteSpace(text))
            {
                _hostViewModel.SetSupportDebugInputError("剪贴板中没有调试二维码内容或一次性调试码");
                return;
            }

            _hostViewModel.SetSupportDebugCode(text);
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("support-debug.clipboard", ex);
            _hostViewModel.SetSupportDebugInputError("无法读取剪贴板，请手动填写一次性调试码");
        }
    }

    private async void OnImportSupportDebugQrClick(object? sender, RoutedEventArgs e)
    {
        if (_hostViewModel is null || StorageProvider is null)
        {
            return;
        }

        try
        {
            // The picker allows a single image file, filtered by the listed extensions.
            var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "选择后台生成的调试二维码",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("图片")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp"]
                    }
                ]
            });
            var file = files.FirstOrDefault();
            // Cancelling the picker returns no files, so it exits without an error.
            if (file is null)
            {
                return;
            }

            // The whole file is buffered in memory because the decoder takes a byte array.
            await using var source = await file.OpenReadAsync();
            await using var buffer = new MemoryStream();
            await source.CopyToAsync(buffer);
            var decodedText = await QrCodeImageDecoder.DecodeAsync(buffer.ToArray());
            if (string.IsNullOrWhiteSpace(decodedText))
            {
                _hostViewModel.SetSupportDebugInputError("图片中未识别到有效二维码");
                return;
            }

            _hostViewModel.SetSupportDebugCode(decodedText);
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("support-debug.qr-import", ex);
            _hostViewModel.SetSupportDebugInputError("二维码图片读取失败，请重新选择");
        }
    }

    /// <summary>
    /// Called on data-context changes and on close. Repeated calls are harmless because the field
    /// is nulled after unsubscribing.
    /// </summary>
    private void DetachHostViewModel()
    {
        if (_hostViewModel is null)
        {
            return;
        }

        _hostViewModel.ApplicationBadgeChanged -= OnApplicationBadgeChanged;
        _hostViewModel = null;
    }
}
