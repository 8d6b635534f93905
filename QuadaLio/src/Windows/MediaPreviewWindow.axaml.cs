/*
 * Runs the media preview window's video playback and its small QR result dialog. The QR dialog is
 * one overlay whose confirm button runs whatever callback `_pendingQrDialogAction` holds. Video
 * playback has two paths. The libVLC path resolves and loads the native library once per process,
 * creates the player and its media, and parses metadata before starting playback. Player events
 * are posted back to the UI thread, and a timer poll keeps the slider, time labels and aspect
 * ratio in step. The other path builds an HTML page around a `<video>` element and drives it
 * through named `window.talnonia*` script functions, reading state back as a pipe-separated
 * snapshot.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using QuadaLio.Controls;
using QuadaLio.Localization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ImageSharpImage = SixLabors.ImageSharp.Image;

namespace QuadaLio.Windows;

public partial class MediaPreviewWindow : Window
{
    /// <summary>
    /// Reuses the QR dialog as a one-button alert. The content box and cancel button are hidden,
    /// and confirm is stretched across both columns. Confirm is armed to simply close the dialog.
    /// The title is localized, but the message is shown exactly as passed in.
    /// </summary>
    private void ShowQrAlert(string title, string message)
    {
        QrDialogTitleTextBlock.Text = LocalizedText.T(title);
        QrDialogMessageTextBlock.Text = message;
        QrDialogContentTextBox.IsVisible = false;
        QrDialogCancelButton.IsVisible = false;
        ConfigureQrDialogButtons(showCancel: false);
        QrDialogConfirmButton.Content = LocalizedText.T("确定");
        QrDialogConfirmButton.IsVisible = true;
        QrDialogProgressBar.IsVisible = false;
        _pendingQrDialogAction = HideQrDialog;
        QrResultDialog.IsVisible = true;
    }

    private void OnQrDialogConfirmClicked(object? sender, RoutedEventArgs e)
    {
        // The pending action is read and cleared before it runs. A second click therefore cannot
        // repeat it, and a callback that opens another dialog keeps the new action it sets.
        var callback = _pendingQrDialogAction;
        _pendingQrDialogAction = null;
        callback?.Invoke();
    }

    private void OnQrDialogCancelClicked(object? sender, RoutedEventArgs e)
    {
        HideQrDialog();
    }

    /// <summary>
    /// Clearing the pending action means a later confirm click can never run the callback of a
    /// dialog that is already closed.
    /// </summary>
    private void HideQrDialog()
    {
        _pendingQrDialogAction = null;
        QrResultDialog.IsVisible = false;
    }

    /// <summary>
    /// With cancel shown, confirm sits only in column 1. Without cancel, it starts at column 0 and
    /// spans two columns.
    /// </summary>
    private void ConfigureQrDialogButtons(bool showCancel)
    {
        Grid.SetColumn(QrDialogConfirmButton, showCancel ? 1 : 0);
        Grid.SetColumnSpan(QrDialogConfirmButton, showCancel ? 1 : 2);
    }

    /// <summary>
    /// Sets the window texts, then builds the libVLC player, media and events in the order they
    /// depend on each other, and starts playback. After that it swaps the loading host for the
    /// video host and starts the timer. Any exception on this path ends in
    /// `ShowVideoPlaybackFailure` with text from `ResolveVideoFailureText`.
    /// </summary>
    private async Task OpenVlcVideoAsync()
    {
        Title = LocalizedText.T("视频预览");
        TitleTextBlock.Text = LocalizedText.T("视频预览");
        SubtitleTextBlock.Text = LocalizedText.T("边播边加载，右键可另存为或定位文件");
        LoadingTextBlock.Text = LocalizedText.T("正在连接视频...");

        try
        {
            // `_url` counts as local only if a file exists there. An empty `_localFilePath` then
            // marks a network source for the media options and the parse mode below.
            _localFilePath = File.Exists(_url) ? _url : string.Empty;
            var source = string.IsNullOrWhiteSpace(_localFilePath) ? _url : _localFilePath;

            // The native library has to be located and its environment prepared before the first
            // `LibVLC` instance is constructed.
            InitializeLibVlcCore();
            var videoView = EnsureVideoView();

            _libVlc = new LibVLCSharp.Shared.LibVLC(CreateLibVlcOptions());
            _mediaPlayer = new LibVLCSharp.Shared.MediaPlayer(_libVlc)
            {
                EnableHardwareDecoding = true
            };
            // libVLC raises these events off the UI thread, so each handler posts its work to the
            // dispatcher.
            _mediaPlayer.Playing += OnMediaPlayerPlaying;
            _mediaPlayer.Paused += OnMediaPlayerPaused;
            _mediaPlayer.Stopped += OnMediaPlayerStopped;
            _mediaPlayer.EndReached += OnMediaPlayerEndReached;
            _mediaPlayer.EncounteredError += OnMediaPlayerEncounteredError;
            videoView.MediaPlayer = _mediaPlayer;

            _media = CreateVideoMedia(source);
            ApplyVideoMediaOptions(_media, isNetworkSource: string.IsNullOrWhiteSpace(_localFilePath));
            // The parse is awaited with an 800 ms timeout so the aspect ratio can be known before
            // the first frame. A failed parse does not stop playback.
            await ParseVideoMetadataAsync(isNetworkSource: string.IsNullOrWhiteSpace(_localFilePath));

            if (!_mediaPlayer.Play(_media))
            {
                ShowVideoPlaybackFailure(LocalizedText.T("视频播放启动失败，请稍后重试"), null);
                return;
            }

            // In libVLC a scale of 0 means fit the video to the view instead of using a fixed
            // zoom.
            _mediaPlayer.Scale = 0;
            ApplyVideoViewBounds();
            // The track check is queued at Background priority as one more chance once playback
            // has started. The bounds are reapplied at Loaded priority, after the newly visible
            // hosts have been laid out.
            Dispatcher.UIThread.Post(ApplyVideoAspectRatioFromTracks, DispatcherPriority.Background);

            LoadingHost.IsVisible = false;
            VideoHost.IsVisible = true;
            VideoToolbar.IsVisible = true;
            Dispatcher.UIThread.Post(ApplyVideoViewBounds, DispatcherPriority.Loaded);
            _videoTimer.Start();
        }
        catch (Exception ex)
        {
            ShowVideoPlaybackFailure(ResolveVideoFailureText(ex), ex);
        }
    }

    /// <summary>
    /// Creates the single `VideoView` on first use and makes it the only child of
    /// `VideoSurfaceHost`. Later calls return the same instance.
    /// </summary>
    private LibVLCSharp.Avalonia.VideoView EnsureVideoView()
    {
        if (_videoView is not null)
        {
            return _videoView;
        }

        _videoView = new LibVLCSharp.Avalonia.VideoView
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        VideoSurfaceHost.Children.Clear();
        VideoSurfaceHost.Children.Add(_videoView);
        return _videoView;
    }

    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private static readonly Geometry QrCodeMenuIcon = Geometry.Parse(
        "M4 4 H10 V10 H4 Z M6 6 V8 H8 V6 Z M14 4 H20 V10 H14 Z M16 6 V8 H18 V6 Z M4 14 H10 V20 H4 Z M6 16 V18 H8 V16 Z M14 14 H16 V16 H14 Z M18 14 H20 V18 H18 Z M14 18 H18 V20 H14 Z");

    /// <summary>
    /// Guards the static `_isLibVlcInitialized` so that `Core.Initialize` runs at most once per
    /// process, even if several windows open at the same time.
    /// </summary>
    private static readonly object LibVlcInitializationLock = new();

    private static void InitializeLibVlcCore()
    {
        lock (LibVlcInitializationLock)
        {
            if (_isLibVlcInitialized)
            {
                return;
            }

            // The environment is prepared before `Core.Initialize`, so native loading and plugin
            // lookup can see the resolved directory.
            var libVlcDirectory = ResolveLibVlcDirectory();
            PrepareLibVlcEnvironment(libVlcDirectory);

            // An empty directory leaves the choice to LibVLCSharp's default probing.
            if (string.IsNullOrWhiteSpace(libVlcDirectory))
            {
                LibVLCSharp.Shared.Core.Initialize();
            }
            else
            {
                LibVLCSharp.Shared.Core.Initialize(libVlcDirectory);
            }

            _isLibVlcInitialized = true;
        }
    }

    /// <summary>
    /// Probes candidate folders in order and returns the first one that contains the native library
    /// file. For example, an Arm64 Windows process checks `libvlc/win-arm64`, then
    /// `runtimes/win-arm64/native`, then `libvlc`, then the app folder itself. Any architecture
    /// other than X86 or Arm64 is treated as `win-x64`.
    /// </summary>
    private static string ResolveLibVlcDirectory()
    {
        var baseDir = AppContext.BaseDirectory;

        if (OperatingSystem.IsWindows())
        {
            var runtime = RuntimeInformation.ProcessArchitecture switch
            {
                Architecture.X86 => "win-x86",
                Architecture.Arm64 => "win-arm64",
                _ => "win-x64"
            };

            var candidates = new[]
            {
                Path.Combine(baseDir, "libvlc", runtime),
                // NuGet 标准 runtimes 子目录结构
                Path.Combine(baseDir, "runtimes", runtime, "native"),
                Path.Combine(baseDir, "libvlc"),
                // 兜底：程序根目录
                baseDir
            };

            foreach (var candidate in candidates)
            {
                if (File.Exists(Path.Combine(candidate, "libvlc.dll")))
                {
                    return candidate;
                }
            }

            // 未发现显式路径 — 使用默认探测
            return string.Empty;
        }

        // On macOS the app folder is checked before its `libvlc` subfolder.
        if (OperatingSystem.IsMacOS())
        {
            var macCandidates = new[]
            {
                baseDir,
                Path.Combine(baseDir, "libvlc")
            };

            foreach (var candidate in macCandidates)
            {
                if (File.Exists(Path.Combine(candidate, "libvlc.dylib")))
                {
                    return candidate;
                }
            }

            return string.Empty;
        }

        // Platforms other than Windows and macOS always fall back to default probing.
        return string.Empty;
    }

    /// <summary>
    /// Acts only on Windows with a resolved directory. It points `VLC_PLUGIN_PATH` at an existing
    /// `plugins` folder and prepends both folders to this process's `PATH`. The plugins folder is
    /// prepended second, so the final order is plugins, directory, then the old `PATH`.
    /// </summary>
    private static void PrepareLibVlcEnvironment(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory) || !OperatingSystem.IsWindows())
        {
            return;
        }

        var pluginPath = Path.Combine(directory, "plugins");
        if (Directory.Exists(pluginPath))
        {
            Environment.SetEnvironmentVariable("VLC_PLUGIN_PATH", pluginPath);
        }

        var currentPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        PrependPath(directory, ref currentPath);
        if (Directory.Exists(pluginPath))
        {
            PrependPath(pluginPath, ref currentPath);
        }

        Environment.SetEnvironmentVariable("PATH", currentPath);
    }

    /// <summary>
    /// The containment check is a case-insensitive substring test, so a path already present
    /// anywhere in `currentPath` is not added again. For example, adding `D:\vlc` to `C:\a` gives
    /// `D:\vlc;C:\a` on Windows.
    /// </summary>
    private static void PrependPath(string path, ref string currentPath)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        if (currentPath.Contains(path, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        currentPath = string.IsNullOrWhiteSpace(currentPath)
            ? path
            : path + Path.PathSeparator + currentPath;
    }

    /// <summary>
    /// Caching values are in milliseconds: 500 for files and 1200 for network and live sources.
    /// Late frames may be dropped or skipped to keep playback smooth. Windows disables the plugin
    /// cache, while other platforms insert hardware decoding as the first option.
    /// </summary>
    private static string[] CreateLibVlcOptions()
    {
        var options = new List<string>
        {
            "--file-caching=500",
            "--network-caching=1200",
            "--live-caching=1200",
            "--drop-late-frames",
            "--skip-frames",
            "--no-video-title-show"
        };

        var libVlcDirectory = ResolveLibVlcDirectory();
        var pluginPath = Path.Combine(libVlcDirectory, "plugins");
        if (Directory.Exists(pluginPath))
        {
            options.Add("--plugin-path=" + pluginPath);
        }

        if (OperatingSystem.IsWindows())
        {
            options.Add("--no-plugins-cache");
        }
        else
        {
            options.Insert(0, "--avcodec-hw=any");
        }

        return options.ToArray();
    }

    /// <summary>
    /// Uses one of three forms: the existing local path, the local path taken from an absolute
    /// `file:` URI, or the raw string as a network location. It throws when no `LibVLC` exists or
    /// the source is blank, and `OpenVlcVideoAsync` catches that.
    /// </summary>
    private LibVLCSharp.Shared.Media CreateVideoMedia(string source)
    {
        if (_libVlc is null)
        {
            throw new InvalidOperationException(LocalizedText.T("视频组件尚未初始化"));
        }

        var normalizedSource = (source ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedSource))
        {
            throw new InvalidOperationException(LocalizedText.T("视频地址无效"));
        }

        if (!string.IsNullOrWhiteSpace(_localFilePath))
        {
            return new LibVLCSharp.Shared.Media(_libVlc, _localFilePath, LibVLCSharp.Shared.FromType.FromPath);
        }

        if (Uri.TryCreate(normalizedSource, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return new LibVLCSharp.Shared.Media(_libVlc, uri.LocalPath, LibVLCSharp.Shared.FromType.FromPath);
        }

        return new LibVLCSharp.Shared.Media(_libVlc, normalizedSource, LibVLCSharp.Shared.FromType.FromLocation);
    }

    /// <summary>
    /// Per-media options carry a leading colon and use the same caching values as the global
    /// options. Network sources also reconnect over HTTP.
    /// </summary>
    private static void ApplyVideoMediaOptions(LibVLCSharp.Shared.Media media, bool isNetworkSource)
    {
        if (isNetworkSource)
        {
            media.AddOption(":network-caching=1200");
            media.AddOption(":http-reconnect=true");
            return;
        }

        media.AddOption(":file-caching=500");
    }

    private async Task ParseVideoMetadataAsync(bool isNetworkSource)
    {
        if (_media is null)
        {
            return;
        }

        try
        {
            var options = isNetworkSource
                ? LibVLCSharp.Shared.MediaParseOptions.ParseNetwork
                : LibVLCSharp.Shared.MediaParseOptions.ParseLocal;
            // `ConfigureAwait(true)` resumes on the UI thread, which the aspect-ratio code needs
            // because it updates the player and the view.
            await _media.Parse(options, 800, CancellationToken.None).ConfigureAwait(true);
            ApplyVideoAspectRatioFromTracks();
        }
        catch
        {
            // libVLC 会在播放时继续解析媒体；元数据预解析失败不阻断播放。
        }
    }

    /// <summary>
    /// First tries the player's live output size. Otherwise it takes the first video track with
    /// positive dimensions and scales the width by the sample aspect ratio. For example, 720×576
    /// with SAR 16/15 gives a display width of 768, so the ratio is 768:576. With no usable track
    /// it only re-lays out the view.
    /// </summary>
    private void ApplyVideoAspectRatioFromTracks()
    {
        if (_mediaPlayer is null || _media is null)
        {
            return;
        }

        try
        {
            if (TryApplyVideoSizeFromPlayer())
            {
                return;
            }

            foreach (var rawTrack in _media.Tracks)
            {
                var track = rawTrack;
                if (track.TrackType != LibVLCSharp.Shared.TrackType.Video)
                {
                    continue;
                }

                var video = track.Data.Video;
                if (video.Width <= 0 || video.Height <= 0)
                {
                    continue;
                }

                var displayWidth = video.Width;
                if (video.SarNum > 0 && video.SarDen > 0)
                {
                    displayWidth = (uint)Math.Round((double)video.Width * video.SarNum / video.SarDen);
                }

                SetVideoAspectRatio(displayWidth, video.Height);
                return;
            }

            ApplyVideoViewBounds();
        }
        catch
        {
            // 某些流媒体格式的轨道信息会延后可用，播放器后续仍会继续尝试探测。
        }
    }

    /// <summary>
    /// `Size(0, ...)` asks for video output 0. It reports false or zero dimensions until that
    /// output exists.
    /// </summary>
    private bool TryApplyVideoSizeFromPlayer()
    {
        if (_mediaPlayer is null)
        {
            return false;
        }

        try
        {
            uint width = 0;
            uint height = 0;
            if (!_mediaPlayer.Size(0, ref width, ref height) || width <= 0 || height <= 0)
            {
                return false;
            }

            SetVideoAspectRatio(width, height);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Pushes a "width:height" string to the player, for example "1920:1080" for a ratio of about
    /// 1.778. The layout is recomputed only when the ratio moves by more than 0.001 or the text
    /// changes, so repeated polls do not re-lay out every tick. Setting `_hasVideoAspectRatio`
    /// stops the timer from retrying.
    /// </summary>
    private void SetVideoAspectRatio(uint width, uint height)
    {
        if (_mediaPlayer is null || width <= 0 || height <= 0)
        {
            return;
        }

        var aspectRatio = width / (double)height;
        if (double.IsNaN(aspectRatio) || double.IsInfinity(aspectRatio) || aspectRatio <= 0)
        {
            return;
        }

        var ratioText = width + ":" + height;
        var changed = Math.Abs(_videoAspectRatio - aspectRatio) > 0.001 ||
                      !string.Equals(_videoAspectRatioText, ratioText, StringComparison.Ordinal);

        _hasVideoAspectRatio = true;
        _videoAspectRatio = aspectRatio;
        _videoAspectRatioText = ratioText;
        _mediaPlayer.AspectRatio = ratioText;
        _mediaPlayer.Scale = 0;

        if (changed)
        {
            ApplyVideoViewBounds();
        }
    }

    /// <summary>
    /// Maps the playback time onto the slider's range. For example, a length of 120000 ms, a time
    /// of 30000 ms and a maximum of 1000 give 250. The slider is left alone while the user is
    /// seeking or while the length is unknown. The aspect ratio is retried here until it is found.
    /// </summary>
    private void UpdateVlcVideoTimer()
    {
        if (_mediaPlayer is null)
        {
            return;
        }

        long length;
        long time;
        try
        {
            length = Math.Max(0, _mediaPlayer.Length);
            time = Math.Max(0, _mediaPlayer.Time);
        }
        catch
        {
            return;
        }

        if (length > 0 && !_isVideoSeeking)
        {
            var maximum = VideoPositionSlider.Maximum;
            // The flag is raised around the programmatic assignment and reset in `finally`, so the
            // change is marked as coming from the timer and not from the user.
            _isUpdatingVideoPosition = true;
            try
            {
                VideoPositionSlider.Value = Math.Clamp(time * maximum / length, 0, maximum);
            }
            finally
            {
                _isUpdatingVideoPosition = false;
            }
        }

        UpdateVideoTimeLabels(time, length);
        if (!_hasVideoAspectRatio)
        {
            ApplyVideoAspectRatioFromTracks();
        }

        UpdatePlayPauseIcon();
    }

    /// <summary>
    /// Each handler does nothing visible once the window is closing. The Stopped and EndReached
    /// handlers still clear `_isVideoPlaying` in that case.
    /// </summary>
    private void OnMediaPlayerPlaying(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
            {
                return;
            }

            _isVideoPlaying = true;
            _hasVideoEnded = false;
            ApplyVideoAspectRatioFromTracks();
            UpdatePlayPauseIcon();
        });
    }

    private void OnMediaPlayerPaused(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (_isClosing)
            {
                return;
            }

            _isVideoPlaying = false;
            UpdatePlayPauseIcon();
        });
    }

    private void OnMediaPlayerStopped(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isVideoPlaying = false;
            if (!_isClosing)
            {
                UpdatePlayPauseIcon();
            }
        });
    }

    /// <summary>
    /// Pins the slider to its maximum and shows length/length, so the display reads the full
    /// duration even if the player's final `Time` falls short.
    /// </summary>
    private void OnMediaPlayerEndReached(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            _isVideoPlaying = false;
            _hasVideoEnded = true;
            _isUpdatingVideoPosition = true;
            try
            {
                VideoPositionSlider.Value = VideoPositionSlider.Maximum;
            }
            finally
            {
                _isUpdatingVideoPosition = false;
            }

            if (!_isClosing && _mediaPlayer is not null)
            {
                var length = Math.Max(0, _mediaPlayer.Length);
                UpdateVideoTimeLabels(length, length);
                UpdatePlayPauseIcon();
            }
        });
    }

    /// <summary>
    /// Errors are shown only while the window is open, so errors raised during teardown do not
    /// surface.
    /// </summary>
    private void OnMediaPlayerEncounteredError(object? sender, EventArgs e)
    {
        Dispatcher.UIThread.Post(() =>
        {
            if (!_isClosing)
            {
                ShowVideoPlaybackFailure(LocalizedText.T("视频播放失败，请稍后重试"), null);
            }
        });
    }

    /// <summary>
    /// This is a fire-and-forget `async void` method. Its `catch` keeps script failures from
    /// escaping onto the UI thread.
    /// </summary>
    private async void ExecuteVideoScriptAsync(string script)
    {
        if (_videoWebView is null || _isClosing)
        {
            return;
        }

        try
        {
            await NativeWebViewScriptExecutor.ExecuteAsync(_videoWebView, script);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Calls the page's `talnoniaSnapshot` and expects "current|duration|playing|ended", with times
    /// in seconds, which it converts to milliseconds. For example, "12.5|60|true|false" becomes
    /// 12500, 60000, true and false. An empty result, fewer than four parts, or any unparsable
    /// field returns null. A non-finite duration becomes 0.
    /// </summary>
    private async Task<VideoSnapshot?> QueryVideoSnapshotAsync()
    {
        if (_videoWebView is null)
        {
            return null;
        }

        var raw = UnwrapScriptResult(await NativeWebViewScriptExecutor.ExecuteAsync(
            _videoWebView,
            "window.talnoniaSnapshot ? window.talnoniaSnapshot() : '';"));
        var parts = raw.Split('|');
        if (parts.Length < 4 ||
            !double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var currentSeconds) ||
            !double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var durationSeconds) ||
            !bool.TryParse(parts[2], out var isPlaying) ||
            !bool.TryParse(parts[3], out var hasEnded))
        {
            return null;
        }

        var current = (long)Math.Round(Math.Max(0, currentSeconds) * 1000);
        var duration = double.IsFinite(durationSeconds)
            ? (long)Math.Round(Math.Max(0, durationSeconds) * 1000)
            : 0;
        return new VideoSnapshot(current, duration, isPlaying, hasEnded);
    }

    /// <summary>
    /// The script executor returns JSON, so a quoted result such as `"1|2|true|false"` is decoded
    /// to its plain text. A non-string JSON value makes deserialization throw, and the fallback
    /// then strips the surrounding quotes. Blank input or "null" gives an empty string.
    /// </summary>
    private static string UnwrapScriptResult(string? result)
    {
        if (string.IsNullOrWhiteSpace(result) || result == "null")
        {
            return string.Empty;
        }

        try
        {
            return JsonSerializer.Deserialize<string>(result) ?? result;
        }
        catch
        {
            return result.Trim('"');
        }
    }

    private static string ResolveVideoSource(string localFilePath, string originalUrl)
    {
        if (!string.IsNullOrWhiteSpace(localFilePath) && File.Exists(localFilePath))
        {
            return new Uri(localFilePath).AbsoluteUri;
        }

        var normalized = (originalUrl ?? string.Empty).Trim();
        if (Uri.TryCreate(normalized, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return uri.AbsoluteUri;
        }

        return normalized;
    }

    private static string BuildVideoPreviewHtml(string source)
    {
        // JSON serialization turns the source into a valid JavaScript string literal, so quotes
        // and backslashes in the path cannot break the script. When WebView messaging is
        // available, the page posts "video-error|code|src" and "video-ended". `talnoniaPlay`
        // rewinds to 0 after the end. `talnoniaSeek` clamps negative times, and `talnoniaSetRate`
        // ignores non-positive rates.
        var encodedSource = JsonSerializer.Serialize(source);
        // Raw interpolated string with $$: only {{...}} interpolates, so the single braces of the
        // CSS and JavaScript pass through unchanged. The window.talnonia* functions are the
        // contract the host calls by name, and the snapshot field order must match
        // QueryVideoSnapshotAsync.
        return $$"""
<!doctype html>
<html>
<head>
  <meta charset="utf-8">
  <meta http-equiv="Content-Security-Policy" content="default-src 'self' data: blob: file: http: https:; media-src * data: blob: file: http: https:; script-src 'unsafe-inline'; style-src 'unsafe-inline'; img-src * data: blob: file: http: https:;">
  <style>
    html, body {
      width: 100%;
      height: 100%;
      margin: 0;
      overflow: hidden;
      background: #000;
    }
    #player {
      width: 100vw;
      height: 100vh;
      display: block;
      background: #000;
      object-fit: contain;
    }
    #hint {
      position: fixed;
      inset: 0;
      display: none;
      align-items: center;
      justify-content: center;
      color: #c8d7ea;
      font: 14px -apple-system, BlinkMacSystemFont, "Segoe UI", sans-serif;
      pointer-events: none;
      background: rgba(0, 0, 0, .45);
    }
  </style>
</head>
<body>
  <video id="player" playsinline webkit-playsinline autoplay preload="metadata"></video>
  <div id="hint">视频加载失败，请稍后重试</div>
  <script>
    const source = {{encodedSource}};
    const video = document.getElementById('player');
    const hint = document.getElementById('hint');
    video.src = source;
    video.addEventListener('error', () => {
      hint.style.display = 'flex';
      const errorCode = video.error ? video.error.code : 0;
      postHostMessage('video-error|' + errorCode + '|' + (video.currentSrc || source));
    });
    video.addEventListener('ended', () => postHostMessage('video-ended'));
    document.addEventListener('contextmenu', event => event.preventDefault());

    function postHostMessage(message) {
      try {
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.postMessage(message);
        }
      } catch (_) {
      }
    }

    window.talnoniaSnapshot = function () {
      const duration = Number.isFinite(video.duration) ? video.duration : 0;
      return [video.currentTime || 0, duration, !video.paused && !video.ended, video.ended].join('|');
    };
    window.talnoniaPlay = function () {
      if (video.ended) {
        video.currentTime = 0;
      }
      const promise = video.play();
      if (promise && promise.catch) {
        promise.catch(() => {});
      }
    };
    window.talnoniaPause = function () {
      video.pause();
    };
    window.talnoniaSeek = function (seconds, resume) {
      if (Number.isFinite(seconds)) {
        video.currentTime = Math.max(0, seconds);
      }
      if (resume) {
        window.talnoniaPlay();
      }
    };
    window.talnoniaSetRate = function (rate) {
      if (Number.isFinite(rate) && rate > 0) {
        video.playbackRate = rate;
      }
    };
  </script>
</body>
</html>
""";
    }
}
