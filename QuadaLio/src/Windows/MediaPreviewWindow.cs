/*
 * Shows one image or one video in its own window, picking the path by preview kind once the window
 * has opened. Images are loaded as bytes from the disk cache, an avares asset, a local path or a
 * download. They are then shown either as a looping animated GIF or as a still bitmap, with wheel
 * and toolbar zoom, drag-panning when the image overflows the viewport, and a left click on the
 * canvas to close. Video plays in an embedded web view driven by script calls on Windows, and
 * through LibVLC elsewhere; the play, pause and seek handlers route to whichever backend exists.
 * Shared flags for dragging, seeking, playing and ended keep the pointer handlers from also
 * triggering a close or a stale position update.
 */
using System.Threading;
using AnimatedImage.Avalonia;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaWebView;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;
using Path = System.IO.Path;

namespace QuadaLio.Windows;

public partial class MediaPreviewWindow : Window
{
    private readonly string _url;
    private readonly Shared.FilePreviewKind _kind;
    private readonly ShellViewModel _shellViewModel;
    private readonly DispatcherTimer _videoTimer;
    private WebView? _videoWebView;
    private LibVLC? _libVlc;
    private MediaPlayer? _mediaPlayer;
    private LibVLCSharp.Shared.Media? _media;
    private VideoView? _videoView;
    private string _localFilePath = string.Empty;
    /// <summary>
    /// Current zoom factor, kept within 0.05–8.0 by SetImageZoom; at 1.0 the displayed width equals
    /// the image's pixel width.
    /// </summary>
    private double _imageScale = 1.0;
    /// <summary>
    /// Pixel size read from the decoded bitmap; while it is zero, fit falls back to scale 1.0 and
    /// zoom leaves the image size unchanged.
    /// </summary>
    private double _imagePixelWidth;
    private double _imagePixelHeight;
    /// <summary>
    /// A pan is in progress only between a left press and its release. The moved flag records
    /// whether it went past the 4-unit threshold, and the suppress flag carries that into the next
    /// left-release close check.
    /// </summary>
    private bool _isImageDragging;
    private bool _imageDragMoved;
    private bool _suppressNextPreviewLeftClose;
    /// <summary>
    /// True while PreviewImage is driven by an animated source instead of Source, so
    /// ClearPreviewAnimatedImage knows there is something to reset.
    /// </summary>
    private bool _isPreviewAnimatedImage;
    private Point _imageDragStart;
    private Vector _imageDragStartOffset;
    private bool _isClosing;
    private readonly CancellationTokenSource _qrCodeDetectionCts;
    private bool _isVideoPlaying;
    /// <summary>
    /// Seeking spans a slider press to its release, resume remembers whether playback ran at press
    /// time, and while the updating flag is set the slider change handler ignores value changes.
    /// </summary>
    private bool _isVideoSeeking;
    private bool _resumeAfterVideoSeek;
    private bool _isUpdatingVideoPosition;
    private bool _hasVideoEnded;
    private bool _isVideoSnapshotPending;
    private bool _isWebVideoLocalFallbackAttempted;
    private long _videoCurrentMs;
    private long _videoDurationMs;
    private bool _hasVideoAspectRatio;
    private double _videoAspectRatio;
    private string _videoAspectRatioText = string.Empty;
    private WindowState _windowStateBeforeMaximize = WindowState.Normal;
    private FloatingContextMenuItem[] _previewMenuItems = [];
    private string _detectedQrContent = string.Empty;
    private Action? _pendingQrDialogAction;
    private static bool _isLibVlcInitialized;

    /// <summary>
    /// Parameterless constructor that chains to the main one with an empty URL, the image kind and
    /// no shell view model.
    /// </summary>
    public MediaPreviewWindow()
        : this(string.Empty, Shared.FilePreviewKind.Image, null)
    {
    }

    /// <summary>
    /// Loading starts only after the window has opened. The video kind takes the video path, and
    /// every other kind is treated as an image.
    /// </summary>
    private async void OnOpened(object? sender, EventArgs e)
    {
        if (_kind == Shared.FilePreviewKind.Video)
        {
            await OpenVideoAsync();
            return;
        }

        await OpenImageAsync();
    }

    private async Task<byte[]> LoadPreviewImageBytesAsync()
    {
        var cachedPath = await MediaDiskCache.GetFilePathAsync(_url, HttpClient);
        // A null cache result becomes empty, so the IsNullOrWhiteSpace checks here and in
        // TryCreatePreviewAnimatedSource read it as no local file.
        _localFilePath = cachedPath ?? string.Empty;

        if (!string.IsNullOrWhiteSpace(_localFilePath) && File.Exists(_localFilePath))
        {
            return await File.ReadAllBytesAsync(_localFilePath);
        }

        if (_url.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
        {
            await using var assetStream = AssetLoader.Open(new Uri(_url, UriKind.Absolute));
            await using var memory = new MemoryStream();
            await assetStream.CopyToAsync(memory);
            return memory.ToArray();
        }

        if (TryResolvePreviewFilePath(_url, out var filePath))
        {
            _localFilePath = filePath;
            return await File.ReadAllBytesAsync(filePath);
        }

        return await MediaDiskCache.GetBytesAsync(_url, HttpClient);
    }

    /// <summary>
    /// Only GIF bytes for which a location-based animated source can be built take this route. The
    /// bytes are still decoded once as a Bitmap, only to read the pixel size that zoom and fit use.
    /// Any decode failure clears the animated state and returns false.
    /// </summary>
    private bool TryUseAnimatedPreviewImage(byte[] bytes)
    {
        if (!IsGif(bytes) || !TryCreatePreviewAnimatedSource(out var source))
        {
            return false;
        }

        try
        {
            using (var stream = new MemoryStream(bytes))
            using (var bitmap = new Bitmap(stream))
            {
                // The earlier animation and the static Source are cleared before the new source is
                // attached, so only one of them drives the image.
                ClearPreviewAnimatedImage();
                PreviewImage.Source = null!;
                _imagePixelWidth = bitmap.PixelSize.Width;
                _imagePixelHeight = bitmap.PixelSize.Height;
                ImageBehavior.SetRepeatBehavior(PreviewImage, RepeatBehavior.Forever);
                ImageBehavior.SetAnimatedSource(PreviewImage, source);
                _isPreviewAnimatedImage = true;
                return true;
            }
        }
        catch
        {
            ClearPreviewAnimatedImage();
            return false;
        }
    }

    /// <summary>
    /// Does nothing unless an animated source is attached; otherwise it removes both attached
    /// properties and the static source.
    /// </summary>
    private void ClearPreviewAnimatedImage()
    {
        if (!_isPreviewAnimatedImage)
        {
            return;
        }

        PreviewImage.ClearValue(ImageBehavior.AnimatedSourceProperty);
        PreviewImage.ClearValue(ImageBehavior.RepeatBehaviorProperty);
        PreviewImage.Source = null!;
        _isPreviewAnimatedImage = false;
    }

    /// <summary>
    /// Builds the source from a location rather than from bytes: the cached or resolved local file
    /// as an absolute file URI, or the avares URL wrapped by DiceAnimatedImageSource.ForUrl. An
    /// http URL with no cached file yields false, and any exception, such as a malformed URI, is
    /// swallowed and reported as false.
    /// </summary>
    private bool TryCreatePreviewAnimatedSource(out AnimatedImageSource source)
    {
        source = null!;

        try
        {
            if (!string.IsNullOrWhiteSpace(_localFilePath) && File.Exists(_localFilePath))
            {
                source = new AnimatedImageSourceUri(new Uri(Path.GetFullPath(_localFilePath)));
                return true;
            }

            if (_url.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
            {
                source = DiceAnimatedImageSource.ForUrl(_url, new AnimatedImageSourceUri(new Uri(_url, UriKind.Absolute)));
                return true;
            }

            if (TryResolvePreviewFilePath(_url, out var filePath))
            {
                source = new AnimatedImageSourceUri(new Uri(Path.GetFullPath(filePath)));
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// A left click closes only an image preview that is not being dragged, fits entirely in the
    /// viewport, and was released on the image canvas outside the bottom toolbar. The suppress flag
    /// from a moved pan blocks one close and is cleared only when this check reaches it.
    /// </summary>
    private bool ShouldCloseImagePreviewFromLeftClick(PointerReleasedEventArgs e)
    {
        if (_kind != Shared.FilePreviewKind.Image)
        {
            return false;
        }

        if (_isImageDragging)
        {
            return false;
        }

        if (IsImagePannable())
        {
            return false;
        }

        if (_suppressNextPreviewLeftClose)
        {
            _suppressNextPreviewLeftClose = false;
            return false;
        }

        return IsSourceInside(ImageCanvas, e.Source) && !IsPointerInside(BottomToolbarHost, e);
    }

    /// <summary>
    /// Walks up the visual tree from the event source and returns true if the source is root or has
    /// root as an ancestor; a non-visual source gives false.
    /// </summary>
    private static bool IsSourceInside(Control root, object? source)
    {
        for (var visual = source as Visual; visual is not null; visual = visual.GetVisualParent())
        {
            if (ReferenceEquals(visual, root))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Tests the pointer against the control's own bounds, edges included, in the control's
    /// coordinate space; a hidden or zero-sized control never contains it.
    /// </summary>
    private static bool IsPointerInside(Control control, PointerEventArgs e)
    {
        if (!control.IsEffectivelyVisible || control.Bounds.Width <= 0 || control.Bounds.Height <= 0)
        {
            return false;
        }

        var point = e.GetPosition(control);
        return point.X >= 0 && point.Y >= 0 && point.X <= control.Bounds.Width && point.Y <= control.Bounds.Height;
    }

    /// <summary>
    /// Accepts a file URI whose local path exists, or a plain path that exists. Exceptions from
    /// either check are swallowed and treated as no file.
    /// </summary>
    private static bool TryResolvePreviewFilePath(string value, out string filePath)
    {
        filePath = string.Empty;
        try
        {
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsFile && File.Exists(uri.LocalPath))
            {
                filePath = uri.LocalPath;
                return true;
            }

            if (File.Exists(value))
            {
                filePath = value;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Checks the six-byte GIF signature, either GIF87a or GIF89a; anything shorter than six bytes
    /// is not a GIF.
    /// </summary>
    private static bool IsGif(byte[] bytes)
    {
        if (bytes.Length < 6)
        {
            return false;
        }

        return bytes[0] == (byte)'G' &&
               bytes[1] == (byte)'I' &&
               bytes[2] == (byte)'F' &&
               bytes[3] == (byte)'8' &&
               (bytes[4] == (byte)'7' || bytes[4] == (byte)'9') &&
               bytes[5] == (byte)'a';
    }

    /// <summary>
    /// The platform decoder is tried first. If it throws, ImageSharp decodes to RGBA32 and
    /// re-encodes as PNG in memory, rewound to position 0 so Bitmap reads from the start. A failure
    /// there propagates.
    /// </summary>
    private static Bitmap CreatePreviewBitmap(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes);
            return new Bitmap(stream);
        }
        catch
        {
            using var image = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(bytes);
            using var output = new MemoryStream();
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, output);
            output.Position = 0;
            return new Bitmap(output);
        }
    }

    /// <summary>
    /// Windows uses the embedded web view; every other OS goes through LibVLC.
    /// </summary>
    private Task OpenVideoAsync()
    {
        if (!OperatingSystem.IsWindows())
        {
            return OpenVlcVideoAsync();
        }

        OpenWebVideo();
        return Task.CompletedTask;
    }

    /// <summary>
    /// _url counts as a local file only if it exists as a path. Any failure while preparing the
    /// source is shown as a playback failure instead of escaping the async open.
    /// </summary>
    private void OpenWebVideo()
    {
        Title = LocalizedText.T("视频预览");
        TitleTextBlock.Text = LocalizedText.T("视频预览");
        SubtitleTextBlock.Text = LocalizedText.T("边播边加载，右键可另存为或定位文件");
        LoadingTextBlock.Text = LocalizedText.T("正在连接视频...");

        try
        {
            _localFilePath = File.Exists(_url) ? _url : string.Empty;
            var source = ResolveVideoSource(_localFilePath, _url);
            LoadWebVideoSource(source);
        }
        catch (Exception ex)
        {
            ShowVideoPlaybackFailure(ResolveVideoFailureText(ex), ex);
        }
    }

    /// <summary>
    /// Handlers are removed before being added, so calling this more than once never attaches them
    /// twice.
    /// </summary>
    private void LoadWebVideoSource(string source)
    {
        var webView = EnsureVideoWebView();
        webView.NavigationCompleted -= OnVideoNavigationCompleted;
        webView.WebMessageReceived -= OnVideoWebMessageReceived;
        webView.NavigationCompleted += OnVideoNavigationCompleted;
        webView.WebMessageReceived += OnVideoWebMessageReceived;
        webView.HtmlContent = BuildVideoPreviewHtml(source);
        _hasVideoEnded = false;
        ((Visual)LoadingHost).IsVisible = false;
        ((Visual)VideoHost).IsVisible = true;
        ((Visual)VideoToolbar).IsVisible = true;
        // Bounds are applied at Loaded priority, after layout has made VideoHost visible and sized
        // it; then the video timer starts.
        Dispatcher.UIThread.Post(ApplyVideoViewBounds, DispatcherPriority.Loaded);
        _videoTimer.Start();
    }

    /// <summary>
    /// Each wheel step up multiplies the scale by 1.12 and each step down divides by it, anchored
    /// at the pointer. Only the sign of Delta.Y matters, so 1.0 goes to 1.12 and then to about
    /// 1.254.
    /// </summary>
    private void OnImagePointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (!ImageScrollViewer.IsVisible)
        {
            return;
        }

        var zoomFactor = e.Delta.Y > 0 ? 1.12 : 1 / 1.12;
        SetImageZoom(_imageScale * zoomFactor, e.GetPosition(ImageScrollViewer));
        e.Handled = true;
    }

    /// <summary>
    /// The web view is created once and made the only child of VideoSurfaceHost; later calls return
    /// the same instance.
    /// </summary>
    private WebView EnsureVideoWebView()
    {
        if (_videoWebView is not null)
        {
            return _videoWebView;
        }

        _videoWebView = new WebView
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Avalonia.Media.Brushes.Black,
            BorderThickness = new Thickness(0)
        };
        VideoSurfaceHost.Children.Clear();
        VideoSurfaceHost.Children.Add(_videoWebView);
        return _videoWebView;
    }

    /// <summary>
    /// A pan starts only on a left press while the image overflows the viewport. Capturing the
    /// pointer keeps move and release events coming to the scroll viewer even when the pointer
    /// leaves it.
    /// </summary>
    private void OnImagePointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!ImageScrollViewer.IsVisible)
        {
            return;
        }

        var properties = e.GetCurrentPoint(ImageScrollViewer).Properties;
        if (!properties.IsLeftButtonPressed || !IsImagePannable())
        {
            return;
        }

        _isImageDragging = true;
        _imageDragMoved = false;
        _imageDragStart = e.GetCurrentPoint(ImageScrollViewer).Position;
        _imageDragStartOffset = ImageScrollViewer.Offset;
        e.Pointer.Capture(ImageScrollViewer);
        e.Handled = true;
    }

    private void OnImagePointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isImageDragging)
        {
            return;
        }

        // The offset moves opposite to the pointer delta so the image follows the cursor. A total
        // movement of |dx|+|dy| over 4 units marks the gesture as a drag rather than a click.
        var delta = e.GetPosition(ImageScrollViewer) - _imageDragStart;
        if ((Math.Abs(delta.X) + Math.Abs(delta.Y)) > 4)
        {
            _imageDragMoved = true;
        }

        ImageScrollViewer.Offset = ClampImageOffset(_imageDragStartOffset - delta);
        e.Handled = true;
    }

    /// <summary>
    /// Releases capture and passes on whether the pan moved. Only a moved pan is marked handled; a
    /// release that did not move is left unhandled.
    /// </summary>
    private void OnImagePointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_isImageDragging)
        {
            return;
        }

        _isImageDragging = false;
        e.Pointer.Capture(null);
        _suppressNextPreviewLeftClose = _imageDragMoved;
        e.Handled = _imageDragMoved;
    }

    private void OnImageDoubleTapped(object? sender, TappedEventArgs e)
    {
        FitImageToViewport();
        e.Handled = true;
    }

    /// <summary>
    /// A right release opens the floating menu at the pointer position relative to PreviewRoot. A
    /// left release closes the window only when the image close rules allow it.
    /// </summary>
    private void OnPreviewPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        var point = e.GetCurrentPoint(this);
        if (point.Properties.PointerUpdateKind == Avalonia.Input.PointerUpdateKind.RightButtonReleased)
        {
            PreviewMenuHost.ShowAt(e.GetPosition(PreviewRoot), _previewMenuItems);
            e.Handled = true;
            return;
        }

        if (point.Properties.PointerUpdateKind == Avalonia.Input.PointerUpdateKind.LeftButtonReleased &&
            ShouldCloseImagePreviewFromLeftClick(e))
        {
            Close();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Toolbar zoom steps by a factor of 1.2 around the viewport centre, and actual size sets the
    /// scale to 1.0.
    /// </summary>
    private void OnImageZoomInClicked(object? sender, RoutedEventArgs e) => SetImageZoom(_imageScale * 1.2);

    private void OnImageZoomOutClicked(object? sender, RoutedEventArgs e) => SetImageZoom(_imageScale / 1.2);

    private void OnImageActualSizeClicked(object? sender, RoutedEventArgs e) => SetImageZoom(1.0);

    /// <summary>
    /// Fits the whole image inside the viewport minus a 16-unit margin. If the viewport is not
    /// measured yet, the window bounds are used instead, reserving 136 units of height. For
    /// example, a 2000×1000 image in a 1016×616 viewport gives scales 0.5 and 0.6, so 0.5 is chosen
    /// before clamping to 0.05–8.0.
    /// </summary>
    private void FitImageToViewport()
    {
        if (_imagePixelWidth <= 0 || _imagePixelHeight <= 0)
        {
            SetImageZoom(1.0);
            return;
        }

        var viewportWidth = Math.Max(1, ImageScrollViewer.Viewport.Width - 16);
        var viewportHeight = Math.Max(1, ImageScrollViewer.Viewport.Height - 16);
        if (viewportWidth <= 1 || viewportHeight <= 1)
        {
            viewportWidth = Math.Max(1, Bounds.Width - 16);
            viewportHeight = Math.Max(1, Bounds.Height - 136);
        }

        var scaleX = viewportWidth / _imagePixelWidth;
        var scaleY = viewportHeight / _imagePixelHeight;
        var fitScale = Math.Min(scaleX, scaleY);
        SetImageZoom(Math.Clamp(fitScale, 0.05, 8.0));
    }

    /// <summary>
    /// Before resizing, records where the focal point sits as a fraction of the old extent;
    /// afterwards, scrolls so the same fraction lies under the same point. With offset 100, point
    /// 200 and extent 1000 the fraction is 0.3, so if the extent grows to 2000 the new offset is
    /// 0.3×2000−200 = 400. Without a focal point only the size and the label change.
    /// </summary>
    private void SetImageZoom(double value, Point? focalPoint = null)
    {
        var oldExtentWidth = GetImageExtentWidth();
        var oldExtentHeight = GetImageExtentHeight();
        var oldOffset = ImageScrollViewer.Offset;
        var point = focalPoint ?? new Point(Math.Max(0, ImageScrollViewer.Viewport.Width) / 2, Math.Max(0, ImageScrollViewer.Viewport.Height) / 2);
        var relativeX = oldExtentWidth <= 0 ? 0.5 : (oldOffset.X + point.X) / oldExtentWidth;
        var relativeY = oldExtentHeight <= 0 ? 0.5 : (oldOffset.Y + point.Y) / oldExtentHeight;

        _imageScale = Math.Clamp(value, 0.05, 8.0);
        if (_imagePixelWidth > 0 && _imagePixelHeight > 0)
        {
            PreviewImage.Width = _imagePixelWidth * _imageScale;
            PreviewImage.Height = _imagePixelHeight * _imageScale;
            // The canvas is at least the viewport size and at least the image plus a 32-unit
            // margin. The extent helpers read these minimums, so they show the new size before
            // layout runs.
            ImageCanvas.MinWidth = Math.Max(ImageScrollViewer.Bounds.Width, PreviewImage.Width + 32);
            ImageCanvas.MinHeight = Math.Max(ImageScrollViewer.Bounds.Height, PreviewImage.Height + 32);
        }

        ImageZoomTextBlock.Text = $"{Math.Round(_imageScale * 100)}%";
        if (focalPoint is null)
        {
            return;
        }

        var desired = new Vector(relativeX * GetImageExtentWidth() - point.X, relativeY * GetImageExtentHeight() - point.Y);
        ImageScrollViewer.Offset = ClampImageOffset(desired);
    }

    /// <summary>
    /// The 1-unit tolerance keeps rounding from making a fitted image pannable.
    /// </summary>
    private bool IsImagePannable() =>
        GetImageExtentWidth() > ImageScrollViewer.Viewport.Width + 1 ||
        GetImageExtentHeight() > ImageScrollViewer.Viewport.Height + 1;

    /// <summary>
    /// Clamps each axis to the range 0 to extent minus viewport; when the extent is smaller than
    /// the viewport, the maximum is 0.
    /// </summary>
    private Vector ClampImageOffset(Vector desired)
    {
        var maxX = Math.Max(0, GetImageExtentWidth() - ImageScrollViewer.Viewport.Width);
        var maxY = Math.Max(0, GetImageExtentHeight() - ImageScrollViewer.Viewport.Height);
        return new Vector(Math.Clamp(desired.X, 0, maxX), Math.Clamp(desired.Y, 0, maxY));
    }

    /// <summary>
    /// The extent is the largest of the canvas's laid-out size, its minimum size, the image plus
    /// margin, and the viewport.
    /// </summary>
    private double GetImageExtentWidth() =>
        Math.Max(Math.Max(ImageCanvas.Bounds.Width, ImageCanvas.MinWidth), Math.Max(PreviewImage.Width + 32, ImageScrollViewer.Viewport.Width));

    private double GetImageExtentHeight() =>
        Math.Max(Math.Max(ImageCanvas.Bounds.Height, ImageCanvas.MinHeight), Math.Max(PreviewImage.Height + 32, ImageScrollViewer.Viewport.Height));

    /// <summary>
    /// Rewind and forward move the position by 5000 ms in either direction.
    /// </summary>
    private void OnVideoRewindClicked(object? sender, RoutedEventArgs e) => SeekVideoBy(-5000);

    private void OnVideoForwardClicked(object? sender, RoutedEventArgs e) => SeekVideoBy(5000);

    /// <summary>
    /// The VLC player is checked first and handles the toggle directly when it exists; otherwise
    /// commands go to the web page as script calls that run only if the page defines those
    /// functions. A video that is ended or at its end is restarted rather than resumed.
    /// </summary>
    private void OnVideoPlayPauseClicked(object? sender, RoutedEventArgs e)
    {
        // VLC 回退模式
        if (_mediaPlayer is not null)
        {
            if (_isVideoPlaying)
            {
                _mediaPlayer.Pause();
            }
            else if (_hasVideoEnded || IsVideoAtEnd())
            {
                RestartVideoPlayback();
            }
            else
            {
                _mediaPlayer.Play();
            }
            UpdatePlayPauseIcon();
            return;
        }

        // Web 视频模式
        if (_videoWebView is null)
        {
            return;
        }

        if (_isVideoPlaying)
        {
            ExecuteVideoScriptAsync("window.impcPause && window.impcPause();");
        }
        else if (_hasVideoEnded || IsVideoAtEnd())
        {
            RestartVideoPlayback();
        }
        else
        {
            ExecuteVideoScriptAsync("window.impcPlay && window.impcPlay();");
        }

        UpdatePlayPauseIcon();
    }

    /// <summary>
    /// While the user drags, only the time text follows the slider; the actual seek waits for
    /// release.
    /// </summary>
    private void OnVideoPositionSliderChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (_isUpdatingVideoPosition || (_videoWebView is null && _mediaPlayer is null))
        {
            return;
        }

        if (!_isVideoSeeking)
        {
            return;
        }

        UpdateVideoTimeTextFromSlider();
    }

    /// <summary>
    /// Remembers whether playback was running and pauses it for the drag, so the player does not
    /// move the slider under the pointer.
    /// </summary>
    private void OnVideoPositionSliderPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_videoWebView is null && _mediaPlayer is null)
        {
            return;
        }

        _isVideoSeeking = true;
        _resumeAfterVideoSeek = _isVideoPlaying;
        if (_isVideoPlaying)
        {
            if (_mediaPlayer is not null)
            {
                _mediaPlayer.Pause();
            }
            else
            {
                ExecuteVideoScriptAsync("window.impcPause && window.impcPause();");
            }
        }
    }

    private void OnVideoPositionSliderPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        CompleteVideoSeek();
        e.Handled = true;
    }

    /// <summary>
    /// Both release and capture loss end the seek, so a drag interrupted away from the slider still
    /// applies its position.
    /// </summary>
    private void OnVideoPositionSliderPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        CompleteVideoSeek();
    }

    /// <summary>
    /// The seeking flag makes the second of release and capture loss a no-op. Flags are reset
    /// before seeking, and playback resumes only if it was running when the slider was pressed.
    /// </summary>
    private void CompleteVideoSeek()
    {
        if (!_isVideoSeeking)
        {
            return;
        }

        var shouldResume = _resumeAfterVideoSeek;
        _resumeAfterVideoSeek = false;
        _isVideoSeeking = false;
        SeekVideoToSlider(shouldResume);
    }
}
