/*
 * Holds the process-wide endpoint config for the connected node and turns partial server addresses
 * into complete URLs. Set normalizes a config and stores it behind a lock, or stores null when the
 * config has no API, static, TCP or WebSocket address. The resolve methods read that stored
 * config, while the Normalize helpers derive missing static and TCP addresses from the API URL.
 */
namespace QuadaLio.Infrastructure.Runtime;

/// <summary>
/// Properties are init-only, so a stored instance is replaced whole rather than edited.
/// </summary>
public sealed class RuntimeEndpointConfig
{
    [System.Text.Json.Serialization.JsonPropertyName("node_id")]
    public string NodeId { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("api_base_url")]
    public string ApiBaseUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("static_base_url")]
    public string StaticBaseUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("tcp_base_url")]
    public string TcpBaseUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("ws_base_url")]
    public string WsBaseUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("resource_probe_url")]
    public string ResourceProbeUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("resource_probe_content_type")]
    public string ResourceProbeContentType { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonPropertyName("resource_probe_sha256")]
    public string ResourceProbeSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so JSON that omits this field reads as available.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("resource_probe_available")]
    public bool ResourceProbeAvailable { get; init; } = true;

    [System.Text.Json.Serialization.JsonPropertyName("resource_probe_error")]
    public string ResourceProbeError { get; init; } = string.Empty;

    /// <summary>
    /// These two properties have no JSON name attribute, so they follow the serializer's own naming
    /// policy.
    /// </summary>
    public string BootstrapEntryUrl { get; init; } = string.Empty;
    public string BootstrapApiBaseUrl { get; init; } = string.Empty;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool HasAnyEndpoint =>
        !string.IsNullOrWhiteSpace(ApiBaseUrl) ||
        !string.IsNullOrWhiteSpace(StaticBaseUrl) ||
        !string.IsNullOrWhiteSpace(TcpBaseUrl) ||
        !string.IsNullOrWhiteSpace(WsBaseUrl);

    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayName
    {
        get
        {
            // Returns the host of an absolute API URL, the raw text when it is not absolute, and a
            // fixed default label when it is blank.
            if (Uri.TryCreate(ApiBaseUrl, UriKind.Absolute, out var uri))
            {
                return string.IsNullOrWhiteSpace(uri.Host) ? ApiBaseUrl : uri.Host;
            }

            return string.IsNullOrWhiteSpace(ApiBaseUrl) ? "默认入口" : ApiBaseUrl;
        }
    }
}

public static class RuntimeEndpointRegistry
{
    private const string DefaultApiBaseUrl = "https://service.example/api/v1";
    private const int DefaultTcpPort = 5667;
    private const int LegacyStaticPort = 8081;
    private const int PreferredStaticPort = 8082;

    private static readonly object Gate = new();
    /// <summary>
    /// Guarded by Gate; holds only normalized configs or null.
    /// </summary>
    private static RuntimeEndpointConfig? s_current;

    public static RuntimeEndpointConfig? Current
    {
        get
        {
            lock (Gate)
            {
                return s_current;
            }
        }
    }

    public static void Set(RuntimeEndpointConfig? config)
    {
        lock (Gate)
        {
            s_current = config is not null && config.HasAnyEndpoint
                ? Normalize(config)
                : null;
        }
    }

    public static void Clear()
    {
        lock (Gate)
        {
            s_current = null;
        }
    }

    public static string ResolveStaticBaseUrl(string apiBaseUrl)
    {
        lock (Gate)
        {
            // Returns the stored static URL without a trailing slash, or empty when none is
            // stored; the argument plays no part in the result.
            if (!string.IsNullOrWhiteSpace(s_current?.StaticBaseUrl))
            {
                return s_current.StaticBaseUrl.TrimEnd('/');
            }

            return string.Empty;
        }
    }

    public static string ResolveTcpBaseUrl(string apiBaseUrl)
    {
        lock (Gate)
        {
            return !string.IsNullOrWhiteSpace(s_current?.TcpBaseUrl)
                ? s_current.TcpBaseUrl.Trim()
                : string.Empty;
        }
    }

    /// <summary>
    /// Returns a new instance rather than changing the input, trimming text fields and lowercasing
    /// the probe hash. The static and TCP URLs are derived from the normalized API URL when they
    /// are blank.
    /// </summary>
    public static RuntimeEndpointConfig Normalize(RuntimeEndpointConfig config)
    {
        var apiBaseUrl = NormalizeApiBaseUrl(config.ApiBaseUrl);
        return new RuntimeEndpointConfig
        {
            NodeId = config.NodeId?.Trim() ?? string.Empty,
            ApiBaseUrl = apiBaseUrl,
            StaticBaseUrl = NormalizeStaticBaseUrl(config.StaticBaseUrl, apiBaseUrl),
            TcpBaseUrl = NormalizeTcpBaseUrl(config.TcpBaseUrl, apiBaseUrl),
            WsBaseUrl = config.WsBaseUrl?.Trim() ?? string.Empty,
            ResourceProbeUrl = config.ResourceProbeUrl?.Trim() ?? string.Empty,
            ResourceProbeContentType = config.ResourceProbeContentType?.Trim() ?? string.Empty,
            ResourceProbeSha256 = config.ResourceProbeSha256?.Trim().ToLowerInvariant() ?? string.Empty,
            ResourceProbeAvailable = config.ResourceProbeAvailable,
            ResourceProbeError = config.ResourceProbeError?.Trim() ?? string.Empty,
            BootstrapEntryUrl = config.BootstrapEntryUrl?.Trim() ?? string.Empty,
            BootstrapApiBaseUrl = string.IsNullOrWhiteSpace(config.BootstrapApiBaseUrl)
                ? string.Empty
                : NormalizeApiBaseUrl(config.BootstrapApiBaseUrl)
        };
    }

    public static string NormalizeApiBaseUrl(string? rawAddress)
    {
        var address = (rawAddress ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(address))
        {
            address = DefaultApiBaseUrl;
        }

        if (!address.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !address.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            address = "http://" + address;
        }

        address = address.TrimEnd('/');
        if (!address.EndsWith("/api/v1", StringComparison.OrdinalIgnoreCase))
        {
            address += "/api/v1";
        }

        return address;
    }

    public static string NormalizeStaticBaseUrl(string? rawStaticBaseUrl, string apiBaseUrl)
    {
        var address = (rawStaticBaseUrl ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(address))
        {
            return address.TrimEnd('/');
        }

        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
        {
            return string.Empty;
        }

        var rebuilt = new UriBuilder(apiUri)
        {
            Path = "static",
            Query = string.Empty,
            Fragment = string.Empty
        };

        if (rebuilt.Port == LegacyStaticPort)
        {
            rebuilt.Port = PreferredStaticPort;
        }

        return rebuilt.Uri.ToString().TrimEnd('/');
    }

    public static string NormalizeTcpBaseUrl(string? rawTcpBaseUrl, string apiBaseUrl)
    {
        var address = (rawTcpBaseUrl ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(address))
        {
            if (!address.Contains("://", StringComparison.Ordinal))
            {
                var schemeShorthand = ShouldUseTlsForApi(apiBaseUrl) ? "tcps" : "tcp";
                return schemeShorthand + "://" + address.TrimStart('/');
            }

            return address;
        }

        if (!Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri))
        {
            return string.Empty;
        }

        var scheme = apiUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || Shared.AppConfig.TcpUseTls
            ? "tcps"
            : "tcp";
        return $"{scheme}://{apiUri.Host}:{DefaultTcpPort}";
    }

    private static bool ShouldUseTlsForApi(string apiBaseUrl)
    {
        // The global TLS flag wins; otherwise only an absolute https API URL selects TLS.
        return Shared.AppConfig.TcpUseTls ||
               (Uri.TryCreate(apiBaseUrl, UriKind.Absolute, out var apiUri) &&
                apiUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
    }
}
