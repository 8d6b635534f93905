/*
 * Keeps one device identifier per process, cached under a lock so that concurrent callers share a
 * single value. A stored value that is not blank is trimmed and reused. Otherwise a new id is
 * built from a platform word and a random GUID, written through the encrypted file store, and
 * cached, and the older plain file is removed. An encrypted file that fails to decrypt is logged
 * and deleted, and a new id replaces it.
 */
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Security;

internal static class DeviceIdentityStore
{
    private static readonly object Gate = new();
    private static string? s_cachedDeviceId;

    public static string GetOrCreateDeviceId()
    {
        lock (Gate)
        {
            if (!string.IsNullOrWhiteSpace(s_cachedDeviceId))
            {
                return s_cachedDeviceId!;
            }

            var appDataDirectory = AppRuntimePaths.AppDataDirectory;
            Directory.CreateDirectory(appDataDirectory);
            var encryptedPath = Path.Combine(appDataDirectory, "device.smi");
            var legacyPath = Path.Combine(appDataDirectory, "device.id");
            if (File.Exists(encryptedPath) || File.Exists(legacyPath))
            {
                try
                {
                    // ReadText prefers the encrypted file and moves a legacy file into it. A blank
                    // result falls through to creating a new id.
                    var existing = SecureLocalFileStore.ReadText(encryptedPath, legacyPath, "device-id");
                    if (!string.IsNullOrWhiteSpace(existing))
                    {
                        s_cachedDeviceId = existing.Trim();
                        return s_cachedDeviceId;
                    }
                }
                catch (System.Security.Cryptography.CryptographicException ex)
                {
                    AppDebugLog.Exception("device-id-local-encryption-repair", ex);
                    SecureLocalFileStore.Delete(encryptedPath, legacyPath);
                }
            }

            // GUID format "N" has no hyphens, so on Windows this gives "desktop-windows-" followed
            // by 32 hex digits.
            s_cachedDeviceId = $"desktop-{ResolveDeviceType()}-{Guid.NewGuid():N}";
            SecureLocalFileStore.WriteText(encryptedPath, s_cachedDeviceId, "device-id");
            SecureLocalFileStore.Delete(legacyPath);
            return s_cachedDeviceId;
        }
    }

    private static string ResolveDeviceType()
    {
        if (OperatingSystem.IsMacOS())
        {
            return "mac";
        }

        if (OperatingSystem.IsWindows())
        {
            return "windows";
        }

        return "pc";
    }
}
