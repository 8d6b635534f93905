/*
 * Turns an HttpResponseMessage into an ApiResponse<T> or throws an ApiRequestException. ReadAsync
 * reads the body once as text, parses it leniently through DeserializePayload, and throws for a
 * non-success status, an unparseable body or a nonzero business code, taking the message from
 * ResolveFailureMessage. Before throwing for a failed status or a nonzero code it runs the
 * login-expiry check. On a match it raises the static AuthenticationExpired event with the bearer
 * token the request carried, and it swallows handler exceptions so the original failure still
 * reaches the caller.
 */
using System.Net;
using System.Text.Json;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// 服务端登录态失效时的全局通知参数。
/// 包含本次请求实际携带的令牌快照。
/// </summary>
public sealed class ApiAuthenticationExpiredEventArgs : EventArgs
{
    public ApiAuthenticationExpiredEventArgs(ApiRequestException exception, string bearerToken)
    {
        Exception = exception;
        BearerToken = bearerToken;
    }

    public ApiRequestException Exception { get; }

    public string BearerToken { get; }
}

/// <summary>
/// 统一读取接口响应体与失败内容
/// 同时兼容标准 JSON 响应体、非标准 JSON 文本，以及纯文本错误返回
/// </summary>
public static class ApiResponseReader
{
    /// <summary>
    /// Static and raised with a null sender, synchronously on the thread reading the response and
    /// before the exception is thrown, so subscribers see matching failures from every ReadAsync
    /// caller.
    /// </summary>
    public static event EventHandler<ApiAuthenticationExpiredEventArgs>? AuthenticationExpired;

    /// <summary>
    /// 读取 HTTP 响应并反序列化为接口响应包装
    /// 失败时尽量保留服务端返回的真实文本，避免出现“返回数据异常”这类毫无意义的提示
    /// </summary>
    /// <typeparam name="T">业务数据类型</typeparam>
    /// <param name="response">HTTP 响应</param>
    /// <param name="jsonOptions">JSON 反序列化选项</param>
    /// <param name="operationName">当前操作名称</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>接口响应对象</returns>
    public static async Task<ApiResponse<T>> ReadAsync<T>(
        HttpResponseMessage response,
        JsonSerializerOptions jsonOptions,
        string operationName,
        CancellationToken cancellationToken)
    {
        // The body is read before the status is checked so the same text serves both for parsing
        // and as an error message.
        var rawContent = await response.Content.ReadAsStringAsync(cancellationToken);
        var payload = DeserializePayload<T>(rawContent, jsonOptions);
        // A payload parsed from a failed response still supplies Message and Code; RetryAfter is
        // filled only on this path.
        if (!response.IsSuccessStatusCode)
        {
            var failureException = new ApiRequestException(
                ResolveFailureMessage(payload, rawContent, $"{operationName}失败，服务器返回 HTTP {(int)response.StatusCode}"),
                response.StatusCode,
                payload?.Code)
            {
                RetryAfter = ReadRetryAfter(response)
            };
            NotifyIfAuthenticationExpired(response, payload, rawContent, failureException);
            throw failureException;
        }

        // Reached for a 2xx whose body is empty, whitespace or not valid JSON for ApiResponse<T>;
        // no login-expiry check is made here.
        if (payload is null)
        {
            throw new ApiRequestException(
                ResolveFailureMessage<T>(null, rawContent, $"{operationName}失败，服务器返回数据异常"),
                response.StatusCode);
        }

        // Any nonzero Code counts as a business failure even when the HTTP status is 2xx.
        if (payload.Code != 0)
        {
            var businessException = new ApiRequestException(
                ResolveFailureMessage(payload, rawContent, $"{operationName}失败，错误码 {payload.Code}"),
                response.StatusCode,
                payload.Code);
            NotifyIfAuthenticationExpired(response, payload, rawContent, businessException);
            throw businessException;
        }

        return payload;
    }

    private static TimeSpan? ReadRetryAfter(HttpResponseMessage response)
    {
        // Retry-After is either a number of seconds or an HTTP date; a date in the past means no
        // wait.
        var retryAfter = response.Headers.RetryAfter;
        if (retryAfter?.Delta is { } delta)
        {
            return delta;
        }

        return retryAfter?.Date is { } date
            ? TimeSpan.FromTicks(Math.Max(0, (date - DateTimeOffset.UtcNow).Ticks))
            : null;
    }

    private static void NotifyIfAuthenticationExpired<T>(
        HttpResponseMessage response,
        ApiResponse<T>? payload,
        string? rawContent,
        ApiRequestException exception)
    {
        if (!IsAuthenticationExpired(response, payload, rawContent, exception))
        {
            return;
        }

        try
        {
            // Read from the request that produced this response, so it is the token actually sent;
            // a missing or non-Bearer header gives an empty string.
            var authorization = response.RequestMessage?.Headers.Authorization;
            var bearerToken = string.Equals(authorization?.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
                ? authorization?.Parameter ?? string.Empty
                : string.Empty;
            AuthenticationExpired?.Invoke(null, new ApiAuthenticationExpiredEventArgs(exception, bearerToken));
        }
        catch
        {
            // 全局登录态处理器自身的任何异常都不能影响当前业务请求的错误处理。
        }
    }

    /// <summary>
    /// Example: HTTP 403 is never expiry whatever its text, and HTTP 401 always is. HTTP 200 with
    /// Code 401, or with a message containing a listed phrase, is expiry, but HTTP 200 with Code
    /// 503 or 429 is not, even if its text matches.
    /// </summary>
    private static bool IsAuthenticationExpired<T>(
        HttpResponseMessage response,
        ApiResponse<T>? payload,
        string? rawContent,
        ApiRequestException exception)
    {
        // Only 401 and 2xx responses go on to the checks below.
        if (response.StatusCode != HttpStatusCode.Unauthorized && !response.IsSuccessStatusCode)
        {
            return false;
        }

        if (response.IsSuccessStatusCode && payload?.Code is >= 500 or 429)
        {
            return false;
        }

        return response.StatusCode == HttpStatusCode.Unauthorized
               || exception.StatusCode == HttpStatusCode.Unauthorized
               || payload?.Code == 401
               || exception.BusinessCode == 401
               || ContainsAuthenticationExpiredText(payload?.Message)
               || ContainsAuthenticationExpiredText(rawContent)
               || ContainsAuthenticationExpiredText(exception.Message);
    }

    /// <summary>
    /// Substring match against a fixed list of Chinese and English phrases, so a longer sentence
    /// that merely contains one of them, such as "unauthorized", counts.
    /// </summary>
    private static bool ContainsAuthenticationExpiredText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var normalized = text.Trim();
        return normalized.Contains("登录状态已失效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("登录已失效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("登录会话已失效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("登录过期", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("会话已失效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("会话已过期", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("未登录", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("请重新登录", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("token无效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("token 已失效", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("token expired", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("invalid token", StringComparison.OrdinalIgnoreCase)
               || normalized.Contains("unauthorized", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Empty or whitespace bodies and a JsonException both yield null; any other exception from the
    /// serializer propagates to ReadAsync's caller.
    /// </summary>
    private static ApiResponse<T>? DeserializePayload<T>(string? rawContent, JsonSerializerOptions jsonOptions)
    {
        if (string.IsNullOrWhiteSpace(rawContent))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ApiResponse<T>>(rawContent, jsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Priority is the trimmed payload Message, then the trimmed raw body only when nothing parsed,
    /// then the fallback. The raw body is capped at 180 characters, so a 500-character HTML error
    /// page becomes its first 180 characters plus "...". A parsed payload with a blank Message
    /// falls through to the fallback even if the body has text.
    /// </summary>
    private static string ResolveFailureMessage<T>(
        ApiResponse<T>? payload,
        string? rawContent,
        string fallback)
    {
        if (!string.IsNullOrWhiteSpace(payload?.Message))
        {
            return payload.Message.Trim();
        }

        if (payload is null && !string.IsNullOrWhiteSpace(rawContent))
        {
            var normalized = rawContent.Trim();
            return normalized.Length <= 180
                ? normalized
                : normalized[..180] + "...";
        }

        return fallback;
    }
}
