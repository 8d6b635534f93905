/*
 * Builds an HttpClient whose requests pass through SecureHttpMessageHandler before a pooled,
 * cookie-free socket transport. Timeout defaults to ten seconds, and the client disposes the
 * handler chain.
 */
namespace QuadaLio.Infrastructure.Http;

public static class SecureHttpClientFactory
{
    public static HttpClient Create(TimeSpan? timeout = null, SocketsHttpHandler? transport = null, string? trustScope = null)
    {
        transport ??= new SocketsHttpHandler
        {
            UseCookies = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30)
        };

        return new HttpClient(new SecureHttpMessageHandler(transport, trustScope), disposeHandler: true)
        {
            Timeout = timeout ?? TimeSpan.FromSeconds(10)
        };
    }
}
