using System;
using System.Diagnostics;
using System.IO;

namespace QuadaLio.Media;

/// <summary>
/// Plays short sound files one at a time on the voice playback engine; a new sound stops the
/// previous one.
/// </summary>
internal sealed class NotificationSoundPlayer : IDisposable
{
    private IVoicePlaybackEngine? _engine;
    private bool _disposed;

    public void Play(string? path)
    {
        if (_disposed || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            _engine ??= VoicePlaybackEngine.Create();
            _engine.Stop();
            _ = _engine.PlayAsync(path).ContinueWith(
                task => Trace.TraceWarning("Notification sound failed: {0}", task.Exception?.GetBaseException().Message),
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("Notification sound failed: {0}", ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _engine?.Dispose();
        _engine = null;
    }
}
