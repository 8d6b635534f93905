/*
 * Turns media references returned by the server into URLs that can be loaded. Empty input gives an
 * empty string. data: and blob: URIs pass through unchanged. Absolute http(s) URLs are moved onto
 * the static base when their path holds a known /static/ folder. Relative paths are joined to the
 * static base. The static base comes from RuntimeEndpointRegistry first, and is otherwise derived
 * from the API base URL.
 */
using QuadaLio.Infrastructure.Runtime;

namespace QuadaLio.Infrastructure.Media;

public static class MediaUrlResolver
{
    /// <summary>
    /// Media and avatar URLs follow the same rules.
    /// </summary>
    public static string ResolveMediaUrl(string? rawUrl, string apiBaseUrl)
        => ResolveAvatarUrl(rawUrl, apiBaseUrl);

    public static string ResolveAvatarUrl(string? rawUrl, string apiBaseUrl)
    {
        var value = (rawUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        // Inline and in-memory URIs are already usable and must not be prefixed with a host.
        if (value.StartsWith("data:", StringComparison.OrdinalIgnoreCase) ||
            value.StartsWith("blob:", StringComparison.OrdinalIgnoreCase))
        {
            return value;
        }

        var staticBaseUrl = BuildStaticBaseUrl(apiBaseUrl);
        if (Uri.TryCreate(value, UriKind.Absolute, out var absoluteUri) &&
            (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
        {
            // Absolute URLs outside the known static folders, or when no static base is known, are
            // returned as given.
            return RebaseInternalStaticUrl(absoluteUri, staticBaseUrl) ?? value;
        }

        if (string.IsNullOrWhiteSpace(staticBaseUrl))
        {
            return value;
        }

        // The slashes are trimmed so that exactly one separator joins the parts. For example, a
        // static base ending in /static plus "/avatars/a.png" gives /static/avatars/a.png.
        return staticBaseUrl.TrimEnd('/') + "/" + value.TrimStart('/');
    }

    private static string? RebaseInternalStaticUrl(Uri source, string staticBaseUrl)
    {
        if (string.IsNullOrWhiteSpace(staticBaseUrl) ||
            !Uri.TryCreate(staticBaseUrl.TrimEnd('/') + "/", UriKind.Absolute, out var staticUri))
        {
            return null;
        }

        var sourcePath = source.AbsolutePath;
        const string staticPrefix = "/static/";
        // The first "/static/" anywhere in the path is used, so a source path such as
        // /cdn/static/images/x.png still matches.
        var staticIndex = sourcePath.IndexOf(staticPrefix, StringComparison.OrdinalIgnoreCase);
        if (staticIndex < 0 || !IsKnownInternalResourcePath(sourcePath[staticIndex..]))
        {
            return null;
        }

        // The static URI ends in "/", so the relative path is appended to it instead of replacing
        // its last segment. For example, images/x.png?v=2 becomes the static base plus
        // images/x.png?v=2.
        var relativePath = sourcePath[(staticIndex + staticPrefix.Length)..].TrimStart('/');
        var rebased = new Uri(staticUri, relativePath);
        if (string.IsNullOrWhiteSpace(source.Query))
        {
            return rebased.ToString();
        }

        return new UriBuilder(rebased)
        {
            Query = source.Query.TrimStart('?')
        }.Uri.ToString();
    }

    private static bool IsKnownInternalResourcePath(string path)
    {
        // Backslashes are normalised so that Windows-style separators still match the folder
        // prefixes below.
        var normalized = path.Replace('\\', '/');
        return normalized.StartsWith("/static/images/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/stickers/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/avatars/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/files/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/videos/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/audio/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/moments/", StringComparison.OrdinalIgnoreCase) ||
               normalized.StartsWith("/static/groups/", StringComparison.OrdinalIgnoreCase);
    }

    private static string BuildStaticBaseUrl(string apiBaseUrl)
    {
        // An endpoint from the runtime registry wins over the value derived from the API URL.
        var runtimeEndpoint = RuntimeEndpointRegistry.ResolveStaticBaseUrl(apiBaseUrl);
        if (!string.IsNullOrWhiteSpace(runtimeEndpoint))
        {
            return runtimeEndpoint;
        }

        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
        {
            return string.Empty;
        }

        // The API path, query and fragment are replaced, so an API base on some path becomes the
        // same host with path /static.
        var builder = new UriBuilder(apiUri)
        {
            Path = "static",
            Query = string.Empty,
            Fragment = string.Empty
        };

        // An API base on port 8081 yields a static base on port 8082. Any other port is kept.
        if (builder.Port == 8081)
        {
            builder.Port = 8082;
        }

        return builder.Uri.ToString().TrimEnd('/');
    }
}
