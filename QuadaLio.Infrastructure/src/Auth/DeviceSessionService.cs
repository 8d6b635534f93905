/*
 * Calls the server's device-session endpoints for a logged-in session: listing sessions page by
 * page, ending all other sessions, cleaning up old ones, and reading or changing the keep-days
 * setting for automatic termination. Each method builds a bearer-authenticated request with
 * CreateRequest, sends it through the instance's one HttpClient, and unwraps the response envelope
 * with ApiResponseReader. A timeout that is not a caller cancellation, and any
 * HttpRequestException, is rethrown as ApiRequestException with a Chinese user-facing message. A
 * caller cancellation passes through unchanged. When envelope data is missing, each method falls
 * back to a default instead of returning null.
 */
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Auth;

public sealed class DeviceSessionService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client is created per service instance and reused for every request it sends.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    public async Task<DeviceSessionPage> GetDevicesPageAsync(
        LoginSession session,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // Bounds the inputs before they go into the query: page 0 or -3 becomes 1, pageSize 0
        // becomes 1, pageSize 500 becomes 100, and pageSize 20 stays 20.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        using var request = CreateRequest(
            session,
            HttpMethod.Get,
            $"/auth/devices?page={page}&page_size={pageSize}");
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<DeviceSessionsPayload>(
                response,
                JsonOptions,
                "获取登录设备列表",
                cancellationToken);
            // Null data or a null list become empty values, so Items is never null for the caller.
            var payload = envelope.Data ?? new DeviceSessionsPayload();
            var items = payload.List ?? Array.Empty<DeviceSessionItem>();
            // Positive server values for page and page size win; otherwise the requested ones are
            // echoed back. For example, payload.Page 0 with page 3 gives 3. A negative total is
            // raised to 0.
            return new DeviceSessionPage
            {
                Items = items,
                PageInfo = new PaginationInfo
                {
                    Page = payload.Page > 0 ? payload.Page : page,
                    PageSize = payload.PageSize > 0 ? payload.PageSize : pageSize,
                    Total = Math.Max(0, payload.Total),
                    ExplicitHasMore = payload.HasMore,
                },
            };
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This filter matches only when the caller's token was not cancelled, so it covers the
            // HttpClient timeout. A caller cancellation is not caught and propagates as it is.
            throw new ApiRequestException("获取登录设备列表超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // The transport error's own message is appended to the Chinese network-failure text.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task<int> TerminateOtherDevicesAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Delete, "/auth/devices/others");
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<DeviceTerminateResult>(
                response,
                JsonOptions,
                "终止其他设备",
                cancellationToken);
            // Missing data counts as zero sessions terminated.
            return envelope.Data?.TerminatedCount ?? 0;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("终止其他设备超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task<DeviceCleanupResult> CleanupOldDevicesAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/auth/devices/cleanup-old");
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<DeviceCleanupResult>(
                response,
                JsonOptions,
                "清理旧设备会话",
                cancellationToken);
            // Missing data gives a default-constructed result instead of null.
            return envelope.Data ?? new DeviceCleanupResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("清理旧设备会话超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task<int> GetAutoTerminateKeepDaysAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/auth/devices/auto-terminate-setting");
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<DeviceAutoTerminateSetting>(
                response,
                JsonOptions,
                "获取自动终止旧会话设置",
                cancellationToken);
            // A missing setting reads as 0, and a negative value is raised to 0.
            return Math.Max(0, envelope.Data?.KeepDays ?? 0);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取自动终止旧会话设置超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task<int> UpdateAutoTerminateKeepDaysAsync(
        LoginSession session,
        int keepDays,
        CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Put, "/auth/devices/auto-terminate-setting");
        // The web serializer defaults apply camel-case naming, so the body is sent as {"keepDays":
        // n}.
        request.Content = JsonContent.Create(
            new { KeepDays = keepDays },
            options: JsonOptions);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<DeviceAutoTerminateSetting>(
                response,
                JsonOptions,
                "更新自动终止旧会话设置",
                cancellationToken);
            // When the response has no data, the requested value is returned, still floored at 0.
            // For example, sending -5 with an empty response gives 0.
            return Math.Max(0, envelope.Data?.KeepDays ?? keepDays);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("更新自动终止旧会话设置超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// The base URL and the path are joined by plain concatenation. Every path here starts with
    /// "/", so a base URL ending in "/" would produce "//". The session token goes out as a Bearer
    /// authorization header.
    /// </summary>
    private static HttpRequestMessage CreateRequest(
        LoginSession session,
        HttpMethod method,
        string relativePath) =>
        new(method, session.ApiBaseUrl + relativePath)
        {
            Headers =
            {
                Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    session.Token),
            },
        };
}
