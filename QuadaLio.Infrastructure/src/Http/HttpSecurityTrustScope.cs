/*
 * Turns a bootstrap entry URL into a canonical scope string, then joins its SHA-256 digest with an
 * origin to form the pin-store key, so one origin pinned under two entry URLs gets two independent
 * entries.
 */
using System.Security.Cryptography;
using System.Text;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// 按 bootstrap 入口地址划分证书指纹的信任范围，不同入口地址下的同一域名互不放行。
/// </summary>
internal static class HttpSecurityTrustScope
{
    private const string ScopedKeyPrefix = "bootstrap-v1:";

    public static string Normalize(string bootstrapEntryUrl)
    {
        var value = (bootstrapEntryUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = $"http://{value}";
        }

        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            // Unparseable input still gives a stable scope string without a trailing slash instead
            // of failing.
            return value.TrimEnd('/');
        }

        var builder = new UriBuilder(uri)
        {
            Scheme = uri.Scheme.ToLowerInvariant(),
            Host = uri.IdnHost.ToLowerInvariant(),
            Fragment = string.Empty
        };

        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    public static string BuildScopedKey(string trustScope, string origin)
    {
        var normalizedScope = Normalize(trustScope);
        var normalizedOrigin = (origin ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedScope))
        {
            // With no scope the key is the bare lowercased origin, the form legacy pins use.
            return normalizedOrigin;
        }

        // Gives keys shaped as bootstrap-v1: followed by 64 lowercase hex characters, a colon and
        // the origin.
        var scopeDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalizedScope))).ToLowerInvariant();
        return $"{ScopedKeyPrefix}{scopeDigest}:{normalizedOrigin}";
    }
}
