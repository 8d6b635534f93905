/*
 * Plays local voice files on Windows through NAudio, decoding .ogg with a Vorbis reader and other
 * files with Media Foundation into a WaveOutEvent device. Every field is guarded by _syncRoot
 * because PlayCore runs on the thread pool and the device's stop event may arrive on another
 * thread. _isStopping separates stops this class requests from playback ending by itself, and only
 * the latter raise PlaybackEnded. After Dispose, PlayAsync throws ObjectDisposedException while
 * Stop still runs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuadaLio.Localization;
using NAudio.MediaFoundation;
using NAudio.Vorbis;
using NAudio.Wave;

namespace QuadaLio.Media;

internal sealed class WindowsVoicePlaybackEngine : IVoicePlaybackEngine
{
    private readonly object _syncRoot = new();
    private IWavePlayer? _outputDevice;
    private WaveStream? _reader;
    private bool _hasSource;
    /// <summary>
    /// True only while StopCore runs, so a stop event raised during a requested stop is not
    /// reported as the end of playback.
    /// </summary>
    private bool _isStopping;
    private bool _isDisposed;

    public event EventHandler? PlaybackEnded;

    public bool HasSource
    {
        get
        {
            lock (_syncRoot)
            {
                return _hasSource;
            }
        }
    }

    public bool IsPlaying
    {
        get
        {
            lock (_syncRoot)
            {
                return _outputDevice?.PlaybackState == PlaybackState.Playing;
            }
        }
    }

    public long LengthMilliseconds
    {
        get
        {
            lock (_syncRoot)
            {
                return _reader is null
                    ? 0
                    : Math.Max(0, (long)_reader.TotalTime.TotalMilliseconds);
            }
        }
    }

    public long PositionMilliseconds
    {
        get
        {
            lock (_syncRoot)
            {
                return _reader is null
                    ? 0
                    : Math.Max(0, (long)_reader.CurrentTime.TotalMilliseconds);
            }
        }
    }

    public Task PlayAsync(string source, CancellationToken cancellationToken = default)
        => Task.Run(() => PlayCore(source, cancellationToken), cancellationToken);

    private void PlayCore(string source, CancellationToken cancellationToken)
    {
        // Remote URLs resolve to an empty string here and throw, which the session's catch turns
        // into a reset of the message.
        var localPath = ResolveLocalPath(source);
        if (string.IsNullOrWhiteSpace(localPath))
        {
            throw new InvalidOperationException(LocalizedText.T("语音文件无效"));
        }

        cancellationToken.ThrowIfCancellationRequested();
        lock (_syncRoot)
        {
            ThrowIfDisposed();
            // Tears down any earlier device and reader first, so one instance plays a single
            // source at a time.
            StopCore();
            MediaFoundationApi.Startup();
            _reader = CreateReader(localPath);
            // 80 ms desired latency split across 3 buffers.
            _outputDevice = new WaveOutEvent
            {
                DesiredLatency = 80,
                NumberOfBuffers = 3
            };
            // Subscribed before Init and Play so a stop during start-up is still seen.
            _outputDevice.PlaybackStopped += OnPlaybackStopped;
            _outputDevice.Init(_reader);
            _hasSource = true;
            _outputDevice.Play();
        }
    }

    public void Pause()
    {
        lock (_syncRoot)
        {
            if (_hasSource)
            {
                _outputDevice?.Pause();
            }
        }
    }

    public void Resume()
    {
        lock (_syncRoot)
        {
            if (_hasSource)
            {
                _outputDevice?.Play();
            }
        }
    }

    public void Stop()
    {
        lock (_syncRoot)
        {
            StopCore();
        }
    }

    public void Dispose()
    {
        lock (_syncRoot)
        {
            // Repeated calls return at once; the stop handler is detached by StopCore, so no
            // events follow.
            if (_isDisposed)
            {
                return;
            }

            StopCore();
            _isDisposed = true;
        }
    }

    private void StopCore()
    {
        // The finally block disposes device and reader and clears the flag even when the device's
        // Stop throws.
        _isStopping = true;
        try
        {
            _outputDevice?.Stop();
        }
        finally
        {
            DisposePlaybackCore();
            _isStopping = false;
        }
    }

    private void DisposePlaybackCore()
    {
        if (_outputDevice is not null)
        {
            // Detached before Dispose so tearing down the device does not call back into this
            // class.
            _outputDevice.PlaybackStopped -= OnPlaybackStopped;
            _outputDevice.Dispose();
            _outputDevice = null;
        }

        _reader?.Dispose();
        _reader = null;
        _hasSource = false;
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        var shouldNotify = false;
        lock (_syncRoot)
        {
            // Notifies only when playback ended on its own while a source was loaded, but always
            // disposes, so HasSource reads false afterwards.
            shouldNotify = !_isStopping && !_isDisposed && _hasSource;
            DisposePlaybackCore();
        }

        if (shouldNotify)
        {
            // Raised after leaving the lock, so handlers do not run while holding _syncRoot.
            PlaybackEnded?.Invoke(this, EventArgs.Empty);
        }
    }

    private static string ResolveLocalPath(string source)
    {
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile)
        {
            return File.Exists(uri.LocalPath) ? uri.LocalPath : string.Empty;
        }

        return File.Exists(source) ? source : string.Empty;
    }

    private static WaveStream CreateReader(string path)
    {
        // Only the extension chooses the decoder; a case-insensitive ".ogg" uses Vorbis.
        if (Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase))
        {
            return new VorbisWaveReader(path);
        }

        return new MediaFoundationReader(path);
    }

    private void ThrowIfDisposed()
    {
        if (_isDisposed)
        {
            throw new ObjectDisposedException(nameof(WindowsVoicePlaybackEngine));
        }
    }
}
