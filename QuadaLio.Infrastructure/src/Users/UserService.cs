/*
 * Calls the authenticated user endpoints to fetch the current profile, update it and change the
 * login password. Each call builds a request on the session's API base URL with a bearer token and
 * sends it on one shared client. The response goes to ApiResponseReader under an operation label.
 * Timeouts and network errors are rethrown as ApiRequestException with user-facing messages, while
 * a cancellation the caller asked for still propagates.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Security;

namespace QuadaLio.Infrastructure.Users;

public sealed class UserService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created once per service instance and reused by all three calls.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    public async Task<CurrentUserProfile> GetMeAsync(LoginSession session, CancellationToken cancellationToken)
    {
        // The base URL is joined as is, so a trailing slash on it would put a double slash in the
        // path.
        using var request = new HttpRequestMessage(HttpMethod.Get, $"{session.ApiBaseUrl}/users/me");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<CurrentUserProfile>(response, JsonOptions, "获取个人资料", cancellationToken);
            // A successful envelope that carries no data is still treated as a failure.
            return envelope.Data ?? throw new ApiRequestException("获取个人资料失败，服务器未返回资料");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not request comes from the client timing out, so it is
            // reported as a timeout.
            throw new ApiRequestException("获取个人资料超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // Transport errors keep the underlying message inside the user-facing text.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task<CurrentUserProfile> UpdateProfileAsync(
        LoginSession session,
        object payloadData,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{session.ApiBaseUrl}/users/profile");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        // Serialized with web defaults, so the payload's property names are camel-cased unless the
        // object sets them explicitly.
        request.Content = JsonContent.Create(payloadData, options: JsonOptions);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<CurrentUserProfile>(response, JsonOptions, "更新个人资料", cancellationToken);
            return envelope.Data ?? throw new ApiRequestException("更新个人资料失败，服务器未返回资料");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("更新个人资料超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    public async Task ChangeLoginPasswordAsync(
        LoginSession session,
        string oldPassword,
        string newPassword,
        CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"{session.ApiBaseUrl}/users/password");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        // These anonymous names are already snake_case and camel-casing leaves them unchanged, so
        // the body keys are old_password and new_password.
        request.Content = JsonContent.Create(new
        {
            old_password = oldPassword,
            new_password = newPassword,
        }, options: JsonOptions);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // Only the reading of the response matters here; its JsonElement data is discarded.
            await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "修改登录密码", cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("修改登录密码超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }
}
