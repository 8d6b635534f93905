using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuadaLio.Media;

/// <summary>
/// Plays one voice message at a time; PlaybackEnded fires when the source plays to its end.
/// </summary>
internal interface IVoicePlaybackEngine : IDisposable
{
    event EventHandler? PlaybackEnded;

    bool HasSource { get; }

    bool IsPlaying { get; }

    long LengthMilliseconds { get; }

    long PositionMilliseconds { get; }

    Task PlayAsync(string source, CancellationToken cancellationToken = default);

    void Pause();

    void Resume();

    void Stop();
}
