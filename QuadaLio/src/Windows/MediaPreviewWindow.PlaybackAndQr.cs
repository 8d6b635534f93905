/*
 * Code-behind for a media preview window that drives video playback through either a LibVLC media
 * player or a WebView page, saves or reveals the cached file, detects QR codes in images and shows
 * dialogs for what they contain. Most video members check `_mediaPlayer` first and only use the
 * WebView path when it is null. The WebView path runs page functions through
 * `ExecuteVideoScriptAsync` and learns its state from snapshots taken on each timer tick. A timer
 * tick, the slider, seeks and restarts all share the position, duration, playing and ended fields.
 * `OnClosed` stops both players, unhooks events, nulls the shared fields and defers native
 * disposal, so later handlers find null players and return early.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.Shared;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using WebViewCore.Events;
using LibVLCSharp.Avalonia;
using LibVLCSharp.Shared;

namespace QuadaLio.Windows;

public partial class MediaPreviewWindow : Window
{
    private void SeekVideoToSlider(bool resumePlayback)
    {
        // The LibVLC path works in milliseconds. For example, a 120000 ms video with the slider at
        // 250 of a 1000 maximum seeks to 30000 ms.
        if (_mediaPlayer is not null)
        {
            var length = _mediaPlayer.Length;
            // A length of zero or less means the duration is not known yet, so the seek is dropped
            // instead of jumping to 0.
            if (length <= 0)
            {
                return;
            }

            // The ended flag is cleared before seeking, so a seek after the end is no longer
            // reported as ended.
            _hasVideoEnded = false;
            _mediaPlayer.Time = (long)(length * (VideoPositionSlider.Value / VideoPositionSlider.Maximum));
            if (resumePlayback)
            {
                _mediaPlayer.Play();
            }

            return;
        }

        if (_videoWebView is null)
        {
            return;
        }

        // The WebView path uses the duration from the last snapshot and passes seconds. The same
        // 250/1000 slider on a 120000 ms video sends 30.
        var duration = _videoDurationMs;
        if (duration <= 0)
        {
            return;
        }

        _hasVideoEnded = false;
        var seconds = duration * (VideoPositionSlider.Value / VideoPositionSlider.Maximum) / 1000d;
        // The seconds are formatted with the invariant culture, so the decimal separator in the
        // script is always a dot. The `window.impcSeek &&` guard skips the call when the page has
        // not defined the function.
        ExecuteVideoScriptAsync(
            $"window.impcSeek && window.impcSeek({seconds.ToString(CultureInfo.InvariantCulture)}, {(resumePlayback ? "true" : "false")});");
    }

    private void OnVideoFullscreenClicked(object? sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.FullScreen)
        {
            WindowState = _windowStateBeforeMaximize;
        }
        else
        {
            // A maximized window is saved as Normal, so leaving fullscreen returns to a normal
            // window rather than a maximized one.
            _windowStateBeforeMaximize = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState;
            WindowState = WindowState.FullScreen;
        }

        UpdateFullscreenIcon();
    }

    private void OnVideoRateChanged(object? sender, SelectionChangedEventArgs e)
    {
        ApplySelectedVideoRate();
    }

    private void ApplySelectedVideoRate()
    {
        // This returns when both players are null or the selection is not a ComboBoxItem, because
        // && binds tighter than ||.
        if (_videoWebView is null && _mediaPlayer is null ||
            VideoRateComboBox.SelectedItem is not ComboBoxItem item)
        {
            return;
        }

        // Item text such as "1.5x" has the trailing x trimmed and parses to 1.5. Null content
        // falls back to "1.0". Text that does not parse leaves the rate unchanged.
        var rateText = Convert.ToString(item.Content, CultureInfo.InvariantCulture)?.TrimEnd('x') ?? "1.0";
        if (!float.TryParse(rateText, NumberStyles.Float, CultureInfo.InvariantCulture, out var rate))
        {
            return;
        }

        if (_mediaPlayer is not null)
        {
            _mediaPlayer.SetRate(rate);
            return;
        }

        ExecuteVideoScriptAsync($"window.impcSetRate && window.impcSetRate({rate.ToString(CultureInfo.InvariantCulture)});");
    }

    /// <summary>
    /// This handler runs on each timer tick. LibVLC state is read directly, while the WebView state
    /// has to be queried asynchronously.
    /// </summary>
    private async void OnVideoTimerTick(object? sender, EventArgs e)
    {
        if (_isClosing)
        {
            return;
        }

        if (_mediaPlayer is not null)
        {
            UpdateVlcVideoTimer();
            return;
        }

        // `_isVideoSnapshotPending` stops ticks from overlapping while an earlier query is still
        // awaiting the page. The finally block clears it, so one failed query does not block later
        // ticks.
        if (_videoWebView is null || _isVideoSnapshotPending)
        {
            return;
        }

        _isVideoSnapshotPending = true;
        try
        {
            var snapshot = await QueryVideoSnapshotAsync();
            // The window may have closed during the await, so the result is dropped instead of
            // being written to controls being torn down.
            if (snapshot is null || _isClosing)
            {
                return;
            }

            _videoCurrentMs = snapshot.CurrentMs;
            _videoDurationMs = snapshot.DurationMs;
            _isVideoPlaying = snapshot.IsPlaying;
            _hasVideoEnded = snapshot.HasEnded;

            var duration = _videoDurationMs;
            var currentMs = _videoCurrentMs;
            // The slider is not moved while `_isVideoSeeking` is set, so a position the user is
            // choosing is not overwritten by the page's current time.
            if (duration > 0 && !_isVideoSeeking)
            {
                // The flag is true only while the slider is written from code. It is reset in
                // finally even if the write throws.
                _isUpdatingVideoPosition = true;
                try
                {
                    // The value is scaled from milliseconds to the slider range and clamped, so a
                    // current time past the reported duration cannot push the slider beyond its
                    // maximum.
                    var value = currentMs * VideoPositionSlider.Maximum / duration;
                    VideoPositionSlider.Value = Math.Clamp(value, 0, VideoPositionSlider.Maximum);
                }
                finally
                {
                    _isUpdatingVideoPosition = false;
                }
            }

            UpdateVideoTimeLabels(currentMs, duration);
            UpdatePlayPauseIcon();
        }
        catch
        {
            // WebView2 can throw while its document is changing; the next timer tick recovers.
        }
        finally
        {
            _isVideoSnapshotPending = false;
        }
    }

    /// <summary>
    /// This seeks relative to the current position. For example, at 2000 ms a step of -5000 clamps
    /// to 0. When the length is unknown (0), the upper bound becomes long.MaxValue, so forward
    /// steps are not capped.
    /// </summary>
    private void SeekVideoBy(long milliseconds)
    {
        if (_mediaPlayer is not null)
        {
            _hasVideoEnded = false;
            var length = Math.Max(0, _mediaPlayer.Length);
            var time = Math.Clamp(_mediaPlayer.Time + milliseconds, 0, length > 0 ? length : long.MaxValue);
            _mediaPlayer.Time = time;
            return;
        }

        if (_videoWebView is null)
        {
            return;
        }

        _hasVideoEnded = false;
        var duration = Math.Max(0, _videoDurationMs);
        // The web path starts from the last snapshot time, not a live value, and always asks the
        // page to keep playing after the jump.
        var current = Math.Clamp(_videoCurrentMs + milliseconds, 0, duration > 0 ? duration : long.MaxValue);
        ExecuteVideoScriptAsync(
            $"window.impcSeek && window.impcSeek({(current / 1000d).ToString(CultureInfo.InvariantCulture)}, true);");
    }

    /// <summary>
    /// While playing, the icon is two stroked vertical bars. Otherwise it is a filled triangle.
    /// Fill and stroke are swapped so each shape draws only in its own style.
    /// </summary>
    private void UpdatePlayPauseIcon()
    {
        if (_isVideoPlaying)
        {
            VideoPlayPauseIcon.Data = Geometry.Parse("M8 5 V19 M16 5 V19");
            VideoPlayPauseIcon.Fill = null;
            VideoPlayPauseIcon.Stroke = Brush.Parse("#EAF4FF");
            // The thickness is left unchanged in the play branch, where the stroke is null and the
            // value has no visible effect.
            VideoPlayPauseIcon.StrokeThickness = 2.2;
            return;
        }

        VideoPlayPauseIcon.Data = Geometry.Parse("M8 5 L19 12 L8 19 Z");
        VideoPlayPauseIcon.Fill = Brush.Parse("#EAF4FF");
        VideoPlayPauseIcon.Stroke = null;
    }

    private void UpdateFullscreenIcon()
    {
        // The icon follows `WindowState`. It is refreshed both by the toggle button and by the
        // property-changed handler below, so fullscreen changes made elsewhere update it too.
        VideoFullscreenIcon.Data = Geometry.Parse(WindowState == WindowState.FullScreen
            ? "M9 5 V9 H5 M15 5 V9 H19 M19 15 H15 V19 M5 15 H9 V19"
            : "M5 10 V5 H10 M14 5 H19 V10 M19 14 V19 H14 M10 19 H5 V14");
    }

    private void OnWindowPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == WindowStateProperty)
        {
            UpdateFullscreenIcon();
        }
    }

    private void OnVideoHostSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ApplyVideoViewBounds();
    }

    /// <summary>
    /// For LibVLC, the surface is letterboxed to the video aspect ratio, with 16:9 used until the
    /// ratio is known. A 1000x800 host gives 1000x562.5. A 1600x800 host overflows in height, so it
    /// becomes 1422.2x800.
    /// </summary>
    private void ApplyVideoViewBounds()
    {
        if (VideoHost.IsVisible && _videoView is not null)
        {
            // Sizes are floored at 1, so a collapsed host never produces zero or negative widths.
            var width = Math.Max(1, VideoHost.Bounds.Width);
            var height = Math.Max(1, VideoHost.Bounds.Height);
            var ratio = _videoAspectRatio > 0 ? _videoAspectRatio : 16d / 9d;
            var fitWidth = width;
            var fitHeight = fitWidth / ratio;
            if (fitHeight > height)
            {
                fitHeight = height;
                fitWidth = fitHeight * ratio;
            }

            VideoSurfaceHost.Width = Math.Max(1, fitWidth);
            VideoSurfaceHost.Height = Math.Max(1, fitHeight);
            _videoView.Width = Math.Max(1, fitWidth);
            _videoView.Height = Math.Max(1, fitHeight);
            return;
        }

        // The WebView fills the whole host without aspect fitting.
        if (!VideoHost.IsVisible || _videoWebView is null)
        {
            return;
        }

        var surfaceWidth = Math.Max(1, VideoHost.Bounds.Width);
        var surfaceHeight = Math.Max(1, VideoHost.Bounds.Height);
        VideoSurfaceHost.Width = surfaceWidth;
        VideoSurfaceHost.Height = surfaceHeight;

        _videoWebView.Width = surfaceWidth;
        _videoWebView.Height = surfaceHeight;
    }

    private void UpdateVideoTimeTextFromSlider()
    {
        if (_videoWebView is null && _mediaPlayer is null)
        {
            return;
        }

        // When a LibVLC player exists its length is used, otherwise the last WebView duration is
        // used. For example, slider 500/1000 on a 90000 ms video shows 00:45.
        var length = Math.Max(0, _mediaPlayer?.Length ?? _videoDurationMs);
        var time = length <= 0 ? 0 : (long)(length * (VideoPositionSlider.Value / VideoPositionSlider.Maximum));
        UpdateVideoTimeLabels(time, length);
    }

    private void UpdateVideoTimeLabels(long time, long length)
    {
        VideoCurrentTimeTextBlock.Text = FormatDuration(time);
        VideoDurationTextBlock.Text = FormatDuration(length);
    }

    private async void OnVideoNavigationCompleted(object? sender, WebViewUrlLoadedEventArg e)
    {
        // A successful navigation needs no action. Only a failure tries the local-file fallback.
        if (e.IsSuccess)
        {
            return;
        }

        // The failure screen is shown only when the fallback was not attempted or could not start.
        if (!await TryFallbackToLocalWebVideoAsync(LocalizedText.T("WebView 导航失败")))
        {
            ShowVideoPlaybackFailure(LocalizedText.T("视频加载失败，请稍后重试"));
        }
    }

    private async void OnVideoWebMessageReceived(object? sender, WebViewMessageReceivedEventArgs e)
    {
        var message = e.Message?.Trim();
        // Messages from the page are matched by prefix "video-error" or exact "video-ended",
        // ignoring case and surrounding whitespace. Other messages are ignored.
        if (message?.StartsWith("video-error", StringComparison.OrdinalIgnoreCase) == true)
        {
            if (!await TryFallbackToLocalWebVideoAsync(LocalizedText.T("WebView 视频源播放失败：") + message))
            {
                ShowVideoPlaybackFailure(LocalizedText.T("视频加载失败，请稍后重试"));
            }
            return;
        }

        if (string.Equals(message, "video-ended", StringComparison.OrdinalIgnoreCase))
        {
            _isVideoPlaying = false;
            _hasVideoEnded = true;
            UpdatePlayPauseIcon();
        }
    }

    private async Task<bool> TryFallbackToLocalWebVideoAsync(string reason)
    {
        // The fallback applies only on Windows and at most once per window. The flag is set before
        // the download, so a fallback that fails is not retried.
        if (!OperatingSystem.IsWindows() || _isClosing || _isWebVideoLocalFallbackAttempted)
        {
            return false;
        }

        _isWebVideoLocalFallbackAttempted = true;
        WriteVideoPreviewLog($"{reason}，{LocalizedText.T("尝试本地缓存播放")}", null);
        LoadingTextBlock.Text = LocalizedText.T("正在切换本地播放...");
        LoadingHost.IsVisible = true;

        try
        {
            // The file may still be downloading, so existence is checked again after the await,
            // along with whether the window closed meanwhile.
            var localPath = await EnsureLocalFileAsync();
            if (_isClosing || string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
            {
                return false;
            }

            LoadWebVideoSource(new Uri(localPath).AbsoluteUri);
            return true;
        }
        catch (Exception ex)
        {
            WriteVideoPreviewLog(LocalizedText.T("本地缓存播放切换失败"), ex);
            return false;
        }
    }

    /// <summary>
    /// This stops the timer, hides the video and toolbar, and leaves the message in the loading
    /// overlay. An empty message falls back to a generic text.
    /// </summary>
    private void ShowVideoPlaybackFailure(string message, Exception? exception = null)
    {
        _videoTimer.Stop();
        _isVideoPlaying = false;
        LoadingTextBlock.Text = string.IsNullOrWhiteSpace(message) ? LocalizedText.T("视频播放失败") : message;
        LoadingHost.IsVisible = true;
        VideoHost.IsVisible = false;
        VideoToolbar.IsVisible = false;
        UpdatePlayPauseIcon();
        WriteVideoPreviewLog(message, exception);
    }

    private static string ResolveVideoFailureText(Exception exception)
    {
        // On Windows, any exception whose type name contains "WebView", and native-load failures,
        // map to a component-initialisation message. Everything else maps to a generic retry
        // message.
        if (OperatingSystem.IsWindows() && (exception.GetType().Name.Contains("WebView", StringComparison.OrdinalIgnoreCase) ||
                                           exception is DllNotFoundException or BadImageFormatException))
        {
            return LocalizedText.T("视频组件初始化失败，请检查 WebView2 运行环境");
        }

        return LocalizedText.T("视频播放失败，请稍后重试");
    }

    private static void WriteVideoPreviewLog(string message, Exception? exception)
    {
        try
        {
            var directory = AppRuntimePaths.AppDataDirectory;
            Directory.CreateDirectory(directory);
            // Each entry holds a round-trip timestamp, the message and the exception text, which
            // is empty when the exception is null. Entries are appended to a log file in the app
            // data directory, which is created if missing.
            File.AppendAllText(
                Path.Combine(directory, "video-preview.log"),
                $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch
        {
            // Logging must never create a second preview failure.
        }
    }

    private void RestartVideoPlayback()
    {
        // The LibVLC restart needs both the player and the media. Stop followed by Play(_media)
        // starts over from the beginning.
        if (_mediaPlayer is not null && _media is not null)
        {
            _hasVideoEnded = false;
            _isUpdatingVideoPosition = true;
            try
            {
                VideoPositionSlider.Value = 0;
            }
            finally
            {
                _isUpdatingVideoPosition = false;
            }

            UpdateVideoTimeLabels(0, Math.Max(0, _mediaPlayer.Length));
            try
            {
                _mediaPlayer.Stop();
                _mediaPlayer.Play(_media);
                // The selected rate and the track aspect ratio are applied again after the media
                // restarts.
                ApplySelectedVideoRate();
                ApplyVideoAspectRatioFromTracks();
            }
            catch
            {
                // A failed restart only updates the loading text. The slider and labels have
                // already been reset to 0.
                LoadingTextBlock.Text = LocalizedText.T("视频播放失败");
            }

            return;
        }

        if (_videoWebView is null)
        {
            return;
        }

        _hasVideoEnded = false;
        _isUpdatingVideoPosition = true;
        try
        {
            VideoPositionSlider.Value = 0;
        }
        finally
        {
            _isUpdatingVideoPosition = false;
        }

        UpdateVideoTimeLabels(0, Math.Max(0, _videoDurationMs));
        // The WebView restart seeks to 0 with play set to true, then sends the selected rate
        // again.
        ExecuteVideoScriptAsync("window.impcSeek && window.impcSeek(0, true);");
        ApplySelectedVideoRate();
    }

    private bool IsVideoAtEnd()
    {
        if (_mediaPlayer is not null)
        {
            try
            {
                var length = _mediaPlayer.Length;
                // Playback within 500 ms of the length counts as ended. For example, Time 59600 of
                // Length 60000 is at the end. An unknown length of 0 never is.
                return length > 0 && _mediaPlayer.Time >= length - 500;
            }
            catch
            {
                return false;
            }
        }

        // On the WebView path, either the page's ended message or the same 500 ms window against
        // the last snapshot counts as ended.
        return _hasVideoEnded || (_videoDurationMs > 0 && _videoCurrentMs >= _videoDurationMs - 500);
    }

    private async void OnSaveAsClicked(object? sender, RoutedEventArgs e)
    {
        try
        {
            // The file is downloaded or taken from the cache first. If it is not available yet,
            // only the overlay text is changed.
            var sourcePath = await EnsureLocalFileAsync();
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
            {
                LoadingTextBlock.Text = LocalizedText.T("文件尚未缓存完成");
                return;
            }

            var target = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                SuggestedFileName = BuildSuggestedFileName(sourcePath),
                Title = LocalizedText.T("另存为")
            });
            if (target is null)
            {
                return;
            }

            // The cached file is copied byte for byte into the stream the picker returned. Both
            // streams are disposed asynchronously when the method ends.
            await using var source = File.OpenRead(sourcePath);
            await using var output = await target.OpenWriteAsync();
            await source.CopyToAsync(output);
        }
        catch (Exception ex)
        {
            // Any failure here, including picker or copy errors, is logged and not shown to the
            // user.
            AppDebugLog.Exception("media.preview.saveas", ex);
        }
    }

    private async void OnRevealInFolderClicked(object? sender, RoutedEventArgs e)
    {
        var localPath = await EnsureLocalFileAsync();
        if (string.IsNullOrWhiteSpace(localPath) || !File.Exists(localPath))
        {
            LoadingTextBlock.Text = LocalizedText.T("文件尚未缓存完成");
            return;
        }

        RevealInFileManager(localPath);
    }

    private async Task<string> EnsureLocalFileAsync()
    {
        // A remembered path is reused only while the file still exists on disk. Otherwise the
        // cache is asked again.
        if (!string.IsNullOrWhiteSpace(_localFilePath) && File.Exists(_localFilePath))
        {
            return _localFilePath;
        }

        var path = await MediaDiskCache.GetFilePathAsync(_url, HttpClient);
        // A null result is stored as an empty string, so the next call fails the whitespace check
        // and asks the cache again.
        _localFilePath = path ?? string.Empty;
        return _localFilePath;
    }

    private static string BuildSuggestedFileName(string path)
    {
        var extension = Path.GetExtension(path);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".bin";
        }

        // The name uses the local time plus the source extension, such as media-<date>-<time>.mp4.
        // Paths without an extension get .bin.
        return $"media-{DateTime.Now:yyyyMMdd-HHmmss}{extension}";
    }

    private static void RevealInFileManager(string path)
    {
        try
        {
            // macOS uses `open -R` to select the file in Finder. Windows passes `/select,` and the
            // path as a single Explorer argument. Other systems can only open the containing
            // folder with xdg-open.
            if (OperatingSystem.IsMacOS())
            {
                // ArgumentList with UseShellExecute off passes the path as a separate argument, so
                // spaces in it need no manual quoting.
                var osaScript = new ProcessStartInfo("open")
                {
                    UseShellExecute = false
                };
                osaScript.ArgumentList.Add("-R");
                osaScript.ArgumentList.Add(path);
                Process.Start(osaScript);
                return;
            }

            if (OperatingSystem.IsWindows())
            {
                var explorer = new ProcessStartInfo("explorer.exe")
                {
                    UseShellExecute = false
                };
                explorer.ArgumentList.Add("/select," + path);
                Process.Start(explorer);
                return;
            }

            var xdgOpen = new ProcessStartInfo("xdg-open")
            {
                UseShellExecute = false
            };
            xdgOpen.ArgumentList.Add(Path.GetDirectoryName(path) ?? ".");
            Process.Start(xdgOpen);
        }
        catch
        {
            // Ignore shell failures.
        }
    }

    private static string FormatDuration(long milliseconds)
    {
        var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return time.TotalHours >= 1
            ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
            : time.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
            return;
        }

        // The zero key fits the image and the one key sets 100% zoom, but only for images. Escape
        // closes the window for every kind.
        if (_kind == Shared.FilePreviewKind.Image && e.Key is Key.D0 or Key.NumPad0)
        {
            FitImageToViewport();
            return;
        }

        if (_kind == Shared.FilePreviewKind.Image && e.Key is Key.D1 or Key.NumPad1)
        {
            SetImageZoom(1d);
            return;
        }

        // Space toggles video playback, and only this branch marks the key handled.
        if (_kind == Shared.FilePreviewKind.Video && e.Key == Key.Space)
        {
            OnVideoPlayPauseClicked(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // `_isClosing` is set first, so async handlers that resume after their awaits see it and
        // stop touching the UI.
        _isClosing = true;
        _qrCodeDetectionCts.Cancel();
        _qrCodeDetectionCts.Dispose();
        _videoTimer.Stop();
        ClearPreviewAnimatedImage();
        PreviewImage.Source = null;

        var disposedMediaPlayer = _mediaPlayer;
        var disposedMedia = _media;
        var disposedLibVlc = _libVlc;
        var videoView = _videoView;
        try
        {
            if (disposedMediaPlayer is not null)
            {
                // Player events are unhooked before Stop, so the callbacks that stopping may raise
                // do not reach this window's handlers.
                disposedMediaPlayer.Playing -= OnMediaPlayerPlaying;
                disposedMediaPlayer.Paused -= OnMediaPlayerPaused;
                disposedMediaPlayer.Stopped -= OnMediaPlayerStopped;
                disposedMediaPlayer.EndReached -= OnMediaPlayerEndReached;
                disposedMediaPlayer.EncounteredError -= OnMediaPlayerEncounteredError;
            }

            if (videoView is not null)
            {
                // The video view is detached from the player before the player stops and before
                // the surface children are cleared.
                videoView.MediaPlayer = null;
            }

            disposedMediaPlayer?.Stop();

            if (_videoWebView is not null)
            {
                _videoWebView.NavigationCompleted -= OnVideoNavigationCompleted;
                _videoWebView.WebMessageReceived -= OnVideoWebMessageReceived;
                _videoWebView.Stop();
            }
        }
        catch
        {
            // Player shutdown can raise native exceptions while WebView2/libvlc is still finalizing.
        }

        VideoSurfaceHost.Children.Clear();
        VideoHost.SizeChanged -= OnVideoHostSizeChanged;
        PropertyChanged -= OnWindowPropertyChanged;

        // The fields are nulled so timer ticks and other handlers that run later take their
        // null-player early returns.
        _mediaPlayer = null;
        _media = null;
        _libVlc = null;
        _videoWebView = null;
        _videoView = null;

        DisposeVlcVideoLater(disposedMediaPlayer, disposedMedia, disposedLibVlc);
    }

    /// <summary>
    /// Disposal runs on the thread pool after a 500 ms delay, in the order player, media, LibVLC
    /// instance. Errors are swallowed because native callbacks may still be finishing.
    /// </summary>
    private static void DisposeVlcVideoLater(MediaPlayer? mediaPlayer, LibVLCSharp.Shared.Media? media, LibVLC? libVlc)
    {
        if (mediaPlayer is null && media is null && libVlc is null)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            await Task.Delay(500);
            try
            {
                mediaPlayer?.Dispose();
                media?.Dispose();
                libVlc?.Dispose();
            }
            catch
            {
                // LibVLC and native codecs may still be finalizing after ended/error callbacks.
            }
        });
    }

    private async Task DetectQrCodeAsync(byte[] imageBytes, CancellationToken cancellationToken)
    {
        try
        {
            // Decoding runs on the calling context. The field, the menu and the subtitle are then
            // updated on the UI thread.
            var content = await QrCodeImageDecoder.DecodeAsync(imageBytes, cancellationToken);
            // Blank or whitespace-only decode results leave the menu unchanged, so the QR item
            // appears only when content was found.
            if (_isClosing || string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                _detectedQrContent = content.Trim();
                RebuildPreviewMenuItems();
                SubtitleTextBlock.Text = LocalizedText.T("滚轮缩放，拖动查看细节，右键可识别二维码或保存图片");
            });
        }
        catch (OperationCanceledException)
        {
            // Preview closed before detection completed.
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("media.preview.qrcode.detect", ex);
        }
    }

    private void RebuildPreviewMenuItems()
    {
        var items = new List<FloatingContextMenuItem>();
        if (_kind == Shared.FilePreviewKind.Image && !string.IsNullOrWhiteSpace(_detectedQrContent))
        {
            // The lambda reads `_detectedQrContent` when it is clicked, not when the menu is
            // built, and discards the returned task. The QR item is listed before the file items.
            items.Add(new FloatingContextMenuItem("识别图中二维码", QrCodeMenuIcon, () => _ = HandleQrCodeAsync(_detectedQrContent)));
        }

        // The file items (save as, reveal) are added for every preview kind.
        items.AddRange(CreateFilePreviewMenuItems());
        _previewMenuItems = items.ToArray();
    }

    private FloatingContextMenuItem[] CreateFilePreviewMenuItems()
    {
        return new[]
        {
            new FloatingContextMenuItem(
                "另存为",
                Geometry.Parse("M12 3 V14 M8 10 L12 14 L16 10 M5 19 H19"),
                () => OnSaveAsClicked(this, new RoutedEventArgs())),
            new FloatingContextMenuItem(
                OperatingSystem.IsMacOS() ? "在 Finder 中显示" : "在文件夹中显示",
                Geometry.Parse("M3 6.5 C3 5.7 3.7 5 4.5 5 H9 L11 7 H19.5 C20.3 7 21 7.7 21 8.5 V17.5 C21 18.3 20.3 19 19.5 19 H4.5 C3.7 19 3 18.3 3 17.5 Z"),
                () => OnRevealInFolderClicked(this, new RoutedEventArgs()))
        };
    }

    private async Task HandleQrCodeAsync(string rawContent)
    {
        var payload = QrCodePayloadParser.Parse(rawContent);
        // External links and plain text open local dialogs. Every other kind is resolved in-app.
        switch (payload.Kind)
        {
            case QrCodePayloadKind.ExternalLink:
                ShowQrExternalLinkDialog(payload);
                return;
            case QrCodePayloadKind.Plain:
                ShowQrTextDialog(payload.RawContent);
                return;
            default:
                await ResolveInternalQrCodeAsync(payload);
                break;
        }
    }

    private async Task ResolveFriendQrCodeAsync(string token)
    {
        // Cancelling the shared detection source, which happens on close, cancels this lookup.
        var result = await _shellViewModel.ResolveFriendQrCodeAsync(token, _qrCodeDetectionCts.Token);
        if (_isClosing)
        {
            return;
        }

        // The dialog is hidden and this window closed before the shell shows the profile.
        HideQrDialog();
        Close();
        _shellViewModel.ShowQrCodeFriendProfile(result, token);
    }

    private async Task ResolveGroupQrCodeAsync(string token)
    {
        var result = await _shellViewModel.ResolveGroupQrCodeAsync(token, _qrCodeDetectionCts.Token);
        if (_isClosing)
        {
            return;
        }

        HideQrDialog();
        Close();
        _shellViewModel.ShowQrCodeGroupProfile(result, token);
    }

    private void ShowQrExternalLinkDialog(QrCodePayload payload)
    {
        QrDialogTitleTextBlock.Text = LocalizedText.T("打开外部链接");
        QrDialogMessageTextBlock.Text = string.Format(LocalizedText.T("即将前往 {0}"), payload.ExternalHost);
        // The normalised absolute URI is shown when one was parsed, otherwise the raw text.
        QrDialogContentTextBox.Text = payload.ExternalUri?.AbsoluteUri ?? payload.RawContent;
        QrDialogContentTextBox.IsVisible = true;
        QrDialogCancelButton.IsVisible = true;
        ConfigureQrDialogButtons(true);
        QrDialogConfirmButton.Content = LocalizedText.T("继续打开");
        QrDialogConfirmButton.IsVisible = true;
        QrDialogProgressBar.IsVisible = false;
        // The action is stored, not run. When invoked, it hides the dialog and opens the link,
        // showing an alert if `ExternalLinkService.Open` returns false.
        _pendingQrDialogAction = () =>
        {
            HideQrDialog();
            if (!ExternalLinkService.Open(payload.ExternalUri?.AbsoluteUri ?? payload.RawContent))
            {
                ShowQrAlert("无法打开链接", "链接无效或系统浏览器暂时不可用。");
            }
        };
        QrResultDialog.IsVisible = true;
    }

    private void ShowQrTextDialog(string content)
    {
        QrDialogTitleTextBlock.Text = LocalizedText.T("二维码内容");
        QrDialogMessageTextBlock.Text = LocalizedText.T("识别到以下文本内容");
        QrDialogContentTextBox.Text = content;
        QrDialogContentTextBox.IsVisible = true;
        // Plain text has only a confirm button, and its stored action just hides the dialog.
        QrDialogCancelButton.IsVisible = false;
        ConfigureQrDialogButtons(false);
        QrDialogConfirmButton.Content = LocalizedText.T("确定");
        QrDialogConfirmButton.IsVisible = true;
        QrDialogProgressBar.IsVisible = false;
        _pendingQrDialogAction = HideQrDialog;
        QrResultDialog.IsVisible = true;
    }

    private void ShowQrBusy(string message)
    {
        QrDialogTitleTextBlock.Text = LocalizedText.T("识别图中二维码");
        // The message is passed through localization here, so callers give the untranslated key.
        QrDialogMessageTextBlock.Text = LocalizedText.T(message);
        QrDialogContentTextBox.IsVisible = false;
        QrDialogCancelButton.IsVisible = false;
        ConfigureQrDialogButtons(false);
        QrDialogConfirmButton.IsVisible = false;
        QrDialogProgressBar.IsVisible = true;
        // While busy no action is pending, and neither confirm nor cancel is visible. Only the
        // progress bar shows.
        _pendingQrDialogAction = null;
        QrResultDialog.IsVisible = true;
    }
}
