using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Points;

/// <summary>
/// HTTP calls for the points sign-in calendar, the daily sign-in and converting points to wallet
/// balance.
/// </summary>
public sealed class PointsService
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    /// <summary>
    /// Month is yyyy-MM; a blank month asks for the current one.
    /// </summary>
    public async Task<PointsSignInDetail> GetSignInDetailAsync(LoginSession session, string month, CancellationToken cancellationToken)
    {
        var query = string.IsNullOrWhiteSpace(month) ? string.Empty : "?month=" + Uri.EscapeDataString(month.Trim());
        using var request = CreateRequest(session, HttpMethod.Get, "/points/sign-in" + query);
        return await SendAsync<PointsSignInDetail>(request, "获取签到信息", cancellationToken) ?? new PointsSignInDetail();
    }

    public async Task<PointsSignInResult> SignInAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/points/sign-in");
        return await SendAsync<PointsSignInResult>(request, "签到", cancellationToken) ?? new PointsSignInResult();
    }

    /// <summary>
    /// Points are sent as the whole number typed; anything else is refused before the request.
    /// </summary>
    public async Task<PointsConvertResult> ConvertAsync(LoginSession session, string points, CancellationToken cancellationToken)
    {
        var normalized = (points ?? string.Empty).Trim();
        if (!long.TryParse(normalized, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var value) || value <= 0)
        {
            throw new ApiRequestException("请输入有效的兑换积分");
        }

        using var request = CreateRequest(session, HttpMethod.Post, "/points/convert");
        request.Content = JsonContent.Create(new { points = value }, options: JsonOptions);
        return await SendAsync<PointsConvertResult>(request, "积分兑换", cancellationToken) ?? new PointsConvertResult();
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };
}
