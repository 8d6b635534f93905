using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>
/// Raised by a realtime list transport when the server refuses a list request; StatusCode is the
/// HTTP-like status it sent, null when it sent none.
/// </summary>
public sealed class ListRealtimeProtocolException : Exception
{
    public ListRealtimeProtocolException(string message, int? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public int? StatusCode { get; }
}

/// <summary>
/// A throttled list read: the caller should not ask again before RetryAfter has passed.
/// </summary>
public sealed class RetryAfterHintException : Exception
{
    public RetryAfterHintException(TimeSpan retryAfter, Exception innerException)
        : base("会话同步请求过于频繁", innerException)
    {
        RetryAfter = retryAfter;
    }

    public TimeSpan RetryAfter { get; }
}

/// <summary>
/// How list reads over the realtime connection fail.
/// </summary>
public static class ListRealtimeTransport
{
    /// <summary>Short, stable name of the failure for the log.</summary>
    public static string ErrorClass(Exception exception) => exception switch
    {
        ListRealtimeProtocolException => "protocol",
        TimeoutException => "timeout",
        OperationCanceledException => "cancelled",
        SocketException or IOException or HttpRequestException => "connection",
        ObjectDisposedException => "closed",
        JsonException or InvalidDataException or KeyNotFoundException => "malformed-response",
        _ => exception.GetType().Name
    };

    /// <summary>
    /// fallback is true when no answer came back (refused, closed, timed out), so the same read can
    /// safely go over HTTP; an answer that came back but cannot be used is authoritative.
    /// </summary>
    public static (bool fallback, string errorClass) Classify(Exception exception)
    {
        var fallback = exception is ListRealtimeProtocolException or TimeoutException or OperationCanceledException
            or SocketException or IOException or HttpRequestException or ObjectDisposedException;
        return (fallback, ErrorClass(exception));
    }
}
