/*
 * Plays voice sources through LibVLC, with each instance owning its own LibVLC and MediaPlayer
 * while the native core is initialised once per process under a lock. PlayAsync runs on the thread
 * pool and builds media from an absolute URI or else a file path. The player's end-reached event
 * is raised again as PlaybackEnded with the engine as sender.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LibVLCSharp.Shared;

namespace QuadaLio.Media;

internal sealed class VlcVoicePlaybackEngine : IVoicePlaybackEngine
{
    private static readonly object InitializationLock = new();
    private static bool _isInitialized;
    private readonly LibVLC _libVlc;
    private readonly MediaPlayer _player;
    private LibVLCSharp.Shared.Media? _media;
    private bool _hasSource;

    public VlcVoicePlaybackEngine()
    {
        InitializeCore();
        // Audio-only options; caching values are in milliseconds, larger for network sources than
        // for files.
        _libVlc = new LibVLC("--no-video", "--file-caching=250", "--network-caching=700", "--no-video-title-show");
        _player = new MediaPlayer(_libVlc);
        _player.EndReached += OnEndReached;
    }

    public event EventHandler? PlaybackEnded;

    public bool HasSource => _hasSource;

    public bool IsPlaying => _player.IsPlaying;

    /// <summary>
    /// A negative value from the player, such as an unknown length, reads as 0, which makes the
    /// session fall back to the message's metadata duration.
    /// </summary>
    public long LengthMilliseconds => Math.Max(0, _player.Length);

    public long PositionMilliseconds => Math.Max(0, _player.Time);

    public Task PlayAsync(string source, CancellationToken cancellationToken = default)
        => Task.Run(() => PlayCore(source), cancellationToken);

    private void PlayCore(string source)
    {
        // Media from a previous play is released before being replaced.
        _media?.Dispose();
        _media = Uri.TryCreate(source, UriKind.Absolute, out var uri)
            ? new LibVLCSharp.Shared.Media(_libVlc, uri)
            : new LibVLCSharp.Shared.Media(_libVlc, source, FromType.FromPath);
        _hasSource = true;
        _player.Play(_media);
    }

    public void Pause()
    {
        _player.Pause();
    }

    public void Resume()
    {
        // Play without arguments continues the current media from its paused position.
        _player.Play();
    }

    public void Stop()
    {
        try
        {
            _player.Stop();
        }
        catch
        {
        }
        // Cleared even if the player's Stop throws, so the session then treats this engine as
        // having no source.
        _hasSource = false;
    }

    public void Dispose()
    {
        // Stops and detaches the handler before releasing media, player and LibVLC in that order.
        Stop();
        _player.EndReached -= OnEndReached;
        _media?.Dispose();
        _player.Dispose();
        _libVlc.Dispose();
    }

    private void OnEndReached(object? sender, EventArgs e)
    {
        PlaybackEnded?.Invoke(this, EventArgs.Empty);
    }

    private static void InitializeCore()
    {
        lock (InitializationLock)
        {
            if (_isInitialized)
            {
                return;
            }
            Core.Initialize();
            _isInitialized = true;
        }
    }
}
