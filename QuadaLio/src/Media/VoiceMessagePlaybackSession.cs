/*
 * Plays chat voice messages one at a time and toggles between start, pause, resume and restart,
 * writing play state and progress back into each message through SetVoicePlaybackState.
 * ToggleAsync goes through ToggleCoreAsync, which either acts on the current engine or stops and
 * calls StartVoicePlaybackAsync. That method resolves a cached file path, creates a platform
 * engine and starts it. A request counter, bumped by each start and each Stop, lets a start that
 * is still awaiting notice it has been replaced. A UI-thread timer polls progress every 120 ms,
 * and engine end events are posted to the UI thread before stopping.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using QuadaLio.Infrastructure.Media;
using QuadaLio.ViewModels;

namespace QuadaLio.Media;

public sealed class VoiceMessagePlaybackSession
{
    /// <summary>
    /// One client shared by every session and used here only for the disk-cache download; each
    /// request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient VoiceHttpClient = new()
    {
        Timeout = TimeSpan.FromSeconds(30)
    };

    private IVoicePlaybackEngine? _voiceEngine;
    private ChatMessageItemViewModel? _playingVoiceMessage;
    private bool _isVoicePlaying;
    /// <summary>
    /// Generation number compared after each await; any Stop or newer start changes it, so a slower
    /// earlier start can tell it no longer owns the session.
    /// </summary>
    private int _voicePlaybackRequestId;
    private readonly DispatcherTimer _voiceProgressTimer = new()
    {
        Interval = TimeSpan.FromMilliseconds(120)
    };

    public VoiceMessagePlaybackSession()
    {
        _voiceProgressTimer.Tick += OnVoiceProgressTimerTick;
    }

    /// <summary>
    /// Failures never escape; if the failing message is still the current one it is stopped, so it
    /// does not stay marked as playing.
    /// </summary>
    public async Task ToggleAsync(ChatMessageItemViewModel message)
    {
        try
        {
            await ToggleCoreAsync(message);
        }
        catch (Exception)
        {
            if (ReferenceEquals(_playingVoiceMessage, message))
            {
                Stop();
            }
        }
    }

    private async Task ToggleCoreAsync(ChatMessageItemViewModel message)
    {
        // Same message marked playing but with no engine, or an engine without a source, means a
        // start is still loading or the source is gone; toggling again then cancels through Stop.
        if (ReferenceEquals(_playingVoiceMessage, message) &&
            _isVoicePlaying &&
            _voiceEngine is null or { HasSource: false })
        {
            Stop();
            return;
        }

        if (ReferenceEquals(_playingVoiceMessage, message) &&
            _voiceEngine is { HasSource: true })
        {
            if (_isVoicePlaying)
            {
                _voiceEngine.Pause();
                _isVoicePlaying = false;
                message.SetVoicePlaybackState(isPlaying: false, progress: message.VoiceProgress);
                _voiceProgressTimer.Stop();
            }
            else if (message.VoiceProgress >= 0.99)
            {
                // Progress at or above 0.99 counts as finished, so the toggle replays from the
                // beginning instead of resuming at the end.
                await StartVoicePlaybackAsync(message);
            }
            else
            {
                _voiceEngine.Resume();
                _isVoicePlaying = true;
                message.SetVoicePlaybackState(isPlaying: true, progress: message.VoiceProgress);
                _voiceProgressTimer.Start();
            }
            return;
        }

        // For a different message, Stop clears the old message's state and invalidates its pending
        // start before the new one begins.
        Stop();
        await StartVoicePlaybackAsync(message);
    }

    private async Task StartVoicePlaybackAsync(ChatMessageItemViewModel message)
    {
        var requestId = ++_voicePlaybackRequestId;
        _playingVoiceMessage = message;
        _isVoicePlaying = true;
        // The message shows as playing from 0 before the download; until an engine exists each
        // timer tick returns early.
        message.SetVoicePlaybackState(isPlaying: true, progress: 0);
        _voiceProgressTimer.Start();

        try
        {
            var cachedPath = await MediaDiskCache.GetFilePathAsync(message.VoiceUrl, VoiceHttpClient);
            // With no cached path the remote URL itself is handed to the engine.
            var playableSource = string.IsNullOrWhiteSpace(cachedPath) ? message.VoiceUrl : cachedPath;
            // Replaced while downloading: the replacing call already set the state, so nothing is
            // touched here.
            if (requestId != _voicePlaybackRequestId || !ReferenceEquals(_playingVoiceMessage, message))
            {
                return;
            }

            DisposeVoiceEngine();
            var engine = VoicePlaybackEngine.Create();
            _voiceEngine = engine;
            engine.PlaybackEnded += OnVoicePlaybackEnded;
            await engine.PlayAsync(playableSource);
            // Replaced while the engine started: its engine is disposed only if it is still the
            // current one, because a newer start may already hold another.
            if (requestId != _voicePlaybackRequestId || !ReferenceEquals(_playingVoiceMessage, message))
            {
                if (ReferenceEquals(_voiceEngine, engine))
                {
                    DisposeVoiceEngine();
                }
                return;
            }

            _isVoicePlaying = true;
            message.SetVoicePlaybackState(isPlaying: true, progress: message.VoiceProgress);
        }
        catch
        {
            // Only the request that is still current resets the message; errors from replaced
            // requests are dropped.
            if (requestId == _voicePlaybackRequestId && ReferenceEquals(_playingVoiceMessage, message))
            {
                message.SetVoicePlaybackState(isPlaying: false, progress: 0);
                _playingVoiceMessage = null;
                _isVoicePlaying = false;
                _voiceProgressTimer.Stop();
                DisposeVoiceEngine();
            }
        }
    }

    /// <summary>
    /// Always invalidates pending starts; passing false keeps the message's last progress instead
    /// of resetting it to 0. Errors from the engine's Stop are ignored, and the engine is disposed
    /// either way.
    /// </summary>
    public void Stop(bool resetProgress = true)
    {
        _voicePlaybackRequestId++;
        _voiceProgressTimer.Stop();
        _playingVoiceMessage?.SetVoicePlaybackState(
            isPlaying: false,
            progress: resetProgress
                ? 0
                : _playingVoiceMessage.VoiceProgress);
        _playingVoiceMessage = null;
        _isVoicePlaying = false;

        try
        {
            _voiceEngine?.Stop();
        }
        catch
        {
        }

        DisposeVoiceEngine();
    }

    private void DisposeVoiceEngine()
    {
        try
        {
            if (_voiceEngine is not null)
            {
                // Unsubscribing before Dispose keeps end events from a discarded engine out of
                // this session; the field is cleared even if disposal throws.
                _voiceEngine.PlaybackEnded -= OnVoicePlaybackEnded;
                _voiceEngine.Dispose();
            }
        }
        catch
        {
        }

        _voiceEngine = null;
    }

    private void OnVoicePlaybackEnded(object? sender, EventArgs e)
    {
        // The engine may raise this off the UI thread; the sender check runs on the UI thread and
        // ignores engines replaced or disposed before the post runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (ReferenceEquals(sender, _voiceEngine))
            {
                Stop();
            }
        });
    }

    private void OnVoiceProgressTimerTick(object? sender, EventArgs e)
    {
        if (!_isVoicePlaying || _voiceEngine is null || _playingVoiceMessage is null)
        {
            return;
        }

        try
        {
            var engineDuration = _voiceEngine.LengthMilliseconds;
            var position = Math.Max(0, _voiceEngine.PositionMilliseconds);
            // Fallback length from message metadata, at least one second: 0 or a negative value
            // gives 1000 ms. It is used while the engine reports a length of 0.
            var metadataDurationMs = Math.Max(1, _playingVoiceMessage.VoiceDurationSeconds) * 1000L;
            var totalDuration = engineDuration > 0 ? engineDuration : metadataDurationMs;
            // Stops within 120 ms of the end, one timer interval; with a 5000 ms length, any
            // position from 4880 on stops and resets progress to 0.
            if (totalDuration > 0 && position >= Math.Max(0, totalDuration - 120))
            {
                Stop();
                return;
            }

            // For example, position 2500 of 10000 ms gives 0.25; the clamp keeps overshoot at 1.
            var progress = totalDuration > 0
                ? Math.Clamp(position / (double)totalDuration, 0, 1)
                : 0;
            _playingVoiceMessage.SetVoicePlaybackState(isPlaying: true, progress: progress);
        }
        catch
        {
            Stop();
        }
    }
}
