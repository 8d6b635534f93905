/*
 * Shows a modal dialog that previews a chosen attachment and returns the trimmed caption the user
 * typed, or null when it is dismissed. PromptAsync opens it over the desktop main window. On
 * Opened, the caption box takes focus and the preview loads asynchronously under a cancellation
 * source that is cancelled when the window closes. A generated video thumbnail belongs to the
 * window and is deleted on close. A rendered caption overlay replaces the raw text box text
 * whenever the text contains emoji tokens.
 */
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Messages;
using QuadaLio.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Windows;

public partial class AttachmentCaptionWindow : Window
{
    private readonly string _filePath;
    private readonly int _messageType;
    /// <summary>
    /// Cancelled and disposed in the Closed handler; LoadPreviewAsync reads its token once before
    /// any await.
    /// </summary>
    private readonly CancellationTokenSource _previewLifetime = new();
    /// <summary>
    /// Thumbnail file created for the preview; DeletePoster removes it on close.
    /// </summary>
    private string? _posterPath;
    /// <summary>
    /// Checked after awaits, because the window can close while a preview is still loading.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Stops repeated Send clicks from calling Close a second time.
    /// </summary>
    private bool _submitted;

    public AttachmentCaptionWindow()
        : this("", 6)
    {
    }

    public AttachmentCaptionWindow(string filePath, int messageType)
    {
        _filePath = filePath;
        _messageType = messageType;
        InitializeComponent();
        if (OperatingSystem.IsMacOS())
            SystemDecorations = SystemDecorations.BorderOnly;
        CaptionInput.TextChanged += (_, _) => UpdateCaptionPreview();
        // Selection changes matter because the overlay is hidden while a range is selected, so the
        // real selection stays visible.
        CaptionInput.PropertyChanged += (_, e) =>
        {
            if (e.Property == TextBox.SelectionStartProperty || e.Property == TextBox.SelectionEndProperty) UpdateCaptionPreview();
        };
        PropertyChanged += (_, e) =>
        {
            if (e.Property == ActualThemeVariantProperty) UpdateCaptionPreview();
        };
        Opened += async (_, _) =>
        {
            CaptionInput.Focus();
            await LoadPreviewAsync();
        };
        // For example, a client height of 400 gives 104; the result is kept within 72 to 168.
        SizeChanged += (_, _) => EmojiPanel.Height = Math.Clamp(ClientSize.Height * 0.26, 72, 168);
        Closed += (_, _) =>
        {
            _closed = true;
            _previewLifetime.Cancel();
            _previewLifetime.Dispose();
            // If the thumbnail is still being generated, _posterPath is null here and
            // LoadPreviewAsync deletes the late file itself.
            DeletePoster(_posterPath);
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                Close();
                e.Handled = true;
            }
        };
    }

    private void UpdateCaptionPreview()
    {
        CaptionPreview.Text = CaptionInput.Text ?? "";
        // The overlay shows only when emoji tokens are present and nothing is selected.
        CaptionPreview.IsVisible = EmojiTextView.ContainsEmojiToken(CaptionPreview.Text) &&
            CaptionInput.SelectionStart == CaptionInput.SelectionEnd;
        // Transparent text and caret leave only the overlay visible; otherwise the overlay's
        // foreground is restored.
        CaptionInput.Foreground = CaptionPreview.IsVisible ? Brushes.Transparent : CaptionPreview.Foreground;
        CaptionInput.CaretBrush = CaptionPreview.IsVisible ? Brushes.Transparent : CaptionPreview.Foreground;
    }

    private async Task LoadPreviewAsync()
    {
        var token = _previewLifetime.Token;
        try
        {
            // The file is measured on a worker thread. If the file is missing, the exception is
            // swallowed below and the preview stays hidden.
            if (_messageType == 6)
            {
                var rawContent = await Task.Run(() => JsonSerializer.Serialize(new
                {
                    name = Path.GetFileName(_filePath),
                    size = new FileInfo(_filePath).Length
                }), token);
                if (!_closed)
                {
                    FilePreview.DataContext = new ChatMessageItemViewModel(
                        new HistoryMessageItem { MessageType = 6, FromUserId = "preview", RawContent = rawContent },
                        "preview", null, "");
                    FilePreview.IsVisible = true;
                }
            }
            else if (_messageType == 3)
            {
                MediaImage.ImageUrl = new Uri(Path.GetFullPath(_filePath)).AbsoluteUri;
            }
            else
            {
                // The thumbnail can finish after the window has closed, so the result is checked
                // and discarded here.
                var poster = await new MediaCompressionService().TryCreateVideoThumbnailAsync(_filePath, token);
                if (_closed || token.IsCancellationRequested)
                {
                    DeletePoster(poster);
                    return;
                }
                _posterPath = poster;
                // A blank poster leaves the image empty, but the play button is still shown.
                if (!string.IsNullOrWhiteSpace(poster)) MediaImage.ImageUrl = new Uri(Path.GetFullPath(poster)).AbsoluteUri;
                VideoPlayButton.IsVisible = true;
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    private void DeletePoster(string? path)
    {
        // Never deletes the attachment itself, in case the thumbnail service returned the input
        // path.
        if (string.IsNullOrWhiteSpace(path) || string.Equals(path, _filePath, StringComparison.Ordinal)) return;
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void OnToggleEmojis(object? sender, RoutedEventArgs e)
    {
        var show = !EmojiPanel.IsVisible;
        EmojiPanel.IsVisible = show;
        // 168 matches the panel's maximum height. For example, Height 400 grows to 568, then is
        // capped at the working-area height in device-independent units minus 64 (1080 px at scale
        // 1.5 gives 656).
        var wanted = Height + (show ? 168 : -168);
        var screenHeight = Screens.ScreenFromWindow(this)?.WorkingArea.Height ?? 800;
        Height = Math.Clamp(wanted, MinHeight, Math.Max(MinHeight, screenHeight / (Screens.ScreenFromWindow(this)?.Scaling ?? 1) - 64));
        CaptionInput.Focus();
    }

    private void OnMediaPreview(object? sender, PointerPressedEventArgs e)
    {
        // Only a left press on type 3 opens the preview; other types use the play button.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed || _messageType != 3) return;
        OpenMediaPreview();
        e.Handled = true;
    }

    private void OnPlayVideo(object? sender, RoutedEventArgs e) => OpenMediaPreview();

    private void OpenMediaPreview()
    {
        if (_closed || !File.Exists(_filePath)) return;
        // Type 5 opens as video; every other type opens as an image.
        new MediaPreviewWindow(new Uri(Path.GetFullPath(_filePath)).AbsoluteUri,
            _messageType == 5 ? Shared.FilePreviewKind.Video : Shared.FilePreviewKind.Image, null).Show(this);
    }

    private void OnCancel(object? sender, RoutedEventArgs e) => Close();

    private void OnSend(object? sender, RoutedEventArgs e)
    {
        if (_submitted || _closed || !SendButton.IsEnabled) return;
        _submitted = true;
        SendButton.IsEnabled = false;
        // The trimmed text becomes the ShowDialog result; an empty caption gives "", unlike the
        // null returned on cancel.
        Close((CaptionInput.Text ?? "").Trim());
    }

    public static Task<string?> PromptAsync(string filePath, int messageType)
    {
        // Without a classic desktop lifetime and a main window, returns null without showing
        // anything.
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } owner })
            return Task.FromResult<string?>(null);
        return new AttachmentCaptionWindow(filePath, messageType).ShowDialog<string?>(owner);
    }
}
