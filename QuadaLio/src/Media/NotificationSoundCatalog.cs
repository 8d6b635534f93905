using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace QuadaLio.Media;

/// <summary>
/// The notification sounds shipped in the app's "mp3" folder; the title is the file name without
/// its extension, in the current language.
/// </summary>
internal static class NotificationSoundCatalog
{
    private static readonly string SoundDirectory = Path.Combine(AppContext.BaseDirectory, "mp3");

    public static IReadOnlyList<NotificationSoundEntry> Load()
    {
        if (!Directory.Exists(SoundDirectory))
        {
            return [];
        }

        return Directory.EnumerateFiles(SoundDirectory, "*.mp3")
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path => new NotificationSoundEntry(QuadaLio.Localization.LocalizedText.T(Path.GetFileNameWithoutExtension(path)), Path.GetFileName(path), path))
            .ToList();
    }

    /// <summary>
    /// Returns the full path of the chosen sound, or of the first shipped sound when the chosen
    /// one is missing; empty when there is none.
    /// </summary>
    public static string ResolveSoundPath(string? fileName)
    {
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var path = Path.Combine(SoundDirectory, Path.GetFileName(fileName.Trim()));
            if (File.Exists(path))
            {
                return path;
            }
        }

        return Load().FirstOrDefault()?.FullPath ?? string.Empty;
    }
}

internal sealed record NotificationSoundEntry(string Title, string FileName, string FullPath);
