/*
 * Part of the media preview window: its constructor, typed accessors for the named controls, and
 * the handling of this app's QR codes. The constructor sets its fields before InitializeComponent,
 * then wires the window, key and pointer events. Each accessor looks its control up in the name
 * scope on every access and throws if it is absent, so the accessors work only once
 * InitializeComponent has registered the scope. ResolveInternalQrCodeAsync sends a decoded payload
 * on by kind and shows any failure in the QR dialog, unless the window is closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Windows;

/// <summary>
/// The named parts that InitializeComponent registers in the window's name scope, looked up by
/// name.
/// </summary>
public partial class MediaPreviewWindow
{
    /// <summary>
    /// Opens url as an image or a video. shellViewModel resolves this app's friend and group QR
    /// codes; a window opened without one (such as from the attachment caption) cannot.
    /// </summary>
    public MediaPreviewWindow(string url, Shared.FilePreviewKind kind, ShellViewModel? shellViewModel)
    {
        // A null url becomes an empty string.
        _url = url ?? string.Empty;
        _kind = kind;
        // The ! only silences the nullable warning: the field holds null when no shell view model
        // is passed.
        _shellViewModel = shellViewModel!;
        _qrCodeDetectionCts = new CancellationTokenSource();
        // Fires four times a second into OnVideoTimerTick. It is created here but not started.
        _videoTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _videoTimer.Tick += OnVideoTimerTick;

        InitializeComponent();
        RebuildPreviewMenuItems();

        Opened += OnOpened;
        Closed += OnClosed;
        KeyDown += OnKeyDown;
        // Added on the bubble route without handledEventsToo, so releases already handled by a
        // child do not reach it.
        PreviewRoot.AddHandler(PointerReleasedEvent, OnPreviewPointerReleased, RoutingStrategies.Bubble);
        // The slider takes the pointer for itself, so its press and release are caught on the way
        // down.
        VideoPositionSlider.AddHandler(PointerPressedEvent, OnVideoPositionSliderPointerPressed, RoutingStrategies.Tunnel);
        VideoPositionSlider.AddHandler(PointerReleasedEvent, OnVideoPositionSliderPointerReleased, RoutingStrategies.Tunnel);
        // Capture loss is watched too, for a drag that ends without a release reaching the slider.
        VideoPositionSlider.PointerCaptureLost += OnVideoPositionSliderPointerCaptureLost;
    }

    /// <summary>
    /// A thin wrapper that awaits LoadImagePreviewAsync.
    /// </summary>
    private async Task OpenImageAsync()
    {
        await LoadImagePreviewAsync();
    }

    /// <summary>
    /// Every access repeats the name-scope lookup, and an access before InitializeComponent throws.
    /// </summary>
    private Grid PreviewRoot => Part<Grid>(nameof(PreviewRoot));
    private TextBlock TitleTextBlock => Part<TextBlock>(nameof(TitleTextBlock));
    private TextBlock SubtitleTextBlock => Part<TextBlock>(nameof(SubtitleTextBlock));
    private TextBlock LoadingTextBlock => Part<TextBlock>(nameof(LoadingTextBlock));
    private Border LoadingHost => Part<Border>(nameof(LoadingHost));
    private Grid ImageCanvas => Part<Grid>(nameof(ImageCanvas));
    private Image PreviewImage => Part<Image>(nameof(PreviewImage));
    private ScrollViewer ImageScrollViewer => Part<ScrollViewer>(nameof(ImageScrollViewer));
    private Grid VideoHost => Part<Grid>(nameof(VideoHost));
    private Grid VideoSurfaceHost => Part<Grid>(nameof(VideoSurfaceHost));
    private Border BottomToolbarHost => Part<Border>(nameof(BottomToolbarHost));
    private StackPanel ImageToolbar => Part<StackPanel>(nameof(ImageToolbar));
    private TextBlock ImageZoomTextBlock => Part<TextBlock>(nameof(ImageZoomTextBlock));
    private Grid VideoToolbar => Part<Grid>(nameof(VideoToolbar));
    private TextBlock VideoCurrentTimeTextBlock => Part<TextBlock>(nameof(VideoCurrentTimeTextBlock));
    private Slider VideoPositionSlider => Part<Slider>(nameof(VideoPositionSlider));
    private TextBlock VideoDurationTextBlock => Part<TextBlock>(nameof(VideoDurationTextBlock));
    private Avalonia.Controls.Shapes.Path VideoPlayPauseIcon => Part<Avalonia.Controls.Shapes.Path>(nameof(VideoPlayPauseIcon));
    private Button VideoPlayPauseButton => Part<Button>(nameof(VideoPlayPauseButton));
    private ComboBox VideoRateComboBox => Part<ComboBox>(nameof(VideoRateComboBox));
    private Avalonia.Controls.Shapes.Path VideoFullscreenIcon => Part<Avalonia.Controls.Shapes.Path>(nameof(VideoFullscreenIcon));
    private FloatingContextMenuHost PreviewMenuHost => Part<FloatingContextMenuHost>(nameof(PreviewMenuHost));
    private Grid QrResultDialog => Part<Grid>(nameof(QrResultDialog));
    private TextBlock QrDialogTitleTextBlock => Part<TextBlock>(nameof(QrDialogTitleTextBlock));
    private TextBlock QrDialogMessageTextBlock => Part<TextBlock>(nameof(QrDialogMessageTextBlock));
    private TextBox QrDialogContentTextBox => Part<TextBox>(nameof(QrDialogContentTextBox));
    private ProgressBar QrDialogProgressBar => Part<ProgressBar>(nameof(QrDialogProgressBar));
    private Button QrDialogCancelButton => Part<Button>(nameof(QrDialogCancelButton));
    private Button QrDialogConfirmButton => Part<Button>(nameof(QrDialogConfirmButton));

    /// <summary>
    /// A missing name scope and a name that is not found both end in InvalidOperationException
    /// naming the part.
    /// </summary>
    private T Part<T>(string name) where T : class =>
        NameScope.GetNameScope(this)?.Find<T>(name)
        ?? throw new InvalidOperationException($"Part '{name}' of the preview window is missing.");

    /// <summary>
    /// Friend and group codes of this app: the token is resolved through the shell, which then
    /// shows the profile.
    /// </summary>
    private async Task ResolveInternalQrCodeAsync(QrCodePayload payload)
    {
        // The busy state is shown before the first await, so it stays up while the token is
        // resolved.
        ShowQrBusy("正在识别二维码...");
        try
        {
            switch (payload.Kind)
            {
                case QrCodePayloadKind.Friend:
                    await ResolveFriendQrCodeAsync(payload.Token);
                    break;
                case QrCodePayloadKind.Group:
                    await ResolveGroupQrCodeAsync(payload.Token);
                    break;
                default:
                    // Any other kind falls back to showing the raw QR text.
                    ShowQrTextDialog(payload.RawContent);
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Cancellation ends silently. Other errors show an alert only while the window is not
            // closing, so no dialog opens on a window being torn down.
            if (!_isClosing)
            {
                ShowQrAlert("识别失败", ex.Message);
            }
        }
    }
}
