using System.Diagnostics;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Runtime;

/// <summary>
/// Starting values for the shell before any stored endpoint settings are read.
/// </summary>
public static class RuntimeEndpointDefaults
{
    /// <summary>
    /// The live registry config, when set, wins over an empty default.
    /// </summary>
    public static RuntimeEndpointConfig CreateActiveEndpoint()
        => RuntimeEndpointRegistry.Current ?? new RuntimeEndpointConfig();

    public static EndpointSettings CreateEndpointSettings() => new();
}

/// <summary>
/// Resolves the runtime endpoint in three steps: the entry address gives the API list (a plain
/// GET of the address as typed), each API base in the list is probed with a signed
/// GET /client/endpoint that returns the node's addresses and load, and the best node is picked.
/// When the entry cannot be read, the cached list of the same entry, then the given bootstrap API
/// base, then the entry itself (as an API base) stand in for the list.
/// </summary>
public sealed class EndpointBootstrapService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private static readonly TimeSpan EntryTimeout = TimeSpan.FromSeconds(8);
    private static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(6);
    private readonly EndpointSettingsStore _settingsStore;
    private readonly HttpClient _entryClient;

    public EndpointBootstrapService()
        : this(new EndpointSettingsStore(), null)
    {
    }

    internal EndpointBootstrapService(EndpointSettingsStore settingsStore, HttpClient? entryClient)
    {
        _settingsStore = settingsStore;
        // The entry address is outside /api/v1, so the secure handler passes it through unsigned.
        _entryClient = entryClient ?? SecureHttpClientFactory.Create(EntryTimeout);
    }

    /// <summary>
    /// The stored endpoint of the last good resolve, normalized, with the entry and bootstrap API
    /// base filled from the settings when the stored config lacks them. Null when nothing usable
    /// is stored.
    /// </summary>
    public RuntimeEndpointConfig? RestoreCachedEndpoint(EndpointSettings settings)
    {
        var current = settings?.CurrentEndpoint;
        // A null settings object or one without any stored address gives null, so the caller must
        // resolve afresh.
        if (current is null || !current.HasAnyEndpoint)
        {
            return null;
        }

        return RuntimeEndpointRegistry.Normalize(new RuntimeEndpointConfig
        {
            NodeId = current.NodeId,
            ApiBaseUrl = current.ApiBaseUrl,
            StaticBaseUrl = current.StaticBaseUrl,
            TcpBaseUrl = current.TcpBaseUrl,
            WsBaseUrl = current.WsBaseUrl,
            ResourceProbeUrl = current.ResourceProbeUrl,
            ResourceProbeContentType = current.ResourceProbeContentType,
            ResourceProbeSha256 = current.ResourceProbeSha256,
            ResourceProbeAvailable = current.ResourceProbeAvailable,
            ResourceProbeError = current.ResourceProbeError,
            BootstrapEntryUrl = FirstNonEmpty(current.BootstrapEntryUrl, settings!.BootstrapEntryUrl),
            BootstrapApiBaseUrl = FirstNonEmpty(current.BootstrapApiBaseUrl, settings.LastGoodApiBaseUrl, current.ApiBaseUrl)
        });
    }

    public Task<EndpointBootstrapResult> ResolveAsync(string entryUrl, string? bootstrapApiBaseUrl, CancellationToken cancellationToken)
        => SwitchBestAsync(entryUrl, bootstrapApiBaseUrl, cancellationToken);

    /// <summary>
    /// Probes every node of the list and resolves the best one; fails when no node answers.
    /// </summary>
    public async Task<EndpointBootstrapResult> SwitchBestAsync(string entryUrl, string? bootstrapApiBaseUrl, CancellationToken cancellationToken)
    {
        var nodes = await LoadNodeListAsync(entryUrl, bootstrapApiBaseUrl, cancellationToken);
        var best = SelectBestNode(nodes.Nodes);
        if (best is null)
        {
            // Only the first non-blank probe error is shown, to keep the message short.
            var reason = nodes.Nodes.Select(node => node.ErrorMessage).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text));
            throw new ApiRequestException(string.IsNullOrWhiteSpace(reason) ? "没有可用的服务节点" : "没有可用的服务节点：" + reason);
        }

        return await ResolveApiBaseCoreAsync(nodes.EntryUrl, best.ApiBaseUrl, nodes.BootstrapApiList, cancellationToken);
    }

    public async Task<EndpointNodeListResult> LoadNodeListAsync(string entryUrl, string? bootstrapApiBaseUrl, CancellationToken cancellationToken)
    {
        var entry = NormalizeEntryUrl(entryUrl);
        if (string.IsNullOrWhiteSpace(entry))
        {
            throw new ApiRequestException("请先填写入口地址");
        }

        var apiList = await LoadApiListAsync(entry, bootstrapApiBaseUrl, cancellationToken);
        // The active registry's bootstrap base comes first, so the node the shell already uses is
        // flagged as current even when a different bootstrap base was passed in.
        var currentApiBase = FirstNonEmpty(
            RuntimeEndpointRegistry.Current?.BootstrapApiBaseUrl,
            RuntimeEndpointRegistry.Current?.ApiBaseUrl,
            bootstrapApiBaseUrl);
        // Probes run concurrently, and Task.WhenAll keeps the order of apiList, so nodes stay in
        // list order and SelectBestNode's ties go to the earlier entry.
        var probes = await Task.WhenAll(apiList.Select(apiBase => ProbeNodeAsync(entry, apiBase, currentApiBase, cancellationToken)));
        return new EndpointNodeListResult(entry, apiList, probes.Select(probe => probe.Node).ToArray());
    }

    /// <summary>
    /// Resolves one chosen API base; the API list of the entry is kept in the result as well.
    /// </summary>
    public async Task<EndpointBootstrapResult> ResolveApiBaseAsync(string entryUrl, string apiBaseUrl, CancellationToken cancellationToken)
    {
        var entry = NormalizeEntryUrl(entryUrl);
        var apiList = await LoadApiListAsync(entry, apiBaseUrl, cancellationToken);
        return await ResolveApiBaseCoreAsync(entry, apiBaseUrl, apiList, cancellationToken);
    }

    /// <summary>
    /// Only available nodes count. Nodes accepting new connections come first, then nodes under
    /// 80 % queue pressure, then the lowest latency, then the fewest connections; ties keep list
    /// order.
    /// </summary>
    internal static EndpointNodeProbe? SelectBestNode(IReadOnlyList<EndpointNodeProbe> nodes)
        => nodes
            .Where(node => node.IsAvailable)
            .OrderBy(node => node.AcceptingNewConnections ? 0 : 1)
            .ThenBy(node => node.QueuePressurePercent >= 80 ? 1 : 0)
            .ThenBy(node => node.LatencyMs ?? int.MaxValue)
            .ThenBy(node => node.ActiveConnections ?? int.MaxValue)
            .FirstOrDefault();

    private async Task<EndpointBootstrapResult> ResolveApiBaseCoreAsync(string entry, string apiBaseUrl, string[] apiList, CancellationToken cancellationToken)
    {
        var apiBase = RuntimeEndpointRegistry.NormalizeApiBaseUrl(apiBaseUrl);
        // The chosen base is probed again, even after SwitchBestAsync, because the list probes
        // keep only node stats and not configs; passing apiBase as the current base flags this
        // node as current.
        var probe = await ProbeNodeAsync(entry, apiBase, apiBase, cancellationToken);
        if (probe.Config is null || !probe.Node.IsAvailable)
        {
            throw new ApiRequestException(FirstNonEmpty(probe.Node.ErrorMessage, "节点不可用"));
        }

        var config = await CheckResourceProbeAsync(probe.Config, cancellationToken);
        // The resolved base is appended when the list lacks it, compared case-insensitively, so
        // the result always contains it.
        var list = apiList.Contains(apiBase, StringComparer.OrdinalIgnoreCase) ? apiList : apiList.Append(apiBase).ToArray();
        return new EndpointBootstrapResult(RuntimeEndpointRegistry.Normalize(config), list);
    }

    private async Task<string[]> LoadApiListAsync(string entry, string? bootstrapApiBaseUrl, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, entry);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var response = await _entryClient.SendAsync(request, cancellationToken);
            if (response.IsSuccessStatusCode)
            {
                var list = ParseApiList(await response.Content.ReadAsStringAsync(cancellationToken));
                // A successful answer that yields no addresses falls back the same way a failed
                // request does.
                if (list.Length > 0)
                {
                    return list;
                }
            }
        }
        catch (HttpRequestException)
        {
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
        }

        // A cached list is used only when it was stored for the same normalized entry, so
        // switching entries never reuses another entry's nodes.
        var cached = _settingsStore.Load();
        if (string.Equals(NormalizeEntryUrl(cached.BootstrapEntryUrl), entry, StringComparison.OrdinalIgnoreCase)
            && cached.BootstrapApiList.Length > 0)
        {
            return NormalizeList(cached.BootstrapApiList);
        }

        // Last resort: the bootstrap base, then the entry itself treated as an API base. A null or
        // blank bootstrap base is dropped by NormalizeList, so this list never comes back empty.
        return NormalizeList([bootstrapApiBaseUrl ?? string.Empty, entry]);
    }

    /// <summary>
    /// Accepts a JSON array of addresses, or an object holding one under api_list, apis or
    /// api_candidates, at the top level or inside data. Anything else gives an empty list.
    /// </summary>
    internal static string[] ParseApiList(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return [];
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // data is unwrapped only when it is an object or array; a scalar data leaves the
            // top-level object to be searched.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
            {
                root = data;
            }

            var array = root;
            if (root.ValueKind == JsonValueKind.Object)
            {
                // A default JsonElement has ValueKind Undefined, so an object without any of the
                // three keys gives an empty list.
                array = default;
                foreach (var name in new[] { "api_list", "apis", "api_candidates" })
                {
                    if (root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Array)
                    {
                        array = value;
                        break;
                    }
                }
            }

            if (array.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // Non-string items are skipped; blanks and case-insensitive duplicates are removed
            // after normalizing.
            return NormalizeList(array.EnumerateArray()
                .Where(item => item.ValueKind == JsonValueKind.String)
                .Select(item => item.GetString() ?? string.Empty));
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private static string[] NormalizeList(IEnumerable<string> values)
        => values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => RuntimeEndpointRegistry.NormalizeApiBaseUrl(value))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private async Task<(EndpointNodeProbe Node, RuntimeEndpointConfig? Config)> ProbeNodeAsync(
        string entry,
        string apiBase,
        string? currentApiBase,
        CancellationToken cancellationToken)
    {
        var isCurrent = !string.IsNullOrWhiteSpace(currentApiBase)
            && string.Equals(RuntimeEndpointRegistry.NormalizeApiBaseUrl(currentApiBase), apiBase, StringComparison.OrdinalIgnoreCase);
        // When apiBase is not an absolute URI, the raw string serves as the display name.
        var fallbackName = Uri.TryCreate(apiBase, UriKind.Absolute, out var uri) ? uri.Host : apiBase;
        // Each probe gets its own client scoped to the entry, disposed when the probe ends.
        using var client = SecureHttpClientFactory.Create(ProbeTimeout, trustScope: entry);
        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, apiBase + "/client/endpoint");
            using var response = await client.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "节点探测", cancellationToken);
            // Latency covers the request plus reading the envelope; a failed probe reports no
            // latency at all.
            stopwatch.Stop();
            var data = envelope.Data;
            if (data.ValueKind != JsonValueKind.Object)
            {
                throw new ApiRequestException("节点未返回配置");
            }

            // The same data object is read twice, once for the address fields and once for the
            // load stats.
            var raw = data.Deserialize<RuntimeEndpointConfig>(JsonOptions) ?? new RuntimeEndpointConfig();
            var stats = data.Deserialize<NodeStatsPayload>(JsonOptions) ?? new NodeStatsPayload();
            var config = new RuntimeEndpointConfig
            {
                NodeId = raw.NodeId,
                ApiBaseUrl = FirstNonEmpty(raw.ApiBaseUrl, apiBase),
                StaticBaseUrl = raw.StaticBaseUrl,
                TcpBaseUrl = raw.TcpBaseUrl,
                WsBaseUrl = raw.WsBaseUrl,
                ResourceProbeUrl = raw.ResourceProbeUrl,
                ResourceProbeContentType = raw.ResourceProbeContentType,
                ResourceProbeSha256 = raw.ResourceProbeSha256,
                BootstrapEntryUrl = entry,
                BootstrapApiBaseUrl = apiBase
            };
            var node = new EndpointNodeProbe(
                apiBase,
                raw.NodeId,
                FirstNonEmpty(stats.DisplayName, raw.NodeId, fallbackName),
                isCurrent,
                true,
                (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds),
                stats.ActiveConnections,
                Math.Clamp(stats.QueuePressurePercent, 0, 100),
                stats.AcceptingNewConnections ?? true,
                "可用",
                string.Empty);
            return (node, config);
        }
        catch (Exception exception) when (exception is ApiRequestException or HttpRequestException or JsonException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            var message = exception is TaskCanceledException ? "连接超时" : exception.Message;
            // A failed node is unavailable and not accepting; SelectBestNode filters it out before
            // any ordering.
            var node = new EndpointNodeProbe(apiBase, string.Empty, fallbackName, isCurrent, false, null, null, 0, false, "不可用", message);
            return (node, null);
        }
    }

    /// <summary>
    /// Fetches the node's resource probe file, when it names one, and records whether it arrived
    /// intact (content hash, when given, must match).
    /// </summary>
    private async Task<RuntimeEndpointConfig> CheckResourceProbeAsync(RuntimeEndpointConfig config, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(config.ResourceProbeUrl)
            || !Uri.TryCreate(config.ResourceProbeUrl, UriKind.Absolute, out _))
        {
            // With no URL or a relative URL, the config comes back unchanged and
            // ResourceProbeAvailable keeps its existing value.
            return config;
        }

        var available = true;
        var error = string.Empty;
        try
        {
            using var response = await _entryClient.GetAsync(config.ResourceProbeUrl, cancellationToken);
            // The body is read before the status check; the hash is taken over all of its bytes.
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                available = false;
                error = $"资源探测失败，HTTP {(int)response.StatusCode}";
            }
            else if (!string.IsNullOrWhiteSpace(config.ResourceProbeSha256)
                     && !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), config.ResourceProbeSha256.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                available = false;
                error = "资源探测内容不一致";
            }
        }
        catch (Exception exception) when (exception is HttpRequestException
                                              || (exception is TaskCanceledException && !cancellationToken.IsCancellationRequested))
        {
            available = false;
            error = exception is TaskCanceledException ? "资源探测超时" : exception.Message;
        }

        // A new config is built instead of changing the one passed in. With no expected hash, any
        // success status counts as available.
        return new RuntimeEndpointConfig
        {
            NodeId = config.NodeId,
            ApiBaseUrl = config.ApiBaseUrl,
            StaticBaseUrl = config.StaticBaseUrl,
            TcpBaseUrl = config.TcpBaseUrl,
            WsBaseUrl = config.WsBaseUrl,
            ResourceProbeUrl = config.ResourceProbeUrl,
            ResourceProbeContentType = config.ResourceProbeContentType,
            ResourceProbeSha256 = config.ResourceProbeSha256,
            ResourceProbeAvailable = available,
            ResourceProbeError = error,
            BootstrapEntryUrl = config.BootstrapEntryUrl,
            BootstrapApiBaseUrl = config.BootstrapApiBaseUrl
        };
    }

    /// <summary>
    /// Adds http:// when no scheme is given and drops trailing slashes; blank stays blank.
    /// </summary>
    internal static string NormalizeEntryUrl(string? entryUrl)
    {
        var value = (entryUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            value = "http://" + value;
        }

        return value.TrimEnd('/');
    }

    private static string FirstNonEmpty(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;

    private sealed class NodeStatsPayload
    {
        [JsonPropertyName("display_name")]
        public string? DisplayName { get; set; }

        [JsonPropertyName("active_connections")]
        public int? ActiveConnections { get; set; }

        [JsonPropertyName("queue_pressure_percent")]
        public int QueuePressurePercent { get; set; }

        [JsonPropertyName("accepting_new_connections")]
        public bool? AcceptingNewConnections { get; set; }
    }
}
