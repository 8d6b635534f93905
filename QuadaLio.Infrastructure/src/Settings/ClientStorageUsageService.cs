using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Settings;

/// <summary>
/// Byte totals of the local caches: resources (media cache and sticker files) and the local chat
/// databases. Total is their sum.
/// </summary>
public sealed class ClientStorageUsageInfo
{
    public long ResourceBytes { get; init; }
    public long MessageBytes { get; init; }
    public long TotalBytes => ResourceBytes + MessageBytes;
}

public static class ClientStorageUsage
{
    /// <summary>
    /// Shown before the first calculation finishes.
    /// </summary>
    public const string DashText = "--";
}

/// <summary>
/// Measures and clears the resource caches under this instance's data folders. Chat history is
/// only measured here; clearing it belongs to the local message store.
/// </summary>
public sealed class ClientStorageUsageService
{
    private static readonly string[] MessageDatabaseNames =
    [
        AppConfig.LocalDatabaseFileName,
        AppConfig.LocalDatabaseFileName + "-wal",
        AppConfig.LocalDatabaseFileName + "-shm",
    ];

    public Task<ClientStorageUsageInfo> CalculateAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            long resources = 0;
            foreach (var directory in ResourceDirectories())
            {
                resources += DirectorySize(directory, cancellationToken);
            }

            long messages = 0;
            foreach (var root in DataRoots())
            {
                foreach (var name in MessageDatabaseNames)
                {
                    var path = Path.Combine(root, name);
                    if (File.Exists(path))
                    {
                        messages += SafeLength(path);
                    }
                }

                messages += DirectorySize(Path.Combine(root, "channels-v1"), cancellationToken);
            }

            return new ClientStorageUsageInfo { ResourceBytes = resources, MessageBytes = messages };
        }, cancellationToken);
    }

    /// <summary>
    /// Deletes the files inside each resource folder; files in use are skipped, so the next
    /// calculation may still count them.
    /// </summary>
    public Task ClearResourceCacheAsync(CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            foreach (var directory in ResourceDirectories())
            {
                if (!Directory.Exists(directory))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }, cancellationToken);
    }

    private static IEnumerable<string> DataRoots()
        => new[] { AppRuntimePaths.AppDataDirectory, AppRuntimePaths.LocalDataDirectory }
            .Distinct(StringComparer.Ordinal);

    private static IEnumerable<string> ResourceDirectories()
        => DataRoots()
            .SelectMany(root => new[]
            {
                Path.Combine(root, AppConfig.CacheFolderName),
                Path.Combine(root, AppConfig.StickerPackFolderName),
            })
            .Distinct(StringComparer.Ordinal);

    private static long DirectorySize(string directory, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        long total = 0;
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            total += SafeLength(file);
        }

        return total;
    }

    private static long SafeLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }
}
