/*
 * Persists the login session under the app data directory through SecureLocalFileStore, and
 * reports a readable hardware model name for the current macOS machine. AuthSessionStore tracks
 * two paths, a current session file and a legacy one. Load reads with both paths, Save writes the
 * current file and then removes the legacy one, and Clear removes both. Constructing the store
 * creates the app data directory and makes a best-effort pass over the device-id files in that
 * directory. DesktopDeviceInfo reads the kernel "hw.model" value once per process and maps known
 * identifiers to display names. It yields an empty string off macOS or when the native call fails.
 */
namespace QuadaLio.Infrastructure.Auth;

using QuadaLio.Infrastructure.Security;
using System.Runtime.InteropServices;
using System.Text.Json;

public sealed class AuthSessionStore
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, and indentation
    /// only changes how the JSON text is laid out. Load and Save share this one instance, so both
    /// sides of the file agree on names.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Current session file. Save writes to this path.
    /// </summary>
    private readonly string _sessionPath;
    /// <summary>
    /// Older session file. Load still passes it to the store as a second path, and each Save and
    /// Clear deletes it.
    /// </summary>
    private readonly string _legacySessionPath;

    public AuthSessionStore()
    {
        var appDir = Shared.AppRuntimePaths.AppDataDirectory;
        // Does nothing if the directory already exists, so constructing several stores is
        // harmless. It must run before any file work under this directory.
        Directory.CreateDirectory(appDir);
        _sessionPath = Path.Combine(appDir, "session.smi");
        _legacySessionPath = Path.Combine(appDir, "session.json");
        // Runs on every construction, before any Load or Save. Failures inside it are swallowed,
        // so device-id files never make the constructor throw.
        MigrateLegacyDeviceId(appDir);
    }

    /// <summary>
    /// Returns null when there is no session, when the content is unreadable, or when the token is
    /// null, empty or whitespace. Exceptions other than the three caught here propagate to the
    /// caller.
    /// </summary>
    public LoginSession? Load()
    {
        // With neither file on disk the store is not called at all.
        if (!File.Exists(_sessionPath) && !File.Exists(_legacySessionPath))
        {
            return null;
        }

        try
        {
            // Both paths go to the store, and which file it prefers is decided there. The
            // "auth-session" label must match the one Save writes with.
            var session = SecureLocalFileStore.ReadJson<LoginSession>(_sessionPath, _legacySessionPath, JsonOptions, "auth-session");
            // A session without a usable token counts as logged out. For example, a stored token
            // of "  " loads as null, but the file is kept.
            return string.IsNullOrWhiteSpace(session?.Token) ? null : session;
        }
        catch (JsonException)
        {
            // Malformed JSON is deleted, so later loads stop failing on the same content.
            Clear();
            return null;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // Content the cryptography layer rejects is removed as well, leaving a clean slate for
            // the next Save.
            Clear();
            return null;
        }
        catch (IOException)
        {
            // I/O errors, such as a locked file, leave both files in place, so a later Load can
            // still succeed.
            return null;
        }
    }

    public void Save(LoginSession session)
    {
        // The legacy file is deleted only after this write returns. If the write throws, the old
        // copy survives.
        SecureLocalFileStore.WriteJson(_sessionPath, session, JsonOptions, "auth-session");
        SecureLocalFileStore.Delete(_legacySessionPath);
    }

    public void Clear()
    {
        // Removes both files in one call. Load also uses this after content that cannot be parsed
        // or decrypted.
        SecureLocalFileStore.Delete(_sessionPath, _legacySessionPath);
    }

    private static void MigrateLegacyDeviceId(string appDir)
    {
        try
        {
            var protectedPath = Path.Combine(appDir, "device.smi");
            var legacyPath = Path.Combine(appDir, "device.id");
            // Only the plain legacy file exists. The read goes through the store with the legacy
            // path as its fallback, and the returned text is discarded, so only the call's effect
            // on the files matters here.
            if (!File.Exists(protectedPath) && File.Exists(legacyPath))
            {
                SecureLocalFileStore.ReadText(protectedPath, legacyPath, "device-id");
            }
            else if (File.Exists(protectedPath))
            {
                // The protected file already exists, so the plain legacy copy is deleted.
                SecureLocalFileStore.Delete(legacyPath);
            }
        }
        catch
        {
            // Device ID migration is best-effort.
        }
    }
}

internal static class DesktopDeviceInfo
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default mode runs ResolveDeviceNumber at most once, even under
    /// concurrent first access. Every later read reuses that string, including an empty one.
    /// </summary>
    private static readonly Lazy<string> CachedDeviceNumber = new(ResolveDeviceNumber);

    public static string DeviceNumber => CachedDeviceNumber.Value;

    /// <summary>
    /// The input is trimmed first, and null becomes an empty string. Each listed identifier,
    /// including those grouped with "or", maps to one display name. Anything else is returned
    /// trimmed but otherwise unchanged, so " Foo1,1 " yields "Foo1,1" and empty input yields empty.
    /// </summary>
    internal static string MacMarketName(string? hardwareIdentifier)
    {
        var model = hardwareIdentifier?.Trim() ?? string.Empty;
        return model switch
        {
            "Mac17,5" => "MacBook Neo",
            "MacBook10,1" => "MacBook (Retina, 12-inch, 2017)",
            "MacBook9,1" => "MacBook (Retina, 12-inch, Early 2016)",
            "MacBook8,1" => "MacBook (Retina, 12-inch, Early 2015)",
            "MacBook7,1" => "MacBook (13-inch, Mid 2010)",
            "MacBook6,1" => "MacBook (13-inch, Late 2009)",
            "MacBook5,2" => "MacBook (13-inch, 2009)",
            "MacBook5,1" => "MacBook (13-inch, Aluminum, Late 2008)",
            "MacBook4,1" => "MacBook (13-inch, 2008)",
            "MacBook3,1" => "MacBook (13-inch, Late 2007)",
            "MacBook2,1" => "MacBook (13-inch, Late 2006 / Mid 2007)",
            "MacBook1,1" => "MacBook (13-inch, Mid 2006)",
            "Mac17,3" => "MacBook Air (13-inch, M5, 2026)",
            "Mac17,4" => "MacBook Air (15-inch, M5, 2026)",
            "Mac16,12" => "MacBook Air (13-inch, M4, 2025)",
            "Mac16,13" => "MacBook Air (15-inch, M4, 2025)",
            "Mac15,12" => "MacBook Air (13-inch, M3, 2024)",
            "Mac15,13" => "MacBook Air (15-inch, M3, 2024)",
            "Mac14,15" => "MacBook Air (15-inch, M2, 2023)",
            "Mac14,2" => "MacBook Air (13-inch, M2, 2022)",
            "MacBookAir10,1" => "MacBook Air (13-inch, M1, 2020)",
            "MacBookAir9,1" => "MacBook Air (Retina, 13-inch, 2020)",
            "MacBookAir8,2" => "MacBook Air (Retina, 13-inch, 2019)",
            "MacBookAir8,1" => "MacBook Air (Retina, 13-inch, 2018)",
            "MacBookAir7,2" => "MacBook Air (13-inch, 2015 / 2017)",
            "MacBookAir7,1" => "MacBook Air (11-inch, Early 2015)",
            "MacBookAir6,2" => "MacBook Air (13-inch, 2013 / 2014)",
            "MacBookAir6,1" => "MacBook Air (11-inch, 2013 / 2014)",
            "MacBookAir5,2" => "MacBook Air (13-inch, Mid 2012)",
            "MacBookAir5,1" => "MacBook Air (11-inch, Mid 2012)",
            "MacBookAir4,2" => "MacBook Air (13-inch, Mid 2011)",
            "MacBookAir4,1" => "MacBook Air (11-inch, Mid 2011)",
            "MacBookAir3,2" => "MacBook Air (13-inch, Late 2010)",
            "MacBookAir3,1" => "MacBook Air (11-inch, Late 2010)",
            "MacBookAir2,1" => "MacBook Air (13-inch, Late 2008 / Mid 2009)",
            "MacBookAir1,1" => "MacBook Air (13-inch, Early 2008)",
            "Mac17,6" => "MacBook Pro (16-inch, M5 Max, 2026)",
            "Mac17,7" => "MacBook Pro (14-inch, M5 Max, 2026)",
            "Mac17,8" => "MacBook Pro (16-inch, M5 Pro, 2026)",
            "Mac17,9" => "MacBook Pro (14-inch, M5 Pro, 2026)",
            "Mac17,2" => "MacBook Pro (14-inch, M5, 2025)",
            "Mac16,1" => "MacBook Pro (14-inch, M4, 2024)",
            "Mac16,5" => "MacBook Pro (16-inch, M4 Max, 2024)",
            "Mac16,6" => "MacBook Pro (14-inch, M4 Max, 2024)",
            "Mac16,7" => "MacBook Pro (16-inch, M4 Pro, 2024)",
            "Mac16,8" => "MacBook Pro (14-inch, M4 Pro, 2024)",
            "Mac15,3" => "MacBook Pro (14-inch, M3, 2023)",
            "Mac15,6" => "MacBook Pro (14-inch, M3 Pro, 2023)",
            "Mac15,7" => "MacBook Pro (16-inch, M3 Pro, 2023)",
            "Mac15,8" or "Mac15,10" => "MacBook Pro (14-inch, M3 Max, 2023)",
            "Mac15,9" or "Mac15,11" => "MacBook Pro (16-inch, M3 Max, 2023)",
            "Mac14,5" => "MacBook Pro (14-inch, M2 Max, 2023)",
            "Mac14,6" => "MacBook Pro (16-inch, M2 Max, 2023)",
            "Mac14,9" => "MacBook Pro (14-inch, M2 Pro, 2023)",
            "Mac14,10" => "MacBook Pro (16-inch, M2 Pro, 2023)",
            "Mac14,7" => "MacBook Pro (13-inch, M2, 2022)",
            "MacBookPro18,1" => "MacBook Pro (16-inch, M1 Pro, 2021)",
            "MacBookPro18,2" => "MacBook Pro (16-inch, M1 Max, 2021)",
            "MacBookPro18,3" => "MacBook Pro (14-inch, M1 Pro, 2021)",
            "MacBookPro18,4" => "MacBook Pro (14-inch, M1 Max, 2021)",
            "MacBookPro17,1" => "MacBook Pro (13-inch, M1, 2020)",
            "MacBookPro16,3" => "MacBook Pro (13-inch, 2020, Two Thunderbolt 3 ports)",
            "MacBookPro16,2" => "MacBook Pro (13-inch, 2020, Four Thunderbolt 3 ports)",
            "MacBookPro16,1" or "MacBookPro16,4" => "MacBook Pro (16-inch, 2019)",
            "MacBookPro15,4" => "MacBook Pro (13-inch, 2019, Two Thunderbolt 3 ports)",
            "MacBookPro15,1" or "MacBookPro15,3" => "MacBook Pro (15-inch, 2018 / 2019)",
            "MacBookPro15,2" => "MacBook Pro (13-inch, 2018 / 2019, Four Thunderbolt 3 ports)",
            "MacBookPro14,3" => "MacBook Pro (15-inch, 2017)",
            "MacBookPro14,2" => "MacBook Pro (13-inch, 2017, Four Thunderbolt 3 ports)",
            "MacBookPro14,1" => "MacBook Pro (13-inch, 2017, Two Thunderbolt 3 ports)",
            "MacBookPro13,3" => "MacBook Pro (15-inch, 2016)",
            "MacBookPro13,2" => "MacBook Pro (13-inch, 2016, Four Thunderbolt 3 ports)",
            "MacBookPro13,1" => "MacBook Pro (13-inch, 2016, Two Thunderbolt 3 ports)",
            "MacBookPro11,4" or "MacBookPro11,5" => "MacBook Pro (Retina, 15-inch, Mid 2015)",
            "MacBookPro12,1" => "MacBook Pro (Retina, 13-inch, Early 2015)",
            "MacBookPro11,2" or "MacBookPro11,3" => "MacBook Pro (Retina, 15-inch, Late 2013 / Mid 2014)",
            "MacBookPro11,1" => "MacBook Pro (Retina, 13-inch, Late 2013 / Mid 2014)",
            "MacBookPro10,1" => "MacBook Pro (Retina, 15-inch, Mid 2012 / Early 2013)",
            "MacBookPro10,2" => "MacBook Pro (Retina, 13-inch, Late 2012 / Early 2013)",
            "MacBookPro9,1" => "MacBook Pro (15-inch, Mid 2012)",
            "MacBookPro9,2" => "MacBook Pro (13-inch, Mid 2012)",
            "MacBookPro8,3" => "MacBook Pro (17-inch, 2011)",
            "MacBookPro8,2" => "MacBook Pro (15-inch, 2011)",
            "MacBookPro8,1" => "MacBook Pro (13-inch, 2011)",
            "MacBookPro6,1" => "MacBook Pro (17-inch, Mid 2010)",
            "MacBookPro6,2" => "MacBook Pro (15-inch, Mid 2010)",
            "MacBookPro7,1" => "MacBook Pro (13-inch, Mid 2010)",
            "MacBookPro5,2" => "MacBook Pro (17-inch, 2009)",
            "MacBookPro5,3" or "MacBookPro5,4" => "MacBook Pro (15-inch, Mid 2009)",
            "MacBookPro5,5" => "MacBook Pro (13-inch, Mid 2009)",
            "MacBookPro5,1" => "MacBook Pro (15-inch, Late 2008 / Early 2009)",
            "MacBookPro4,1" => "MacBook Pro (15-inch / 17-inch, Early 2008)",
            "MacBookPro3,1" => "MacBook Pro (15-inch / 17-inch, 2007)",
            "MacBookPro2,1" => "MacBook Pro (17-inch, Late 2006)",
            "MacBookPro2,2" => "MacBook Pro (15-inch, Late 2006)",
            "MacBookPro1,2" => "MacBook Pro (17-inch, Early 2006)",
            "MacBookPro1,1" => "MacBook Pro (15-inch, Early 2006)",
            "Mac16,2" => "iMac (24-inch, M4, 2024, Two ports)",
            "Mac16,3" => "iMac (24-inch, M4, 2024, Four ports)",
            "Mac15,4" => "iMac (24-inch, M3, 2023, Two ports)",
            "Mac15,5" => "iMac (24-inch, M3, 2023, Four ports)",
            "iMac21,1" => "iMac (24-inch, M1, 2021, Four ports)",
            "iMac21,2" => "iMac (24-inch, M1, 2021, Two ports)",
            "iMac20,1" or "iMac20,2" => "iMac (Retina 5K, 27-inch, 2020)",
            "iMac19,1" => "iMac (Retina 5K, 27-inch, 2019)",
            "iMac19,2" => "iMac (Retina 4K, 21.5-inch, 2019)",
            "iMacPro1,1" => "iMac Pro (2017)",
            "iMac18,3" => "iMac (Retina 5K, 27-inch, 2017)",
            "iMac18,2" => "iMac (Retina 4K, 21.5-inch, 2017)",
            "iMac18,1" => "iMac (21.5-inch, 2017)",
            "iMac17,1" => "iMac (Retina 5K, 27-inch, Late 2015)",
            "iMac16,2" => "iMac (Retina 4K, 21.5-inch, Late 2015)",
            "iMac16,1" => "iMac (21.5-inch, Late 2015)",
            "iMac15,1" => "iMac (Retina 5K, 27-inch, Late 2014 / Mid 2015)",
            "iMac14,4" => "iMac (21.5-inch, Mid 2014)",
            "iMac14,2" => "iMac (27-inch, Late 2013)",
            "iMac14,1" or "iMac14,3" => "iMac (21.5-inch, Late 2013)",
            "iMac13,3" => "iMac (21.5-inch, Early 2013)",
            "iMac13,2" => "iMac (27-inch, Late 2012)",
            "iMac13,1" => "iMac (21.5-inch, Late 2012)",
            "iMac12,2" => "iMac (27-inch, Mid 2011)",
            "iMac12,1" => "iMac (21.5-inch, 2011)",
            "iMac11,3" => "iMac (27-inch, Mid 2010)",
            "iMac11,2" => "iMac (21.5-inch, Mid 2010)",
            "iMac11,1" => "iMac (27-inch, Late 2009)",
            "iMac10,1" => "iMac (21.5-inch / 27-inch, Late 2009)",
            "iMac9,1" => "iMac (20-inch / 24-inch, 2009)",
            "iMac8,1" => "iMac (20-inch / 24-inch, Early 2008)",
            "iMac7,1" => "iMac (20-inch / 24-inch, Mid 2007)",
            "iMac6,1" => "iMac (24-inch, Late 2006)",
            "iMac5,1" => "iMac (17-inch / 20-inch, Late 2006)",
            "iMac5,2" => "iMac (17-inch, Late 2006)",
            "iMac4,2" => "iMac (17-inch, Mid 2006)",
            "iMac4,1" => "iMac (17-inch / 20-inch, Early 2006)",
            "Mac17,14" => "Mac Studio (M5 Max, 2026)",
            "Mac17,15" => "Mac Studio (M5 Ultra, 2026)",
            "Mac16,9" => "Mac Studio (M4 Max, 2025)",
            "Mac15,14" => "Mac Studio (M3 Ultra, 2025)",
            "Mac14,13" => "Mac Studio (M2 Max, 2023)",
            "Mac14,14" => "Mac Studio (M2 Ultra, 2023)",
            "Mac13,1" => "Mac Studio (M1 Max, 2022)",
            "Mac13,2" => "Mac Studio (M1 Ultra, 2022)",
            "Mac18,5" => "Mac mini (M6, 2026)",
            "Mac17,16" => "Mac mini (M5 Pro, 2026)",
            "Mac16,10" => "Mac mini (M4, 2024)",
            "Mac16,11" => "Mac mini (M4 Pro, 2024)",
            "Mac14,3" => "Mac mini (M2, 2023)",
            "Mac14,12" => "Mac mini (M2 Pro, 2023)",
            "Macmini9,1" => "Mac mini (M1, 2020)",
            "Macmini8,1" => "Mac mini (2018)",
            "Macmini7,1" => "Mac mini (Late 2014)",
            "Macmini6,1" or "Macmini6,2" => "Mac mini (Late 2012)",
            "Macmini5,1" or "Macmini5,2" => "Mac mini (Mid 2011)",
            "Macmini5,3" => "Mac mini Server (Mid 2011)",
            "Macmini4,1" => "Mac mini (Mid 2010)",
            "Macmini3,1" => "Mac mini (2009)",
            "Macmini2,1" => "Mac mini (Mid 2007)",
            "Macmini1,1" => "Mac mini (2006)",
            "Mac14,8" => "Mac Pro (M2 Ultra, 2023)",
            "MacPro7,1" => "Mac Pro (2019)",
            "MacPro6,1" => "Mac Pro (Late 2013)",
            "MacPro5,1" => "Mac Pro (2010 / 2012)",
            "MacPro4,1" => "Mac Pro (Early 2009)",
            "MacPro3,1" => "Mac Pro (Early 2008)",
            "MacPro2,1" => "Mac Pro (Early 2007)",
            "MacPro1,1" => "Mac Pro (Mid 2006)",
            _ => model,
        };
    }

    private static string ResolveDeviceNumber()
    {
        // Returns empty on other platforms before any native code is touched, so the P/Invoke is
        // only attempted on macOS.
        if (!OperatingSystem.IsMacOS())
        {
            return string.Empty;
        }

        try
        {
            var buffer = new byte[256];
            // size is in/out. It goes in as the buffer's capacity of 256 bytes, and sysctlbyname
            // overwrites it with the number of bytes it wrote.
            nuint size = (nuint)buffer.Length;
            var rc = SysctlByName("hw.model", buffer, ref size, IntPtr.Zero, UIntPtr.Zero);
            // A nonzero return code means the call failed. A zero size, or one larger than the
            // buffer, cannot be decoded safely, so all three cases yield empty.
            if (rc != 0 || size == 0 || size > (nuint)buffer.Length)
            {
                return string.Empty;
            }

            // The value is a NUL-terminated C string whose terminator is counted in size. For
            // example, 15 bytes "MacBookAir10,1\0" decode to 14 characters after TrimEnd and then
            // go through the table.
            var hardwareIdentifier = System.Text.Encoding.UTF8
                .GetString(buffer, 0, (int)size)
                .TrimEnd('\0');
            return MacMarketName(hardwareIdentifier);
        }
        catch (DllNotFoundException)
        {
            return string.Empty;
        }
        catch (EntryPointNotFoundException)
        {
            return string.Empty;
        }
        catch (BadImageFormatException)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The caller passes a null new-value pointer and a zero new size, which makes every call a
    /// pure read of the named value.
    /// </summary>
    [DllImport("/usr/lib/libSystem.B.dylib", EntryPoint = "sysctlbyname", CallingConvention = CallingConvention.Cdecl)]
    private static extern int SysctlByName(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string name,
        [Out] byte[] value,
        ref nuint size,
        IntPtr newValue,
        nuint newSize);
}
