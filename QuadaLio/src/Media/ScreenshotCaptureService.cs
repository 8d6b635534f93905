/*
 * Lets the user capture a chosen screen region and returns a result holding a status, a PNG file
 * path and a message. On macOS it checks screen recording permission, then runs the system
 * screencapture tool, which writes straight to a temporary file. On Windows it opens the
 * ms-screenclip protocol and polls the clipboard sequence number, saving any new clipboard bitmap
 * to a temporary file. Both paths write under the folder from GetCaptureDirectory, and
 * DeleteTemporaryCapture removes files only inside that folder, so callers hand the returned path
 * back to it when done. Other systems get Unsupported.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using QuadaLio.Localization;

namespace QuadaLio.Media;

/// <summary>
/// Launches the Operating System's interactive screenshot tool and either imports
/// the resulting file or falls back to the native clipboard image.
/// </summary>
public static class ScreenshotCaptureService
{
    private const string CoreGraphicsFramework = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    /// <summary>
    /// Upper bound for the Windows polling loop; if no image arrives within it, the result is
    /// Cancelled.
    /// </summary>
    private static readonly TimeSpan WindowsCaptureTimeout = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Counter that Windows raises on every clipboard change, so comparing two readings detects a
    /// new capture without reading clipboard contents on each tick.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>
    /// Preflight reports the current permission without prompting; the request call below may show
    /// the system prompt.
    /// </summary>
    [DllImport(CoreGraphicsFramework)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGPreflightScreenCaptureAccess();

    [DllImport(CoreGraphicsFramework)]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool CGRequestScreenCaptureAccess();

    /// <summary>
    /// ConfigureAwait(true) resumes on the caller's context, which the Windows path relies on for
    /// window events and clipboard access.
    /// </summary>
    public static async Task<ScreenshotCaptureResult> CaptureRegionAsync(
        Window? owner,
        IClipboard? clipboard,
        CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsMacOS())
        {
            return await CaptureMacRegionAsync(cancellationToken).ConfigureAwait(true);
        }

        if (OperatingSystem.IsWindows())
        {
            return await CaptureWindowsRegionAsync(owner, clipboard, cancellationToken).ConfigureAwait(true);
        }

        return new(
            ScreenshotCaptureStatus.Unsupported,
            string.Empty,
            LocalizedText.T("当前系统暂不支持截图"));
    }

    /// <summary>
    /// Best effort: every exception is swallowed, and null or blank paths are ignored.
    /// </summary>
    public static void DeleteTemporaryCapture(string? filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        try
        {
            var captureDirectory = GetCaptureDirectory();
            var fullPath = Path.GetFullPath(filePath);
            // The directory string ends with a separator, so a path in a sibling folder such as
            // "screenshots2" does not match the prefix and is left alone.
            if (fullPath.StartsWith(captureDirectory, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(fullPath))
            {
                File.Delete(fullPath);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Writes directly to a fresh path; every exit other than success deletes that path so no
    /// partial file remains.
    /// </summary>
    private static async Task<ScreenshotCaptureResult> CaptureMacRegionAsync(CancellationToken cancellationToken)
    {
        var capturePath = CreateCapturePath();
        try
        {
            if (!EnsureMacScreenCaptureAccess())
            {
                return Failed(LocalizedText.T("请允许IMPC使用屏幕录制权限，随后退出并重新打开应用再截图"));
            }

            using var process = new Process();
            process.StartInfo = new ProcessStartInfo
            {
                FileName = "/usr/sbin/screencapture",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            // -x mutes the sound, -i makes the capture interactive, -s limits it to mouse
            // selection and -t png sets the format.
            process.StartInfo.ArgumentList.Add("-x");
            process.StartInfo.ArgumentList.Add("-i");
            process.StartInfo.ArgumentList.Add("-s");
            process.StartInfo.ArgumentList.Add("-t");
            process.StartInfo.ArgumentList.Add("png");
            process.StartInfo.ArgumentList.Add(capturePath);

            if (!process.Start())
            {
                return Failed(LocalizedText.T("无法启动系统截图工具"));
            }

            // Reading stderr starts before the wait so a full pipe cannot stall the tool while it
            // is being awaited.
            var errorTask = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(true);
            var errorOutput = await errorTask.ConfigureAwait(true);

            if (process.ExitCode == 0 && IsValidCapture(capturePath))
            {
                return new(ScreenshotCaptureStatus.Captured, capturePath, string.Empty);
            }

            // Escaping the selection typically leaves no file and no stderr, giving Cancelled; any
            // stderr text is instead reported as a permission failure.
            DeleteTemporaryCapture(capturePath);
            if (!string.IsNullOrWhiteSpace(errorOutput))
            {
                return Failed(LocalizedText.T("无法截图，请在系统设置中允许屏幕录制权限"));
            }

            return new(ScreenshotCaptureStatus.Cancelled, string.Empty, string.Empty);
        }
        catch (OperationCanceledException)
        {
            DeleteTemporaryCapture(capturePath);
            return new(ScreenshotCaptureStatus.Cancelled, string.Empty, string.Empty);
        }
        catch
        {
            DeleteTemporaryCapture(capturePath);
            return Failed(LocalizedText.T("截图失败，请稍后重试"));
        }
    }

    /// <summary>
    /// Detects success by a clipboard change and detects abandonment by the owner window regaining
    /// focus after losing it.
    /// </summary>
    private static async Task<ScreenshotCaptureResult> CaptureWindowsRegionAsync(
        Window? owner,
        IClipboard? clipboard,
        CancellationToken cancellationToken)
    {
        // Taken before the tool opens, so any later change counts as a candidate capture.
        var initialSequence = GetClipboardSequenceNumber();
        var wasDeactivated = false;
        // MinValue is the sentinel meaning "not reactivated after a deactivation".
        var reactivatedAt = DateTimeOffset.MinValue;

        EventHandler? deactivatedHandler = null;
        EventHandler? activatedHandler = null;
        if (owner != null)
        {
            // The snipping overlay takes focus, so a later Activated marks the moment the user
            // returned.
            deactivatedHandler = (_, _) => wasDeactivated = true;
            activatedHandler = (_, _) =>
            {
                if (wasDeactivated)
                {
                    reactivatedAt = DateTimeOffset.UtcNow;
                }
            };
            owner.Deactivated += deactivatedHandler;
            owner.Activated += activatedHandler;
        }

        try
        {
            // A protocol link opened through the shell normally yields no process handle, so a
            // null result is not a failure; a link that cannot be opened throws instead.
            try
            {
                using var process = Process.Start(new ProcessStartInfo
                {
                    FileName = "ms-screenclip:",
                    UseShellExecute = true
                });
            }
            catch (Win32Exception)
            {
                return Failed(LocalizedText.T("无法启动系统截图工具"));
            }

            var startedAt = DateTimeOffset.UtcNow;
            while (DateTimeOffset.UtcNow - startedAt < WindowsCaptureTimeout)
            {
                // Polls about every 180 ms; the delay throws OperationCanceledException on
                // cancellation, handled below as Cancelled.
                await Task.Delay(180, cancellationToken).ConfigureAwait(true);

                // A change may be non-image content; then the save yields an empty path and
                // polling continues.
                if (GetClipboardSequenceNumber() != initialSequence)
                {
                    var capturePath = await TrySaveClipboardBitmapAsync(clipboard).ConfigureAwait(true);
                    if (IsValidCapture(capturePath))
                    {
                        return new(ScreenshotCaptureStatus.Captured, capturePath, string.Empty);
                    }
                }

                // An 800 ms grace lets the clipboard catch up after focus returns; reactivated at
                // t and still no image at a tick near t+900 ms gives Cancelled.
                if (reactivatedAt != DateTimeOffset.MinValue &&
                    DateTimeOffset.UtcNow - reactivatedAt > TimeSpan.FromMilliseconds(800))
                {
                    return new(ScreenshotCaptureStatus.Cancelled, string.Empty, string.Empty);
                }
            }

            return new(ScreenshotCaptureStatus.Cancelled, string.Empty, string.Empty);
        }
        catch (OperationCanceledException)
        {
            return new(ScreenshotCaptureStatus.Cancelled, string.Empty, string.Empty);
        }
        catch
        {
            return Failed(LocalizedText.T("截图失败，请稍后重试"));
        }
        finally
        {
            // Detaches both handlers so the window does not keep these closures alive after the
            // call.
            if (owner != null)
            {
                owner.Deactivated -= deactivatedHandler;
                owner.Activated -= activatedHandler;
            }
        }
    }

    /// <summary>
    /// Any exception yields an empty string, which IsValidCapture rejects, so the caller just keeps
    /// polling.
    /// </summary>
    private static async Task<string> TrySaveClipboardBitmapAsync(IClipboard? clipboard)
    {
        try
        {
            using var bitmap = await clipboard.TryGetBitmapAsync().ConfigureAwait(true);
            if (bitmap == null)
            {
                return string.Empty;
            }

            var path = CreateCapturePath();
            // Saving is dispatched to the UI thread at Background priority, and the path is
            // returned only after the save completes.
            await Dispatcher.UIThread.InvokeAsync(
                () => bitmap.Save(path),
                DispatcherPriority.Background);
            return path;
        }
        catch
        {
            return string.Empty;
        }
    }

    private static ScreenshotCaptureResult Failed(string message) =>
        new(ScreenshotCaptureStatus.Failed, string.Empty, message);

    private static string CreateCapturePath()
    {
        // The GUID keeps names unique even for two captures in the same second.
        var fileName = $"screenshot-{DateTimeOffset.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.png";
        return Path.Combine(GetCaptureDirectory(), fileName);
    }

    private static string GetCaptureDirectory()
    {
        var directory = Path.Combine(Path.GetTempPath(), "IMPC", "screenshots");
        Directory.CreateDirectory(directory);
        // The trailing separator is what makes the prefix check in DeleteTemporaryCapture exact.
        return Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
    }

    private static bool IsValidCapture(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return false;
        }

        try
        {
            // A file must exceed 32 bytes to count; an empty file fails.
            return new FileInfo(filePath).Length > 32;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Checks, asks once if needed, then checks again; any exception from the native calls is
    /// treated as no access.
    /// </summary>
    private static bool EnsureMacScreenCaptureAccess()
    {
        try
        {
            if (CGPreflightScreenCaptureAccess())
            {
                return true;
            }

            CGRequestScreenCaptureAccess();
            return CGPreflightScreenCaptureAccess();
        }
        catch
        {
            return false;
        }
    }
}
