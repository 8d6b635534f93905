/*
 * Opens a link in the operating system's default handler, but only after
 * MessageLinkDetector.TryNormalizeHttpUrl accepts it, so only http and https URLs with an allowed
 * host can be launched. Windows hands the URL to the shell, macOS runs open, and every other
 * platform runs xdg-open. A failure to start a process is reported as false and never thrown.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace QuadaLio.Media;

public static class ExternalLinkService
{
    public static bool Open(string? url)
    {
        if (!MessageLinkDetector.TryNormalizeHttpUrl(url, out string normalized) ||
            !Uri.TryCreate(normalized, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        try
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                ProcessStartInfo startInfo = new(uri.AbsoluteUri)
                {
                    UseShellExecute = true
                };
                using Process? browser = Process.Start(startInfo);
                return true;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                ProcessStartInfo startInfo = new("open", uri.AbsoluteUri)
                {
                    UseShellExecute = false
                };
                using Process? browser = Process.Start(startInfo);
                return true;
            }

            using Process? opener = Process.Start(new ProcessStartInfo("xdg-open", uri.AbsoluteUri)
            {
                UseShellExecute = false
            });
            // Only this branch checks whether a process was returned; the Windows and macOS
            // branches report true as soon as Process.Start returns without throwing.
            return opener is not null;
        }
        catch
        {
            return false;
        }
    }
}
