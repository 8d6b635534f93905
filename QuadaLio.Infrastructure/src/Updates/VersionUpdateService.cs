/*
 * Fetches the latest release for this platform from the API and keeps it in a local file, keyed by
 * endpoint scope. LatestAsync checks the raw response shape before it deserializes the envelope.
 * Load returns the cache only for a matching scope. SaveAsync stamps the cache with the same
 * client version values that LatestAsync sends, which lets VersionUpdatePolicy tell whether the
 * client has changed since the check.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Runtime;
using QuadaLio.Infrastructure.Security;
using QuadaLio.Shared;
namespace QuadaLio.Infrastructure.Updates;

public sealed class VersionUpdateService : IVersionUpdateService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _client;
    private readonly string _cachePath = Path.Combine(AppRuntimePaths.AppDataDirectory, "version-update.smi");
    public VersionUpdateService(HttpClient? client = null) => _client = client ?? SecureHttpClientFactory.Create();
    /// <summary>
    /// Prefers the bootstrap entry URL; otherwise uses the API base URL with trailing "/"
    /// characters trimmed.
    /// </summary>
    public static string Scope(RuntimeEndpointConfig endpoint) => string.IsNullOrWhiteSpace(endpoint.BootstrapEntryUrl)
        ? endpoint.ApiBaseUrl.TrimEnd('/') : endpoint.BootstrapEntryUrl;
    public async Task<VersionRelease?> LatestAsync(RuntimeEndpointConfig endpoint, CancellationToken token)
    {
        var platform = OperatingSystem.IsMacOS() ? "mac" : OperatingSystem.IsWindows() ? "windows" : "linux";
        // These version, build and internal version values must match the ones SaveAsync writes
        // into the cache.
        var url = $"{endpoint.ApiBaseUrl.TrimEnd('/')}/version/latest?platform={platform}&version={Uri.EscapeDataString("1.1.4")}&build_version={Uri.EscapeDataString("18")}&internal_version={5L}";
        using var response = await _client.GetAsync(url, token);
        var text = await response.Content.ReadAsStringAsync(token);
        // The body is read before the status check, and any non-success status throws with its
        // numeric code.
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiRequestException($"版本检查失败（HTTP {(int)response.StatusCode}）");
        }
        using var document = JsonDocument.Parse(text);
        // Requires data to be an object with a boolean has_update, so a malformed payload throws
        // instead of yielding a release filled with defaults.
        if (!document.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object ||
            !data.TryGetProperty("has_update", out var hasUpdate) ||
            hasUpdate.ValueKind != JsonValueKind.True && hasUpdate.ValueKind != JsonValueKind.False)
        {
            throw new ApiRequestException("版本检查失败，服务器返回数据异常");
        }
        var envelope = JsonSerializer.Deserialize<ApiResponse<VersionRelease>>(text, JsonOptions);
        // A non-zero envelope code or missing data also throws.
        return envelope?.Code == 0 && envelope.Data is not null
            ? envelope.Data : throw new ApiRequestException("版本检查失败，请稍后重试");
    }
    public VersionUpdateCache? Load(string scope)
    {
        try
        {
            var value = SecureLocalFileStore.ReadJson<VersionUpdateCache>(_cachePath, null, JsonOptions, "version-update");
            // A cache written for another scope is ignored; read errors are logged and treated as
            // no cache.
            return value?.Scope == scope ? value : null;
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("version-update.cache.load", exception);
            return null;
        }
    }
    public async Task SaveAsync(string scope, VersionRelease release)
    {
        try
        {
            // Write errors are logged and swallowed, so the caller never sees them;
            // CancellationToken.None means the write cannot be cancelled.
            await SecureLocalFileStore.WriteJsonAsync(
                _cachePath,
                new VersionUpdateCache
                {
                    Scope = scope,
                    Release = release,
                    CheckedVersion = "1.1.4",
                    CheckedBuild = "18",
                    CheckedInternalVersion = 5L
                },
                JsonOptions,
                "version-update",
                CancellationToken.None);
        }
        catch (Exception exception)
        {
            AppDebugLog.Exception("version-update.cache.save", exception);
        }
    }
}
