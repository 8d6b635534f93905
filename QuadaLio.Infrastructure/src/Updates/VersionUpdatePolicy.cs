/*
 * Decides whether a cached release still applies to the running client, and whether a download URL
 * is acceptable.
 */
namespace QuadaLio.Infrastructure.Updates;

using System.Numerics;
using System.Text.RegularExpressions;

public static class VersionUpdatePolicy
{
    public static bool CachedUpdateApplies(
        VersionUpdateCache cache,
        string version,
        string build,
        long internalVersion)
    {
        var release = cache.Release;
        if (release?.HasUpdate != true)
        {
            return false;
        }
        // When both internal versions are positive they alone decide; for example 5 against 6
        // applies, and 6 against 6 does not.
        if (internalVersion > 0 && release.InternalVersion > 0)
        {
            return internalVersion < release.InternalVersion;
        }
        // The client is unchanged since the check, so the server's answer is trusted as is.
        if (cache.CheckedVersion == version && cache.CheckedBuild == build && cache.CheckedInternalVersion == internalVersion)
        {
            return true;
        }
        var byBuild = Compare(build, release.BuildVersion);
        // A strict build ordering decides; equal or incomparable builds fall through to the
        // version code.
        if (byBuild is > 0 or < 0)
        {
            return byBuild < 0;
        }
        var byVersion = Compare(version, release.VersionCode);
        // If version codes are incomparable, the release applies only when the builds were
        // incomparable too, so equal builds give false.
        return byVersion.HasValue ? byVersion < 0 : byBuild is null;
    }

    /// <summary>
    /// Accepts only absolute http or https URLs that carry no user info.
    /// </summary>
    public static bool IsDownloadUrlAllowed(string? url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme is "http" or "https" &&
            string.IsNullOrEmpty(uri.UserInfo);
    }

    /// <summary>
    /// Compares the digit runs of each string as numbers, padding the shorter one with zeros, so
    /// "1.2" equals "1.2.0" and "1.10" beats "1.9". Returns null if either string has no digits.
    /// </summary>
    private static int? Compare(string left, string right)
    {
        var a = Regex.Matches(left ?? "", "\\d+").Select(m => BigInteger.Parse(m.Value)).ToArray();
        var b = Regex.Matches(right ?? "", "\\d+").Select(m => BigInteger.Parse(m.Value)).ToArray();
        if (a.Length == 0 || b.Length == 0)
        {
            return null;
        }
        for (var index = 0; index < Math.Max(a.Length, b.Length); index++)
        {
            var leftPart = index < a.Length ? a[index] : BigInteger.Zero;
            var rightPart = index < b.Length ? b[index] : BigInteger.Zero;
            var offset = leftPart.CompareTo(rightPart);
            if (offset != 0)
            {
                return offset;
            }
        }
        return 0;
    }
}
