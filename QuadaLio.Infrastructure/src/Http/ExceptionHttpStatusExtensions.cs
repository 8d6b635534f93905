using System.Net.Http;

namespace QuadaLio.Infrastructure;

public static class ExceptionHttpStatusExtensions
{
    /// <summary>
    /// The HTTP status carried by the exception or by one of its inner exceptions, null when none
    /// carries one.
    /// </summary>
    public static int? HttpStatus(this Exception exception)
    {
        for (Exception? current = exception; current is not null; current = current.InnerException)
        {
            switch (current)
            {
                case Http.ApiRequestException { StatusCode: { } status }:
                    return (int)status;
                case HttpRequestException { StatusCode: { } status }:
                    return (int)status;
                case Sync.ListRealtimeProtocolException { StatusCode: { } status }:
                    return status;
            }
        }

        return null;
    }
}
