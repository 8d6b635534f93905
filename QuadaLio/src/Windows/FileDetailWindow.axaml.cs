/*
 * Shows one chat file message in a window and runs three actions on its source: preview (an in-app
 * viewer for images and videos, the default app otherwise), opening through an app chooser, and
 * saving to a place the user picks. Every action goes through RunFileActionAsync, which sets the
 * shared _busy flag, refreshes the buttons and passes in the window-lifetime token. A source may
 * be a local path, a file URI or an http(s) URL. EnsureLocalFileAsync turns each into a local
 * file, caching downloads under a temp folder keyed by a hash of the source.
 * CopySourceToStreamAsync and CopyWithProgressAsync move the bytes and drive the progress display.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using QuadaLio.Localization;
using QuadaLio.Media;
using QuadaLio.ViewModels;

using AP = Avalonia.Platform;

namespace QuadaLio.Windows;

public partial class FileDetailWindow : Window
{
    /// <summary>
    /// Static, so all windows share one client and its connections.
    /// </summary>
    private static readonly HttpClient HttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };
    /// <summary>
    /// Its token goes to every file action, and OnClosed cancels it, so closing the window stops
    /// pending reads, writes and HTTP requests.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCts = new();
    private ChatMessageItemViewModel? _message;
    /// <summary>
    /// Set for the whole of a file action; each click handler returns early while it is true, so
    /// only one action runs at a time.
    /// </summary>
    private bool _busy;

    public FileDetailWindow()
    {
        InitializeComponent();
        // Subscribed here, so the chained constructor also gets the cleanup on close.
        Closed += OnClosed;
    }

    /// <summary>
    /// Chains to the parameterless constructor so the controls exist before ConfigureInterface
    /// fills them.
    /// </summary>
    public FileDetailWindow(ChatMessageItemViewModel message) : this()
    {
        _message = message;
        ConfigureInterface();
    }

    private void ConfigureInterface()
    {
        // Null only after the parameterless constructor; the controls then keep their markup
        // defaults.
        if (_message is null) return;

        Title = LocalizedText.T("文件详情");
        TitleTextBlock.Text = Title;
        FileNameTextBlock.Text = string.IsNullOrWhiteSpace(_message.FileName)
            ? LocalizedText.T("未命名文件")
            : _message.FileName;
        // The size is appended after a separator only when it is present; otherwise only the type
        // text is shown.
        FileMetaTextBlock.Text = string.IsNullOrWhiteSpace(_message.FileSizeText)
            ? _message.FileTypeText
            : $"{_message.FileTypeText}  ·  {_message.FileSizeText}";
        FileIconImage.Source = _message.FileIconBitmap;
        OpenOtherTextBlock.Text = LocalizedText.T("用其他应用打开");
        DownloadTextBlock.Text = LocalizedText.T("下载文件");
        PreviewTextBlock.Text = LocalizedText.T("预览文件");
        // Visibility is decided once from the message's capabilities, while enabled state is
        // recomputed by UpdateActionAvailability whenever busy changes.
        OpenOtherButton.IsVisible = _message.CanOpenFileExternally;
        PreviewButton.IsVisible = _message.CanPreviewFile;
        UpdateActionAvailability();
    }

    private void OnCloseClicked(object? sender, RoutedEventArgs e) => Close();

    private void OnClosed(object? sender, EventArgs e)
    {
        // Cancel comes before Dispose so an awaiting action sees cancellation, which
        // RunFileActionAsync then swallows.
        _lifetimeCts.Cancel();
        _lifetimeCts.Dispose();
    }

    private async void OnPreviewClicked(object? sender, RoutedEventArgs e)
    {
        if (_message is null || _busy || !_message.CanPreviewFile) return;

        // Images and videos open in the in-app viewer straight from the URL, with no download and
        // no busy state; other kinds are made local and handed to the system's default app.
        if (_message.FilePreviewKind == Shared.FilePreviewKind.Image)
        {
            MediaPreviewService.OpenImage(this, _message.MediaPreviewUrl!);
            return;
        }

        if (_message.FilePreviewKind == Shared.FilePreviewKind.Video)
        {
            MediaPreviewService.OpenVideo(this, _message.MediaPreviewUrl!);
            return;
        }

        await RunFileActionAsync(async token => LaunchDefaultApplication(
            await EnsureLocalFileAsync(token)));
    }

    private async void OnOpenOtherClicked(object? sender, RoutedEventArgs e)
    {
        if (_message is null || _busy || !_message.CanOpenFileExternally) return;

        await RunFileActionAsync(async token =>
        {
            var localPath = await EnsureLocalFileAsync(token);
            LaunchApplicationChooser(localPath);
        });
    }

    private async void OnDownloadClicked(object? sender, RoutedEventArgs e)
    {
        // Download needs only a non-blank source, not the preview or external-open capability.
        if (_message is null || _busy || string.IsNullOrWhiteSpace(_message.MediaPreviewUrl)) return;

        // The picker runs before busy is set, so dismissing it (a null file) leaves the window
        // unchanged.
        var file = await StorageProvider.SaveFilePickerAsync(new AP.Storage.FilePickerSaveOptions
        {
            Title = LocalizedText.T("下载文件"),
            SuggestedFileName = SafeFileName(_message.FileName)
        });
        if (file is null) return;

        await RunFileActionAsync(async token =>
        {
            await using var output = await file.OpenWriteAsync();
            // Truncating stops an overwritten longer file from keeping its trailing bytes; a
            // non-seekable stream is written as opened.
            if (output.CanSeek)
            {
                output.SetLength(0);
            }

            await CopySourceToStreamAsync(_message.MediaPreviewUrl!, output, token);
            FeedbackTextBlock.Text = LocalizedText.T("文件下载完成");
        });
    }

    /// <summary>
    /// Hides stale feedback, shows progress and always clears busy in finally. Cancellation caused
    /// by closing the window ends silently; any other exception, including cancellation from
    /// another token, shows the generic failure text.
    /// </summary>
    private async Task RunFileActionAsync(Func<CancellationToken, Task> action)
    {
        SetBusy(true);
        FeedbackTextBlock.Text = string.Empty;
        try
        {
            await action(_lifetimeCts.Token);
        }
        catch (OperationCanceledException) when (_lifetimeCts.IsCancellationRequested)
        {
        }
        catch
        {
            FeedbackTextBlock.Text = LocalizedText.T("文件处理失败");
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Tried in order: an existing plain path (returned as a full path), an existing file URI (its
    /// local path), a cached copy, then a fresh download. Throws when there is no source.
    /// </summary>
    private async Task<string> EnsureLocalFileAsync(CancellationToken cancellationToken)
    {
        if (_message is null || string.IsNullOrWhiteSpace(_message.MediaPreviewUrl))
        {
            throw new InvalidOperationException("Missing file URL.");
        }

        var source = _message.MediaPreviewUrl.Trim();
        if (File.Exists(source))
        {
            return Path.GetFullPath(source);
        }

        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile && File.Exists(uri.LocalPath))
        {
            return uri.LocalPath;
        }

        // The folder is named from the hashed trimmed source, so the same source always reuses one
        // folder and different sources with the same file name don't collide.
        var cacheDirectory = Path.Combine(
            Path.GetTempPath(),
            "IMPC",
            "file-previews",
            CacheIdentity(source));
        Directory.CreateDirectory(cacheDirectory);
        var cachePath = Path.Combine(cacheDirectory, SafeFileName(_message.FileName));
        // A cached copy is reused as is, with no check against the source.
        if (File.Exists(cachePath))
        {
            return cachePath;
        }

        // The copy goes to a ".download" sibling and is moved into place only after it completes,
        // so a failed or cancelled download never leaves a partial file for the check above to
        // reuse.
        var temporaryPath = cachePath + ".download";
        try
        {
            await using (var output = new FileStream(
                temporaryPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                true))
            {
                await CopySourceToStreamAsync(source, output, cancellationToken);
            }

            File.Move(temporaryPath, cachePath, overwrite: true);
            return cachePath;
        }
        finally
        {
            // After a successful move the temporary file is gone; this only removes leftovers from
            // a failure.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Checks sources in the same order as EnsureLocalFileAsync. Local files report their Length as
    /// the expected size, while HTTP uses Content-Length, which can be null.
    /// </summary>
    private async Task CopySourceToStreamAsync(string source, Stream destination, CancellationToken cancellationToken)
    {
        if (File.Exists(source))
        {
            await using var input = new FileStream(
                source,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                true);
            await CopyWithProgressAsync(input, destination, input.Length, cancellationToken);
            return;
        }

        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) &&
            uri.IsFile &&
            File.Exists(uri.LocalPath))
        {
            await using var input = new FileStream(
                uri.LocalPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                81920,
                true);
            await CopyWithProgressAsync(input, destination, input.Length, cancellationToken);
            return;
        }

        // Anything that is neither an existing local file nor an absolute http or https URI is
        // rejected.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var remoteUri) ||
            (remoteUri.Scheme != Uri.UriSchemeHttp && remoteUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("Invalid file URL.");
        }

        // ResponseHeadersRead returns once headers arrive, so the body streams through the copy
        // loop with progress instead of being buffered first.
        using var response = await HttpClient.GetAsync(
            remoteUri,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken);
        // A non-success status throws, which RunFileActionAsync reports as a failure.
        response.EnsureSuccessStatusCode();
        await using var inputStream = await response.Content.ReadAsStreamAsync(cancellationToken);
        await CopyWithProgressAsync(
            inputStream,
            destination,
            response.Content.Headers.ContentLength,
            cancellationToken);
    }

    /// <summary>
    /// Copies 81920-byte chunks until ReadAsync returns zero, reporting the running total after
    /// each chunk and flushing at the end.
    /// </summary>
    private async Task CopyWithProgressAsync(
        Stream source,
        Stream destination,
        long? expectedLength,
        CancellationToken cancellationToken)
    {
        UpdateProgress(0, expectedLength);
        var buffer = new byte[81920];
        long totalWritten = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken);
            if (read <= 0) break;

            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            totalWritten += read;
            UpdateProgress(totalWritten, expectedLength);
        }

        await destination.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Entering busy resets the bar to indeterminate with a calculating label; leaving busy only
    /// hides the progress host.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        ProgressHost.IsVisible = busy;
        if (busy)
        {
            DownloadProgressBar.Value = 0;
            DownloadProgressBar.IsIndeterminate = true;
            ProgressStatusTextBlock.Text = LocalizedText.T("正在下载文件…");
            ProgressPercentTextBlock.Text = LocalizedText.T("计算中");
        }
        UpdateActionAvailability();
    }

    private void UpdateProgress(long written, long? expectedLength)
    {
        // Posted to the UI dispatcher so the controls are updated on the UI thread, whichever
        // thread the copy loop resumes on.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // A null or zero length counts as unknown, so the bar stays indeterminate.
            var hasKnownSize = expectedLength.GetValueOrDefault() > 0;
            DownloadProgressBar.IsIndeterminate = !hasKnownSize;
            if (!hasKnownSize)
            {
                ProgressPercentTextBlock.Text = LocalizedText.T("计算中");
                return;
            }

            // For example, 40960 of 163840 bytes gives 0.25, shown by P0 as "25%" in the current
            // culture's format. The clamp keeps a body longer than the announced length from going
            // past 1.
            var ratio = Math.Clamp((double)written / expectedLength!.Value, 0, 1);
            DownloadProgressBar.Value = ratio;
            ProgressPercentTextBlock.Text = $"{ratio:P0}";
        });
    }

    private void UpdateActionAvailability()
    {
        var hasSource = _message is not null && !string.IsNullOrWhiteSpace(_message.MediaPreviewUrl);
        DownloadButton.IsEnabled = hasSource && !_busy;
        OpenOtherButton.IsEnabled = hasSource && !_busy && _message?.CanOpenFileExternally == true;
        PreviewButton.IsEnabled = hasSource && !_busy && _message?.CanPreviewFile == true;
    }

    /// <summary>
    /// Replaces each character invalid in file names on this OS with '_', and blank input gets the
    /// localized untitled name. "." and ".." become "file" because they would name directories
    /// rather than files.
    /// </summary>
    private static string SafeFileName(string? value)
    {
        var name = string.IsNullOrWhiteSpace(value) ? LocalizedText.T("未命名文件") : value.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars())
        {
            name = name.Replace(invalid, '_');
        }

        return name == "." || name == ".." ? "file" : name;
    }

    private static string CacheIdentity(string source)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // SHA-256 yields 32 bytes, or 64 hex characters; only the first 24 are kept, lowercased.
        return Convert.ToHexString(bytes)[..24].ToLowerInvariant();
    }

    private static void LaunchDefaultApplication(string path)
    {
        // With shell execute, the OS opens the file with the application registered for it.
        Process.Start(new ProcessStartInfo(path)
        {
            UseShellExecute = true
        });
    }

    private static void LaunchApplicationChooser(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // Runs shell32's OpenAs_RunDLL entry with the path wrapped in quotes, any quote inside
            // it escaped with a backslash.
            Process.Start(new ProcessStartInfo
            {
                FileName = "rundll32.exe",
                Arguments = $"shell32.dll,OpenAs_RunDLL \"{path.Replace("\"", "\\\"")}\"",
                UseShellExecute = false
            });
            return;
        }

        // macOS uses open and other systems use xdg-open; ArgumentList passes the path as a single
        // argument without manual quoting.
        var opener = OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open";
        Process.Start(new ProcessStartInfo
        {
            FileName = opener,
            UseShellExecute = false,
            ArgumentList = { path }
        });
    }
}
