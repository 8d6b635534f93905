/*
 * Records microphone audio to a temporary file and hands back its path, length in seconds and size
 * in bytes. VoiceRecorderService holds at most one session at a time and picks a backend by
 * platform. On Windows, NAudio WASAPI capture writes a WAV file. On macOS, an ffmpeg child process
 * records AAC into an .m4a file. Both backends build their result through the shared BuildResult,
 * and both delete the file on cancel or failure. Callers call StartAsync, then either StopAsync or
 * Cancel; Dispose cancels any session that is still open.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Localization;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace QuadaLio.Media;

internal sealed class VoiceRecorderService : IDisposable
{
    /// <summary>
    /// Null whenever nothing is recording; IsRecording and the guard in StartAsync both depend on
    /// this.
    /// </summary>
    private IVoiceRecordingSession? _session;

    public bool IsRecording => _session != null;

    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // A second start while a session is open is ignored rather than replacing it, so the
        // running session keeps its file and device.
        if (_session != null)
        {
            return;
        }

        if (OperatingSystem.IsWindows())
        {
            _session = await WindowsVoiceRecordingSession.StartAsync(cancellationToken);
            return;
        }

        if (OperatingSystem.IsMacOS())
        {
            _session = await FfmpegMacVoiceRecordingSession.StartAsync(cancellationToken);
            return;
        }

        throw new NotSupportedException(LocalizedText.T("当前系统暂不支持录音"));
    }

    public async Task<VoiceRecordingResult> StopAsync(CancellationToken cancellationToken = default)
    {
        // The field is cleared before awaiting the session, so the service is idle again even if
        // stopping throws.
        IVoiceRecordingSession session = _session ?? throw new InvalidOperationException(LocalizedText.T("当前没有正在录制的语音"));
        _session = null;
        return await session.StopAsync(cancellationToken);
    }

    public void Cancel()
    {
        // Swapping the field out first means the session is cancelled at most once through this
        // service, even if Cancel and Dispose are both called.
        IVoiceRecordingSession? session = _session;
        _session = null;
        session?.Cancel();
    }

    public void Dispose()
    {
        Cancel();
    }

    /// <summary>
    /// Rejects a missing or zero-length file and deletes it, so callers never get an empty
    /// recording. Duration is wall-clock time from session start to this call, rounded up with a
    /// floor of 1: 2.3 s gives 3, and 0.2 s gives 1.
    /// </summary>
    private static VoiceRecordingResult BuildResult(string filePath, DateTimeOffset startedAt)
    {
        FileInfo info = new(filePath);
        if (!info.Exists || info.Length <= 0)
        {
            TryDelete(filePath);
            throw new InvalidOperationException(LocalizedText.T("录音文件为空，请重新录制"));
        }

        int durationSeconds = Math.Max(1, (int)Math.Ceiling((DateTimeOffset.UtcNow - startedAt).TotalSeconds));
        return new VoiceRecordingResult(filePath, durationSeconds, info.Length);
    }

    /// <summary>
    /// Returns an absolute path, or an empty string when nothing is found. The search order is a
    /// bundled copy, then fixed install directories on non-Windows, then where.exe or which. Any
    /// exception, including cancellation, also produces an empty string.
    /// </summary>
    private static async Task<string> FindExecutableAsync(string executableName, CancellationToken cancellationToken)
    {
        string bundled = FindBundledExecutable(executableName);
        if (!string.IsNullOrWhiteSpace(bundled))
        {
            return bundled;
        }

        if (!OperatingSystem.IsWindows())
        {
            string[] candidates =
            {
                "/opt/homebrew/bin/" + executableName,
                "/usr/local/bin/" + executableName,
                "/usr/bin/" + executableName
            };
            foreach (string candidate in candidates)
            {
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
        }

        string resolver = OperatingSystem.IsWindows() ? "where.exe" : "which";
        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = resolver,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add(executableName);
            using Process? process = Process.Start(startInfo);
            if (process == null)
            {
                return string.Empty;
            }

            // Reading starts before waiting for exit, so a full output pipe cannot stall the
            // resolver process.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken);
            if (process.ExitCode != 0)
            {
                return string.Empty;
            }

            // where.exe can print several matches on separate lines, and only the first is used.
            return (await outputTask)
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault()?
                .Trim() ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// "ffmpeg" is looked up under the file name "ffmpeg-dist", plus ".exe" on Windows, while other
    /// names only gain ".exe" on Windows. On an arm64 Mac the second candidate is
    /// BaseDirectory/runtimes/osx-arm64/native/ffmpeg-dist.
    /// </summary>
    private static string FindBundledExecutable(string executableName)
    {
        bool windows = OperatingSystem.IsWindows();
        string fileName = executableName == "ffmpeg"
            ? (windows ? "ffmpeg-dist.exe" : "ffmpeg-dist")
            : (windows ? executableName + ".exe" : executableName);
        string runtimeId = ResolveRuntimeId();
        string baseDirectory = AppContext.BaseDirectory;
        string[] candidates =
        {
            Path.Combine(baseDirectory, fileName),
            Path.Combine(baseDirectory, "runtimes", runtimeId, "native", fileName),
            Path.Combine(baseDirectory, "native", fileName)
        };

        foreach (string candidate in candidates)
        {
            if (File.Exists(candidate))
            {
                // A bundled file may have lost its execute bit when it was copied, so the bit is
                // set again before the path is returned.
                EnsureExecutablePermission(candidate);
                return candidate;
            }
        }

        return string.Empty;
    }

    private static string ResolveRuntimeId()
    {
        // Every architecture other than Arm64 and X86, including Arm, maps to "x64".
        string architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "arm64",
            Architecture.X86 => "x86",
            _ => "x64"
        };

        if (OperatingSystem.IsMacOS())
        {
            return "osx-" + architecture;
        }

        if (OperatingSystem.IsWindows())
        {
            return "win-" + architecture;
        }

        return "linux-" + architecture;
    }

    /// <summary>
    /// Runs chmod +x and waits up to 1.2 s. Failures and timeouts are ignored, so a file that stays
    /// non-executable only fails later, when it is launched.
    /// </summary>
    private static void EnsureExecutablePermission(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            ProcessStartInfo startInfo = new()
            {
                FileName = "chmod",
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("+x");
            startInfo.ArgumentList.Add(path);
            using Process? process = Process.Start(startInfo);
            process?.WaitForExit(1200);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Best-effort cleanup that never throws, so it can run inside catch and finally blocks without
    /// hiding the original error.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each session owns its temporary file. StopAsync returns that file, while Cancel tears the
    /// session down and deletes the file.
    /// </summary>
    private interface IVoiceRecordingSession
    {
        Task<VoiceRecordingResult> StopAsync(CancellationToken cancellationToken);
        void Cancel();
    }

    private sealed class WindowsVoiceRecordingSession : IVoiceRecordingSession
    {
        private readonly object _syncRoot = new();
        /// <summary>
        /// Completes once, when NAudio raises RecordingStopped, carrying the capture error or null.
        /// RunContinuationsAsynchronously keeps StopAsync's continuation off the capture thread.
        /// </summary>
        private readonly TaskCompletionSource<Exception?> _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly string _filePath;
        private readonly DateTimeOffset _startedAt;
        private readonly WasapiCapture _capture;
        private readonly WaveFileWriter _writer;
        /// <summary>
        /// Guarded by _syncRoot, it stops OnDataAvailable from writing to a disposed writer.
        /// </summary>
        private bool _isDisposed;

        private WindowsVoiceRecordingSession(string filePath, WasapiCapture capture, WaveFileWriter writer)
        {
            _filePath = filePath;
            _capture = capture;
            _writer = writer;
            _startedAt = DateTimeOffset.UtcNow;
            // Handlers are attached here, before StartRecording, so the first captured buffer is
            // not lost.
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
        }

        public static Task<IVoiceRecordingSession> StartAsync(CancellationToken cancellationToken)
        {
            // Setting up the device can block, so it runs on the thread pool.
            return Task.Run<IVoiceRecordingSession>(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                string filePath = Path.Combine(Path.GetTempPath(), $"impc-voice-{Guid.NewGuid():N}.wav");
                WasapiCapture? capture = null;
                WaveFileWriter? writer = null;
                try
                {
                    EnsureWindowsMicrophoneAvailable();
                    capture = new WasapiCapture
                    {
                        ShareMode = AudioClientShareMode.Shared
                    };
                    // The WAV header uses the device's own mix format, so buffers are written as
                    // delivered with no conversion.
                    writer = new WaveFileWriter(filePath, capture.WaveFormat);
                    WindowsVoiceRecordingSession session = new(filePath, capture, writer);
                    capture.StartRecording();
                    return session;
                }
                catch (Exception ex)
                {
                    writer?.Dispose();
                    capture?.Dispose();
                    TryDelete(filePath);
                    // Everything created so far is released and the file is removed before the
                    // error is translated.
                    throw BuildWindowsRecordingException(ex);
                }
            }, cancellationToken);
        }

        public async Task<VoiceRecordingResult> StopAsync(CancellationToken cancellationToken)
        {
            Exception? stopException = null;

            try
            {
                _capture.StopRecording();
                // Waits up to 3 s for RecordingStopped. A capture error reported by that event
                // becomes stopException, and the finally block below still disposes the writer and
                // capture.
                stopException = await _stopped.Task.WaitAsync(TimeSpan.FromSeconds(3), cancellationToken);
            }
            catch (TimeoutException)
            {
                stopException = new InvalidOperationException(LocalizedText.T("录音停止超时，请重试"));
            }
            finally
            {
                DisposeCore();
            }

            if (stopException != null)
            {
                // When the capture failed or timed out, the partial file is deleted and not
                // returned.
                TryDelete(_filePath);
                throw stopException;
            }

            // DisposeCore has already disposed the writer, which finalizes the WAV header before
            // the size is checked.
            return BuildResult(_filePath, _startedAt);
        }

        public void Cancel()
        {
            try
            {
                // StopRecording is skipped once RecordingStopped has fired, since the capture is
                // already stopped.
                if (!_stopped.Task.IsCompleted)
                {
                    _capture.StopRecording();
                }
            }
            catch
            {
            }
            finally
            {
                DisposeCore();
                TryDelete(_filePath);
            }
        }

        private void OnDataAvailable(object? sender, WaveInEventArgs e)
        {
            // Empty buffers are skipped before taking the lock.
            if (e.BytesRecorded <= 0)
            {
                return;
            }

            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    return;
                }

                _writer.Write(e.Buffer, 0, e.BytesRecorded);
                // Flushing each buffer keeps the file on disk up to date with what has been
                // captured.
                _writer.Flush();
            }
        }

        private void OnRecordingStopped(object? sender, StoppedEventArgs e)
        {
            // TrySetResult tolerates a repeated stop event instead of throwing.
            _stopped.TrySetResult(e.Exception);
        }

        private void DisposeCore()
        {
            // Unhooking the handlers and disposing the writer under the same lock that
            // OnDataAvailable uses guarantees no write lands after disposal.
            lock (_syncRoot)
            {
                if (_isDisposed)
                {
                    return;
                }

                _isDisposed = true;
                _capture.DataAvailable -= OnDataAvailable;
                _capture.RecordingStopped -= OnRecordingStopped;
                _writer.Dispose();
            }

            // Disposed outside the lock: disposing waits for the capture thread, which may be
            // waiting on this lock in OnDataAvailable. Only the first call gets this far.
            _capture.Dispose();
        }

        /// <summary>
        /// Checks the default communications capture endpoint. Any failure other than this method's
        /// own InvalidOperationException, such as having no endpoint at all, is rethrown as the
        /// same message with the cause attached.
        /// </summary>
        private static void EnsureWindowsMicrophoneAvailable()
        {
            try
            {
                using MMDeviceEnumerator enumerator = new();
                using MMDevice device = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications);
                if (device.State != DeviceState.Active)
                {
                    throw new InvalidOperationException(LocalizedText.T("未检测到可用麦克风，请检查输入设备"));
                }
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                throw new InvalidOperationException(LocalizedText.T("未检测到可用麦克风，请检查输入设备"), ex);
            }
        }

        /// <summary>
        /// Errors whose message mentions access, denied or unauthorized, and every
        /// UnauthorizedAccessException, are mapped to a hint about the system microphone privacy
        /// setting. Other InvalidOperationExceptions pass through unchanged, which keeps the
        /// microphone check's message, and anything else gets a generic device message.
        /// </summary>
        private static Exception BuildWindowsRecordingException(Exception ex)
        {
            string message = ex.Message ?? string.Empty;
            if (message.Contains("access", StringComparison.OrdinalIgnoreCase)
                || message.Contains("denied", StringComparison.OrdinalIgnoreCase)
                || message.Contains("unauthorized", StringComparison.OrdinalIgnoreCase)
                || ex is UnauthorizedAccessException)
            {
                return new InvalidOperationException(
                    LocalizedText.T("录音启动失败，请在 Windows 设置 > 隐私和安全性 > 麦克风 中允许桌面应用访问麦克风"),
                    ex);
            }

            return ex is InvalidOperationException
                ? ex
                : new InvalidOperationException(LocalizedText.T("录音启动失败，请检查麦克风设备"), ex);
        }
    }

    private sealed class FfmpegMacVoiceRecordingSession : IVoiceRecordingSession
    {
        private readonly string _filePath;
        private readonly DateTimeOffset _startedAt;
        private readonly Process _process;
        /// <summary>
        /// Collects non-blank stderr lines as they arrive. StartAsync uses them to tell a
        /// permission failure from another failure.
        /// </summary>
        private readonly StringBuilder _stderr = new();

        private FfmpegMacVoiceRecordingSession(string filePath, Process process)
        {
            _filePath = filePath;
            _process = process;
            _startedAt = DateTimeOffset.UtcNow;
            _process.ErrorDataReceived += OnErrorDataReceived;
            // Async reading is needed to fill _stderr, and it also keeps the stderr pipe drained
            // while ffmpeg runs.
            _process.BeginErrorReadLine();
        }

        public static async Task<IVoiceRecordingSession> StartAsync(CancellationToken cancellationToken)
        {
            string ffmpeg = await FindExecutableAsync("ffmpeg", cancellationToken);
            if (string.IsNullOrWhiteSpace(ffmpeg))
            {
                throw new InvalidOperationException(LocalizedText.T("未找到录音组件，请重新安装应用后再试"));
            }

            Exception? lastError = null;
            // avfoundation input names take the form video:audio. Both entries leave the video
            // part empty, so audio only is recorded: first the default device, then device index
            // 0.
            string[] devices = { ":default", ":0" };
            foreach (string device in devices)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each attempt gets its own file, so a failed attempt can delete its file without
                // touching the next one.
                string filePath = Path.Combine(Path.GetTempPath(), $"impc-voice-{Guid.NewGuid():N}.m4a");
                try
                {
                    Process process = StartFfmpeg(ffmpeg, device, filePath);
                    FfmpegMacVoiceRecordingSession session = new(filePath, process);
                    try
                    {
                        // ffmpeg exits quickly when permission is missing or the device is bad. A
                        // process still alive after 450 ms is treated as recording.
                        await Task.Delay(450, cancellationToken);
                        if (!process.HasExited)
                        {
                            return session;
                        }

                        lastError = new InvalidOperationException(BuildPermissionMessage(session._stderr.ToString()));
                        // Cancel deletes this attempt's file, and the loop then tries the next
                        // device.
                        session.Cancel();
                    }
                    catch (OperationCanceledException)
                    {
                        // The session is shut down so no ffmpeg process outlives a cancelled
                        // start; the outer catch then also removes the file.
                        session.Cancel();
                        throw;
                    }
                }
                catch (OperationCanceledException)
                {
                    TryDelete(filePath);
                    throw;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    TryDelete(filePath);
                }
            }

            // When every device fails, the error from the last attempt is reported.
            throw lastError ?? new InvalidOperationException(LocalizedText.T("录音启动失败，请检查麦克风权限"));
        }

        public async Task<VoiceRecordingResult> StopAsync(CancellationToken cancellationToken)
        {
            // The process must exit before the result is built, since ffmpeg only finishes the
            // file when it stops.
            await StopProcessAsync(cancellationToken);
            _process.ErrorDataReceived -= OnErrorDataReceived;
            _process.Dispose();
            return BuildResult(_filePath, _startedAt);
        }

        public void Cancel()
        {
            try
            {
                if (!_process.HasExited)
                {
                    TryWriteQuit();
                    // Cancel waits up to 0.9 s for a clean quit, then kills the whole process
                    // tree. The file is deleted either way.
                    if (!_process.WaitForExit(900))
                    {
                        _process.Kill(true);
                    }
                }
            }
            catch
            {
            }
            finally
            {
                _process.ErrorDataReceived -= OnErrorDataReceived;
                _process.Dispose();
                TryDelete(_filePath);
            }
        }

        private async Task StopProcessAsync(CancellationToken cancellationToken)
        {
            if (_process.HasExited)
            {
                return;
            }

            // Sending q first lets ffmpeg finish the container, including the +faststart rewrite.
            // Only if it is still running after 3 s is it killed, followed by a final wait of up
            // to 1 s.
            TryWriteQuit();
            if (await WaitForExitAsync(TimeSpan.FromSeconds(3), cancellationToken))
            {
                return;
            }

            try
            {
                _process.Kill(true);
            }
            catch
            {
            }

            await WaitForExitAsync(TimeSpan.FromSeconds(1), cancellationToken);
        }

        private void TryWriteQuit()
        {
            try
            {
                _process.StandardInput.WriteLine("q");
                _process.StandardInput.Flush();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns true on exit and false when the timeout elapses. The exception filter lets a
        /// cancellation requested by the caller propagate, while a timeout comes back as false.
        /// </summary>
        private async Task<bool> WaitForExitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(timeout);
            try
            {
                await _process.WaitForExitAsync(timeoutCts.Token);
                return true;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }

        private void OnErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(e.Data))
            {
                _stderr.AppendLine(e.Data);
            }
        }

        private static Process StartFfmpeg(string ffmpeg, string inputDevice, string outputPath)
        {
            // Standard input is redirected so that TryWriteQuit can send q.
            ProcessStartInfo startInfo = new()
            {
                FileName = ffmpeg,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // With loglevel warning, stderr carries mostly warnings and errors, which is what
            // BuildPermissionMessage inspects.
            startInfo.ArgumentList.Add("-hide_banner");
            startInfo.ArgumentList.Add("-loglevel");
            startInfo.ArgumentList.Add("warning");
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("avfoundation");
            startInfo.ArgumentList.Add("-i");
            startInfo.ArgumentList.Add(inputDevice);
            startInfo.ArgumentList.Add("-vn");
            // Output is mono at 24 kHz, encoded as AAC at 64 kbps, and -y overwrites the freshly
            // named temporary path.
            startInfo.ArgumentList.Add("-ac");
            startInfo.ArgumentList.Add("1");
            startInfo.ArgumentList.Add("-ar");
            startInfo.ArgumentList.Add("24000");
            startInfo.ArgumentList.Add("-c:a");
            startInfo.ArgumentList.Add("aac");
            startInfo.ArgumentList.Add("-b:a");
            startInfo.ArgumentList.Add("64k");
            startInfo.ArgumentList.Add("-movflags");
            startInfo.ArgumentList.Add("+faststart");
            startInfo.ArgumentList.Add("-y");
            startInfo.ArgumentList.Add(outputPath);

            return Process.Start(startInfo) ?? throw new InvalidOperationException(LocalizedText.T("录音启动失败"));
        }

        /// <summary>
        /// stderr containing "not authorized" or "permission" selects the system-settings
        /// microphone hint. Any other output selects the generic device message.
        /// </summary>
        private static string BuildPermissionMessage(string stderr)
        {
            return stderr.Contains("not authorized", StringComparison.OrdinalIgnoreCase)
                || stderr.Contains("permission", StringComparison.OrdinalIgnoreCase)
                ? LocalizedText.T("录音启动失败，请在系统设置中允许应用访问麦克风")
                : LocalizedText.T("录音启动失败，请检查麦克风设备");
        }
    }
}
