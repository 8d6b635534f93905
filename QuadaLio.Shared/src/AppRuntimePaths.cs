/*
 * Resolves per-user data folders and lets IMPC_INSTANCE_ID pick an isolated folder named
 * "IMPC.virtual.<id>", so instances can run side by side. Each directory property rebuilds its
 * path on every read. If that folder does not exist yet, it moves the first existing legacy folder
 * into its place. Virtual instances get no legacy candidates. SharedAppDataDirectory always uses
 * the base name, so every instance points at the same folder.
 */
namespace QuadaLio.Shared;

using System.Linq;

public static class AppRuntimePaths
{
    public const string VirtualInstanceEnvironmentVariable = "IMPC_INSTANCE_ID";
    private static readonly string[] LegacyAppDataFolderNames = ["GarterexIM", "QuadaLio"];

    /// <summary>
    /// This is re-read from the environment and re-sanitized on every access.
    /// </summary>
    public static string VirtualInstanceId => Sanitize(Environment.GetEnvironmentVariable(
        VirtualInstanceEnvironmentVariable));

    public static bool IsVirtualInstance => !string.IsNullOrWhiteSpace(VirtualInstanceId);

    /// <summary>
    /// For example, IMPC_INSTANCE_ID=" a/b " sanitizes to "ab", which gives "IMPC.virtual.ab".
    /// </summary>
    public static string AppDataFolderName => IsVirtualInstance
        ? AppConfig.AppDataFolderName + ".virtual." + VirtualInstanceId
        : AppConfig.AppDataFolderName;

    public static string AppDataDirectory => EnsureMigrated(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        AppDataFolderName),
        GetLegacyDirectories(Environment.SpecialFolder.ApplicationData, IsVirtualInstance));

    public static string LocalDataDirectory => EnsureMigrated(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        AppDataFolderName),
        GetLegacyDirectories(Environment.SpecialFolder.LocalApplicationData, IsVirtualInstance));

    public static string SharedAppDataDirectory => EnsureMigrated(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        AppConfig.AppDataFolderName),
        GetLegacyDirectories(Environment.SpecialFolder.ApplicationData, isVirtualInstance: false));

    public static string CreateVirtualInstanceId()
    {
        // "multi-" (6 characters) plus 14 timestamp digits plus "-" makes 21 characters. Cutting
        // at 31 keeps the first 10 of the GUID's 32 hex digits. The result passes Sanitize
        // unchanged.
        return $"multi-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid():N}"
            [..31];
    }

    private static string Sanitize(string? value)
    {
        var trimmed = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return string.Empty;
        }

        // This keeps letters, digits, '-', '.' and '_', then trims those three symbols from both
        // ends. For example, "..x-" becomes "x", and an id that ends up empty is treated as no
        // virtual instance.
        var chars = trimmed
            .Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '.' or '_')
            .ToArray();
        return new string(chars).Trim('.', '-', '_');
    }

    private static string[] GetLegacyDirectories(
        Environment.SpecialFolder folder,
        bool isVirtualInstance)
    {
        if (isVirtualInstance)
        {
            return [];
        }

        var root = Environment.GetFolderPath(folder);
        return LegacyAppDataFolderNames.Select(name => Path.Combine(root, name)).ToArray();
    }

    private static string EnsureMigrated(string currentDirectory, params string[] legacyDirectories)
    {
        if (Directory.Exists(currentDirectory))
        {
            return currentDirectory;
        }

        foreach (var legacyDirectory in legacyDirectories)
        {
            if (!string.IsNullOrWhiteSpace(legacyDirectory) && Directory.Exists(legacyDirectory))
            {
                try
                {
                    // The parent folder is created first because the move needs it to exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(currentDirectory) ?? Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData));
                    Directory.Move(legacyDirectory, currentDirectory);
                }
                catch
                {
                    continue;
                }

                break;
            }
        }

        // When the folder is missing and no legacy folder moved, the path is still returned
        // without creating the folder.
        return currentDirectory;
    }
}
