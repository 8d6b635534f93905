/*
 * Appends timestamped, tagged lines to a single log file and rotates that file once it reaches 4
 * MiB. Each helper adds a level or scope tag and passes the text to Write. Write resolves the path
 * from IMPC_LOG_FILE or a per-OS default, creates the folder, and then rotates and appends under a
 * process-wide lock. Red-packet lines are written only when IMPC_RED_PACKET_LOG is exactly "1".
 */
namespace QuadaLio.Shared;

public static class AppDebugLog
{
    private const long MaxLogFileBytes = 4L * 1024L * 1024L;
    private static readonly object SyncRoot = new();

    public static void Info(string message)
    {
        Write($"[info] {message}");
    }

    public static void Warn(string message)
    {
        Write($"[warn] {message}");
    }

    public static void Error(string message)
    {
        Write($"[error] {message}");
    }

    public static void RedPacket(string message)
    {
        // The comparison is ordinal and exact, so values like "true" or " 1" keep this logging
        // off.
        if (!string.Equals(
                Environment.GetEnvironmentVariable("IMPC_RED_PACKET_LOG"),
                "1",
                StringComparison.Ordinal))
        {
            return;
        }

        Write($"[red-packet] {message}");
    }

    public static void Exception(string scope, Exception exception)
    {
        Write($"[{scope}] {exception}");
    }

    /// <summary>
    /// When the object is an Exception it takes the typed overload. Any other object is written
    /// through its string form.
    /// </summary>
    public static void Exception(string scope, object exceptionObject)
    {
        if (exceptionObject is Exception exception)
        {
            Exception(scope, exception);
            return;
        }

        Write($"[{scope}] {exceptionObject}");
    }

    public static bool IsFatal(Exception exception)
    {
        // Only these three exception types count as fatal. Every other type returns false.
        return exception is OutOfMemoryException or StackOverflowException or AccessViolationException;
    }

    public static void Write(string message)
    {
        try
        {
            var path = ResolveLogPath();
            var parent = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // The line is built before taking the lock. The "O" format gives a round-trip
            // timestamp with the local offset.
            var line = $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}";

            // The static lock orders rotation and append across threads in one process. It does
            // not coordinate separate processes that share the file.
            lock (SyncRoot)
            {
                PrepareLogFile(path);
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // Diagnostics must never interfere with login, transport recovery, or rendering.
        }
    }

    private static string ResolveLogPath()
    {
        var configuredPath = Environment.GetEnvironmentVariable("IMPC_LOG_FILE");
        if (!string.IsNullOrWhiteSpace(configuredPath))
        {
            return configuredPath;
        }

        if (OperatingSystem.IsMacOS())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, "Library", "Logs", "IMPC", "app.log");
        }

        if (OperatingSystem.IsLinux())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            return Path.Combine(home, ".local", "state", "IMPC", "app.log");
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "IMPC",
            "Logs",
            "app.log");
    }

    private static void PrepareLogFile(string path)
    {
        var file = new FileInfo(path);
        // The size is checked before appending, so the file can grow one line past 4,194,304 bytes
        // before it rotates.
        if (!file.Exists || file.Length < MaxLogFileBytes)
        {
            return;
        }

        var rotatedPath = $"{path}.previous";
        // Only one previous generation is kept. The old ".previous" file is removed first so the
        // move has a free target.
        File.Delete(rotatedPath);
        File.Move(path, rotatedPath);
    }
}
