using System.Net;

namespace QuadaLio.Infrastructure.Http;

/// <summary>
/// 表示远端接口调用失败的统一异常
/// </summary>
public sealed class ApiRequestException : Exception
{
    /// <summary>
    /// 初始化接口异常
    /// </summary>
    /// <param name="message">异常消息</param>
    /// <param name="statusCode">HTTP 状态码</param>
    /// <param name="businessCode">业务层错误码</param>
    public ApiRequestException(string message, HttpStatusCode? statusCode = null, int? businessCode = null)
        : base(message)
    {
        // Both codes are null when unknown. For example, payload parse failures carry no business
        // code.
        StatusCode = statusCode;
        BusinessCode = businessCode;
    }

    /// <summary>
    /// HTTP 状态码
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    /// <summary>
    /// 业务层返回码
    /// </summary>
    public int? BusinessCode { get; }

    /// <summary>
    /// Wait the server asked for in its Retry-After header, null when it sent none.
    /// </summary>
    public TimeSpan? RetryAfter { get; init; }
}
