/*
 * Chooses the NAudio-based engine on Windows and the LibVLC engine on every other platform.
 */
using System;

namespace QuadaLio.Media;

internal static class VoicePlaybackEngine
{
    public static IVoicePlaybackEngine Create()
    {
        return OperatingSystem.IsWindows()
            ? new WindowsVoicePlaybackEngine()
            : new VlcVoicePlaybackEngine();
    }
}
