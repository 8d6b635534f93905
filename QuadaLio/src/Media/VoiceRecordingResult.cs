/*
 * Immutable value holding a recording's file path, duration in seconds and size.
 */
using NAudio.MediaFoundation;
using NAudio.Wave;

namespace QuadaLio.Media;

internal sealed record VoiceRecordingResult(string FilePath, int DurationSeconds, long Size);
