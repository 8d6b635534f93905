/*
 * Supplies the 32-byte master secret from which the encrypted file store derives its keys, and
 * picks a store by platform. Windows uses a DPAPI-protected file, macOS uses the keychain through
 * the security tool, and other platforms use a base64 file. The base64 file is also used whenever
 * the Windows or macOS store fails, and a built-in secret is the last resort. The chosen secret is
 * cached under a lock and handed out as a copy. ResolveLegacySecrets yields the other secrets that
 * older files may have been encrypted with, in the order the store tries them.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Security;

internal static class LocalSecretProvider
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Callers receive copies made with ToArray, so changing a returned array cannot alter this
    /// cache.
    /// </summary>
    private static byte[]? CachedSecret;
    private const int SecretSize = 32;
    private const string KeychainAccount = "local-file-master-key";
    private const string WindowsSecretFileName = "local-secret.dpapi";
    private const string FallbackSecretFileName = "local-secret.fallback";

    public static byte[] GetOrCreateSecret()
    {
        lock (SyncRoot)
        {
            // Null or any length other than 32 counts as not cached, so the platform store is
            // consulted again on the next call.
            if (CachedSecret is { Length: SecretSize })
            {
                return CachedSecret.ToArray();
            }

            // Each platform method handles its own failures by falling back, so this choice is
            // made once per run when the result is 32 bytes long.
            CachedSecret = OperatingSystem.IsWindows()
                ? GetOrCreateWindowsSecret()
                : OperatingSystem.IsMacOS()
                    ? GetOrCreateMacKeychainSecret()
                    : GetOrCreateFallbackSecret();
            return CachedSecret.ToArray();
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] GetOrCreateWindowsSecret()
    {
        // The protected file lives in the shared data directory. A copy under the instance
        // directory is only ever read, as a legacy secret.
        var secretPath = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, WindowsSecretFileName);
        var currentEntropy = BuildEntropy();
        try
        {
            // The current entropy comes first. A secret opened with an older entropy is protected
            // again under the current one, so the next start succeeds on the first candidate.
            foreach (var entropy in ResolveWindowsEntropyCandidates())
            {
                if (TryReadWindowsSecret(secretPath, entropy, out var existingSecret))
                {
                    if (!entropy.SequenceEqual(currentEntropy))
                    {
                        File.WriteAllBytes(secretPath, ProtectWithDpapi(existingSecret, currentEntropy));
                    }

                    return existingSecret;
                }
            }

            // Reached only when no candidate could read the file, which includes a file that
            // exists but fails to decrypt; it is then overwritten with a new key, and data under
            // the old key can be read only through the legacy secrets. A file that cannot be read
            // at all throws here instead, so the catch below keeps it and uses the fallback key.
            if (File.Exists(secretPath))
            {
                _ = File.ReadAllBytes(secretPath);
            }

            var secret = CreateSecret();
            // Path.GetDirectoryName returns null for a root path, and the shared directory is used
            // in that case.
            Directory.CreateDirectory(Path.GetDirectoryName(secretPath) ?? AppRuntimePaths.SharedAppDataDirectory);
            // DPAPI with CurrentUser scope ties the file to this Windows account, so another
            // account cannot unprotect it.
            var protectedBytes = ProtectWithDpapi(secret, currentEntropy);
            File.WriteAllBytes(secretPath, protectedBytes);
            return secret;
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("local-secret-windows", ex);
            // Any failure here, including a write or DPAPI error, switches to the platform-neutral
            // fallback file.
            return GetOrCreateFallbackSecret();
        }
    }

    [SupportedOSPlatform("windows")]
    private static bool TryReadWindowsSecret(string path, byte[] entropy, out byte[] secret)
    {
        // A missing file, any read or unprotect error, or a result that is not exactly 32 bytes
        // returns false. The caller can then try the next entropy; errors are logged, not thrown.
        secret = Array.Empty<byte>();
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            var protectedBytes = File.ReadAllBytes(path);
            var unprotected = UnprotectWithDpapi(protectedBytes, entropy);
            if (unprotected.Length != SecretSize)
            {
                return false;
            }

            secret = unprotected;
            return true;
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("local-secret-windows-read", ex);
            return false;
        }
    }

    [SupportedOSPlatform("windows")]
    private static byte[] ProtectWithDpapi(byte[] plainBytes, byte[] entropy)
    {
        return ProtectedData.Protect(
            plainBytes,
            entropy,
            DataProtectionScope.CurrentUser);
    }

    [SupportedOSPlatform("windows")]
    private static byte[] UnprotectWithDpapi(byte[] protectedBytes, byte[] entropy)
    {
        return ProtectedData.Unprotect(
            protectedBytes,
            entropy,
            DataProtectionScope.CurrentUser);
    }

    private static byte[] GetOrCreateMacKeychainSecret()
    {
        // This name also appears in the legacy list, and GetLegacyMacKeychainServices filters it
        // out, so only the other name is tried as a legacy service.
        const string service = "com.impc.desktop.local-file-master-key";
        try
        {
            if (TryReadMacKeychainSecret(service, out var existingSecret))
            {
                return existingSecret;
            }

            // A secret found under an older service name is copied to the current one. The copy's
            // result is ignored, so the secret is returned even if that write fails.
            foreach (var legacyService in GetLegacyMacKeychainServices(service))
            {
                if (!TryReadMacKeychainSecret(legacyService, out var legacySecret))
                {
                    continue;
                }

                TryWriteMacKeychainSecret(service, legacySecret);
                return legacySecret;
            }

            var secret = CreateSecret();
            // A new key is used only after it has been read back. If the write or the read fails,
            // the fallback file is used, so no data gets encrypted with a key that could not be
            // found later.
            if (TryWriteMacKeychainSecret(service, secret) &&
                TryReadMacKeychainSecret(service, out var storedSecret))
            {
                return storedSecret;
            }

            return GetOrCreateFallbackSecret();
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("local-secret-macos", ex);
            return GetOrCreateFallbackSecret();
        }
    }

    private static bool TryWriteMacKeychainSecret(string service, byte[] secret)
    {
        // Without "-U" an existing entry is never overwritten; the write then fails. A bare "-w"
        // at the end makes the tool prompt for the key and its retype, so the base64 key is
        // written twice to standard input and never appears in the process arguments.
        var encodedSecret = Convert.ToBase64String(secret);
        var result = RunSecurityCommand(
            $"{encodedSecret}\n{encodedSecret}\n",
            "add-generic-password",
            "-a", KeychainAccount,
            "-s", service,
            "-w");
        // Only the service name, the exit code and the tool's trimmed error text are logged.
        if (result.ExitCode == 0)
        {
            return true;
        }

        AppDebugLog.Info($"mac-keychain-write-failed service={service} exit={result.ExitCode} {result.Error.Trim()}");

        return false;
    }

    private static IEnumerable<string> GetLegacyMacKeychainServices(string currentService)
    {
        // The list is compared without case. With the current name equal to the first entry, only
        // the second entry remains.
        return new[]
            {
                "com.impc.desktop.local-file-master-key",
                "com.garterex.im.local-file-master-key"
            }
            .Where(service => !string.Equals(service, currentService, StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }

    private static bool TryReadMacKeychainSecret(string service, out byte[] secret)
    {
        secret = Array.Empty<byte>();
        // With "-w" the tool prints only the password, which is expected to be the base64 key
        // stored by TryWriteMacKeychainSecret.
        var result = RunSecurityCommand(
            null,
            "find-generic-password",
            "-a", KeychainAccount,
            "-s", service,
            "-w");
        if (result.ExitCode != 0)
        {
            return false;
        }

        var base64 = result.Output.Trim();
        if (string.IsNullOrWhiteSpace(base64))
        {
            return false;
        }

        try
        {
            var parsed = Convert.FromBase64String(base64);
            // A value that does not decode to 32 bytes counts as absent.
            // GetOrCreateMacKeychainSecret then tries to add a new key, which fails without "-U"
            // while the entry exists, and the fallback file is used.
            if (parsed.Length != SecretSize)
            {
                return false;
            }

            secret = parsed;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static (int ExitCode, string Output, string Error) RunSecurityCommand(string? standardInput, params string[] arguments)
    {
        using var process = new Process();
        // ArgumentList passes each argument as-is, with no shell quoting.
        process.StartInfo.FileName = "/usr/bin/security";
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }
        process.StartInfo.RedirectStandardOutput = true;
        process.StartInfo.RedirectStandardError = true;
        process.StartInfo.UseShellExecute = false;
        process.StartInfo.CreateNoWindow = true;
        process.StartInfo.RedirectStandardInput = standardInput is not null;
        process.Start();
        if (standardInput is not null)
        {
            process.StandardInput.Write(standardInput);
            process.StandardInput.Close();
        }

        // The 5-second wait starts only after both streams have reached their end, so it limits
        // the time after the tool has closed its output.
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        if (!process.WaitForExit(5000))
        {
            try
            {
                process.Kill(entireProcessTree: true);
            }
            catch
            {
            }

            // An exit code of -1 makes callers treat a timeout like any other failed command.
            return (-1, output, "security command timeout");
        }

        return (process.ExitCode, output, error);
    }

    /// <summary>
    /// Used on platforms other than Windows and macOS, and whenever those stores fail. The key is
    /// kept as base64 text and, on macOS and Linux, restricted to owner read and write.
    /// </summary>
    private static byte[] GetOrCreateFallbackSecret()
    {
        var secretPath = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, FallbackSecretFileName);
        try
        {
            if (TryReadFallbackSecret(secretPath, out var existingSecret))
            {
                return existingSecret;
            }

            // Only a missing file or one that holds no key is replaced; a file that cannot be read
            // throws here, so the catch below keeps it and uses the built-in secret for this run.
            if (File.Exists(secretPath))
            {
                _ = File.ReadAllText(secretPath);
            }

            var secret = CreateSecret();
            Directory.CreateDirectory(Path.GetDirectoryName(secretPath) ?? AppRuntimePaths.SharedAppDataDirectory);
            File.WriteAllText(secretPath, Convert.ToBase64String(secret));
            TryRestrictFileToCurrentUser(secretPath);
            return secret;
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("local-secret-fallback", ex);
            // Any failure here, including a failed write, leaves this run using the built-in
            // secret, which does not depend on any stored file.
            return ResolveLegacySecret();
        }
    }

    private static bool TryReadFallbackSecret(string path, out byte[] secret)
    {
        secret = Array.Empty<byte>();
        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            // Bad base64 and a wrong length both count as no key, which lets
            // GetOrCreateFallbackSecret replace such a file.
            var parsed = Convert.FromBase64String(File.ReadAllText(path).Trim());
            if (parsed.Length != SecretSize)
            {
                return false;
            }

            secret = parsed;
            return true;
        }
        catch (Exception ex)
        {
            AppDebugLog.Exception("local-secret-fallback-read", ex);
            return false;
        }
    }

    /// <summary>
    /// Decrypt stops at the first secret that opens a file, so the order matters:
    /// instance-directory secrets, then the other keychain service, then the shared fallback file,
    /// and last the built-in secret. The sequence is lazy, so each source is read only when the
    /// caller asks for the next item.
    /// </summary>
    public static IEnumerable<byte[]> ResolveLegacySecrets()
    {
        foreach (var secret in ResolveInstanceDirectorySecrets())
        {
            yield return secret;
        }

        // Only the non-current keychain service is read here. The current service's key is the one
        // GetOrCreateSecret returns when the keychain works.
        if (OperatingSystem.IsMacOS())
        {
            const string service = "com.impc.desktop.local-file-master-key";
            foreach (var legacyService in GetLegacyMacKeychainServices(service))
            {
                if (TryReadMacKeychainSecret(legacyService, out var secret))
                {
                    yield return secret;
                }
            }
        }

        var sharedFallback = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, FallbackSecretFileName);
        if (TryReadFallbackSecret(sharedFallback, out var fallbackSecret))
        {
            yield return fallbackSecret;
        }

        yield return ResolveLegacySecret();
    }

    private static IEnumerable<byte[]> ResolveInstanceDirectorySecrets()
    {
        var instanceDirectory = AppRuntimePaths.AppDataDirectory;
        var sharedDirectory = AppRuntimePaths.SharedAppDataDirectory;
        // If both directories resolve to one folder, its files already hold the main secrets and
        // nothing is yielded. Paths are compared fully resolved, without trailing separators and
        // ignoring case, so "C:\Data\" and "c:\data" match.
        if (string.Equals(Path.GetFullPath(instanceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(sharedDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            yield break;
        }

        if (OperatingSystem.IsWindows())
        {
            var windowsSecretPath = Path.Combine(instanceDirectory, WindowsSecretFileName);
            // At most one Windows secret is yielded: the loop stops at the first entropy that
            // unprotects the file.
            foreach (var entropy in ResolveWindowsEntropyCandidates())
            {
                if (TryReadWindowsSecret(windowsSecretPath, entropy, out var secret))
                {
                    yield return secret;
                    break;
                }
            }
        }

        var fallbackPath = Path.Combine(instanceDirectory, FallbackSecretFileName);
        if (TryReadFallbackSecret(fallbackPath, out var fallbackSecret))
        {
            yield return fallbackSecret;
        }
    }

    public static byte[] ResolveLegacySecret()
    {
        var raw = "base64:LEGACY_SECRET_PLACEHOLDER";
        // A value with the prefix is decoded from the base64 text after it; any other value is
        // used as its UTF-8 bytes. In either case the length need not be 32, and GetOrCreateSecret
        // would then not cache it.
        if (!raw.StartsWith("base64:", StringComparison.OrdinalIgnoreCase))
        {
            return Encoding.UTF8.GetBytes(raw);
        }

        return Convert.FromBase64String(raw["base64:".Length..]);
    }

    private static byte[] CreateSecret()
    {
        var bytes = new byte[SecretSize];
        RandomNumberGenerator.Fill(bytes);
        return bytes;
    }

    private static byte[] BuildEntropy()
    {
        // Unlike the older candidates, this entropy contains no user name, so it stays the same
        // when Environment.UserName changes.
        return Encoding.UTF8.GetBytes("garterex-im-pc|local-secret|v2");
    }

    private static IEnumerable<byte[]> ResolveWindowsEntropyCandidates()
    {
        var candidates = new[]
        {
            BuildEntropy(),
            Encoding.UTF8.GetBytes("com.impc.desktop|" + Environment.UserName + "|local-secret|v1"),
            Encoding.UTF8.GetBytes("com.garterex.im|" + Environment.UserName + "|local-secret|v1")
        };

        // Candidates that are equal byte for byte are yielded once, compared through their base64
        // text. The current entropy stays first.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            var key = Convert.ToBase64String(candidate);
            if (!seen.Add(key))
            {
                continue;
            }

            yield return candidate;
        }
    }

    private static void TryRestrictFileToCurrentUser(string path)
    {
        // Windows has no Unix file modes. A failure to set the mode is ignored, and the file keeps
        // its default permissions.
        if (!OperatingSystem.IsMacOS() && !OperatingSystem.IsLinux())
        {
            return;
        }

        try
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch
        {
        }
    }
}
