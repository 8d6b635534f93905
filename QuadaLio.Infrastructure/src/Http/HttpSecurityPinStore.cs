/*
 * Keeps one certificate fingerprint for each trust scope and origin in a shared app-data file, and
 * checks later connections against it. Every public method except MigrateLegacyPins's early exits
 * takes Gate, reads the whole map fresh, changes it and writes it back, so read-modify-write
 * cycles in this process never interleave. VerifyOrPin pins on first sight and rejects any
 * different fingerprint afterwards. ReplaceVerified swaps a pin only if the caller still holds the
 * current value, and MigrateLegacyPins moves entries keyed by bare origin to scoped keys. Read
 * failures surface as HttpRequestException, so an unreadable store blocks the connection instead
 * of pinning anew.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// 记录每个 API 域名首次验证到的证书指纹，后续连接时比对同源是否发生身份变化。
/// </summary>
internal static class HttpSecurityPinStore
{
    private const string FileName = "http-security-pins.smi";
    /// <summary>
    /// Guards each read-modify-write of the pin file within this process.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };

    public static string GetPinned(string trustScope, string origin)
    {
        lock (Gate)
        {
            var pins = ReadPins();
            var scopedKey = HttpSecurityTrustScope.BuildScopedKey(trustScope, origin);
            // A missing key yields string.Empty; a found value is returned trimmed.
            return pins.TryGetValue(scopedKey, out var value) ? value.Trim() : string.Empty;
        }
    }

    public static void VerifyOrPin(string trustScope, string origin, string fingerprint)
    {
        lock (Gate)
        {
            var pins = ReadPins();
            var scopedKey = HttpSecurityTrustScope.BuildScopedKey(trustScope, origin);
            if (pins.TryGetValue(scopedKey, out var pinned))
            {
                // Compares the UTF-8 bytes of the exact stored and supplied strings, so any
                // difference in length, case or surrounding spaces counts as a changed identity.
                if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(pinned), Encoding.UTF8.GetBytes(fingerprint)))
                {
                    throw new HttpRequestException("服务端安全身份已变化，为保护账号已拒绝连接");
                }

                return;
            }

            // On first contact for this scope and origin, the supplied fingerprint is accepted and
            // saved without any comparison.
            pins[scopedKey] = fingerprint;
            WritePins(pins);
            AppDebugLog.Info("http-security-server-identity-pinned");
        }
    }

    public static void ReplaceVerified(
        string trustScope,
        string origin,
        string expectedFingerprint,
        string newFingerprint)
    {
        lock (Gate)
        {
            var pins = ReadPins();
            var scopedKey = HttpSecurityTrustScope.BuildScopedKey(trustScope, origin);
            // Works as compare-and-swap: if the pin is missing or no longer equals
            // expectedFingerprint, nothing is written and the caller must retry.
            if (!pins.TryGetValue(scopedKey, out var pinned) ||
                !CryptographicOperations.FixedTimeEquals(
                    Encoding.UTF8.GetBytes(pinned),
                    Encoding.UTF8.GetBytes(expectedFingerprint)))
            {
                throw new HttpRequestException("服务端安全身份记录已变化，请重试");
            }

            pins[scopedKey] = newFingerprint;
            WritePins(pins);
        }
    }

    public static void MigrateLegacyPins(
        string trustScope,
        IEnumerable<string> apiBaseUrls)
    {
        // With an empty scope, BuildScopedKey would return the bare origin, which is the legacy
        // key itself, so there is nothing to move.
        var normalizedScope = HttpSecurityTrustScope.Normalize(trustScope);
        if (string.IsNullOrWhiteSpace(normalizedScope))
        {
            return;
        }

        // Drops values that are not absolute URIs and collapses origins that differ only in case.
        var origins = apiBaseUrls
            .Where(value => Uri.TryCreate(value, UriKind.Absolute, out _))
            .Select(value => SecureHttpSessionManager.BuildOrigin(new Uri(value)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (origins.Length == 0)
        {
            return;
        }

        lock (Gate)
        {
            var pins = ReadPins();
            var changed = false;
            foreach (var origin in origins)
            {
                // Legacy entries are keyed by origin alone, and the case-insensitive map matches
                // them whatever their stored casing.
                if (!pins.TryGetValue(origin, out var legacyFingerprint))
                {
                    continue;
                }

                var scopedKey = HttpSecurityTrustScope.BuildScopedKey(normalizedScope, origin);
                // An existing scoped pin takes precedence over the legacy one, and the legacy
                // entry is removed either way.
                if (!pins.ContainsKey(scopedKey))
                {
                    pins[scopedKey] = legacyFingerprint;
                }

                pins.Remove(origin);
                changed = true;
            }

            if (changed)
            {
                WritePins(pins);
                AppDebugLog.Info("http-security-legacy-pins-migrated-to-bootstrap-scope");
            }
        }
    }

    private static Dictionary<string, string> ReadPins()
    {
        var path = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, FileName);
        try
        {
            var pins = SecureLocalFileStore.ReadJson<Dictionary<string, string>>(
                path,
                legacyPath: null,
                JsonOptions,
                "http-security-pins");
            // Rebuilds the map with a case-insensitive comparer whatever the deserializer used,
            // and treats a null result as an empty store.
            return pins is null
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(pins, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is IOException or CryptographicException or JsonException)
        {
            // Only I/O, cryptographic and JSON errors are converted; other exceptions propagate
            // unchanged.
            throw new HttpRequestException("服务端安全身份记录无法读取", ex);
        }
    }

    private static void WritePins(Dictionary<string, string> pins)
    {
        var path = Path.Combine(AppRuntimePaths.SharedAppDataDirectory, FileName);
        SecureLocalFileStore.WriteJson(path, pins, JsonOptions, "http-security-pins");
    }
}
