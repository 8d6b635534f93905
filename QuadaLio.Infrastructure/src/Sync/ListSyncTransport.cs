/*
 * Fetches list-sync pages for a login session, trying a realtime transport first and falling back
 * to an authenticated HTTP GET. GetAsync makes up to four attempts with jittered waits between
 * them. TryRealtimeAsync probes the realtime transport when needed and keeps support flags and a
 * tick-count deadline before which realtime is skipped. That state is shared across calls, so one
 * realtime failure sends later requests to HTTP until the deadline passes. Committed forwards a
 * committed page's cursor only once a probe has marked push supported.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.LocalData;
using Log = QuadaLio.Shared.AppDebugLog;

namespace QuadaLio.Infrastructure.Sync;

public sealed class ListSyncTransport : IListSyncTransport, IListSyncCommitObserver, IDisposable
{
    private readonly HttpClient _http;
    private readonly IListRealtimeTransport? _realtime;
    /// <summary>
    /// Set by a passed probe; a protocol error clears it, so the next realtime attempt probes
    /// again.
    /// </summary>
    private volatile bool _realtimeSupported;
    /// <summary>
    /// Set only by a passed probe on a push-capable transport, and cleared by any later realtime
    /// failure.
    /// </summary>
    private volatile bool _pushSupported;
    /// <summary>
    /// Environment.TickCount64 value in milliseconds before which GetAsync skips realtime; read and
    /// written through Interlocked.
    /// </summary>
    private long _realtimeRetryAfter;
    /// <summary>
    /// Last realtime backoff delay in milliseconds, doubled by each realtime failure.
    /// </summary>
    private long _realtimeBackoff;

    public void Committed(LoginSession session, string domain, string from,
        JsonElement page, CancellationToken token)
    {
        if (!_pushSupported || _realtime is not IListPushTransport push) return;
        // GetProperty throws if the page lacks next_cursor or has_more.
        push.CommitListPush(session, domain, from,
            page.GetProperty("next_cursor").GetString(),
            page.GetProperty("has_more").GetBoolean(), token);
    }

    public ListSyncTransport(HttpClient? http = null, IListRealtimeTransport? realtime = null)
    {
        // Dispose disposes this client, whether it was passed in or created here.
        _http = http ?? SecureHttpClientFactory.Create();
        _realtime = realtime;
    }

    public async Task<JsonElement> GetAsync(LoginSession session, string path,
        CancellationToken token, bool httpOnly = false)
    {
        Exception? last = null; bool hard = false;
        for (var attempt = 0; attempt < 4; attempt++)
        {
            RetryAfterHintException? hint = null;
            try
            {
                // Realtime is tried only when allowed, present, past its deadline and not a /calls
                // path on a D1 session; a null result falls through to HTTP within the same
                // attempt.
                if (!httpOnly && _realtime is not null
                    && !(session.UsesD1 && path.EndsWith("/calls", StringComparison.Ordinal))
                    && Environment.TickCount64 >= Interlocked.Read(ref _realtimeRetryAfter)
                    && await TryRealtimeAsync(session, path, token).ConfigureAwait(false) is { } rt)
                    return rt;
                using var request = new HttpRequestMessage(HttpMethod.Get, session.ApiBaseUrl + path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
                using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
                var body = await ApiResponseReader.ReadAsync<JsonElement>(
                    response, new JsonSerializerOptions(JsonSerializerDefaults.Web),
                    "会话同步", token).ConfigureAwait(false);
                return body.Data;
            }
            catch (Exception ex) when (ex is TimeoutException or HttpRequestException
                || (ex is ApiRequestException api && (int?)api.StatusCode == 429))
            {
                // Only 429s, HttpRequestException and timeouts wrapping one are hard and retried;
                // a TimeoutException without an inner HttpRequestException ends the loop. A 429
                // also passes its Retry-After, or 30 seconds, to the next wait.
                last = ex; hard = ex is ApiRequestException or HttpRequestException
                    || (ex as TimeoutException)?.InnerException is HttpRequestException;
                if (ex is ApiRequestException rl && rl.StatusCode == System.Net.HttpStatusCode.TooManyRequests)
                    hint = new RetryAfterHintException(rl.RetryAfter ?? TimeSpan.FromSeconds(30), rl);
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested) { last = new TimeoutException(); }
            if (!hard || attempt == 3) break;
            // Cancellation during the wait clears the recorded error, so the final exception has
            // no inner cause.
            try { await Delay(attempt, hint?.RetryAfter, token).ConfigureAwait(false); }
            catch (OperationCanceledException) { last = null; break; }
        }
        // A final 429 becomes a RetryAfterHintException only while local session sync intents are
        // pending; every other failure is wrapped in InvalidOperationException.
        if (last is ApiRequestException r && (int?)r.StatusCode == 429
            && LocalChatDatabase.GetPendingSessionSyncIntents().Count != 0)
            throw new RetryAfterHintException(r.RetryAfter ?? TimeSpan.FromSeconds(30), r);
        throw new InvalidOperationException(last is TimeoutException ? "会话同步超时" : "会话同步失败", last);
    }

    private async Task<JsonElement?> TryRealtimeAsync(LoginSession session, string path, CancellationToken token)
    {
        if (!_realtimeSupported)
        {
            // A failed probe moves the deadline 30 seconds ahead and returns null, so the caller
            // uses HTTP.
            if (!await _realtime!.ProbeAsync(session, TimeSpan.FromSeconds(5), token))
            {
                Interlocked.Exchange(ref _realtimeRetryAfter, Environment.TickCount64 + 30000);
                return null;
            }
            // A passed probe marks realtime supported, and push too when the transport can take
            // commits.
            _realtimeSupported = true;
            _pushSupported = _realtime is IListPushTransport;
        }
        // With push on, for example ?high_water=5 becomes ?include_messages=true&high_water=5;
        // paths without high_water= go unchanged.
        var hydratePath = _pushSupported ? path.Replace("high_water=", "include_messages=true&high_water=") : path;
        try
        {
            return (await _realtime.ListHydrateAsync(session, hydratePath, TimeSpan.FromSeconds(2), token)
                .ConfigureAwait(false))["data"];
        }
        catch (Exception ex)
        {
            if (ex is ListRealtimeProtocolException rpe && !_pushSupported)
            {
                // Protocol errors double the backoff delay, clamped to 30000..320000 first, and set
                // the deadline that far ahead; for example 30000 becomes 60000.
                var protocolBackoff = (long)Math.Min(320000,
                    Math.Max(30000, Interlocked.Read(ref _realtimeBackoff))) * 2;
                Interlocked.Exchange(ref _realtimeBackoff, protocolBackoff);
                Interlocked.Exchange(ref _realtimeRetryAfter, Environment.TickCount64 + protocolBackoff);
                _realtimeSupported = false;
                Log.Warn($"ListSync realtime -> HTTP ({ListRealtimeTransport.ErrorClass(ex)}; {rpe.StatusCode?.ToString() ?? "protocol"})");
                return null;
            }
            // Any other failure disables push and doubles the backoff delay clamped to
            // 500..15000. Errors classified as non-fallback are rethrown, because the server may
            // already have applied the request and an HTTP retry could repeat it.
            _pushSupported = false;
            var backoff = (long)Math.Min(15000, Math.Max(500, Interlocked.Read(ref _realtimeBackoff))) * 2;
            Interlocked.Exchange(ref _realtimeBackoff, backoff);
            Interlocked.Exchange(ref _realtimeRetryAfter, Environment.TickCount64 + backoff);
            // A fallback classification returns null so the caller continues over HTTP; otherwise
            // the thrown InvalidOperationException matches none of GetAsync's catch filters and
            // leaves it with no HTTP retry.
            var classification = ListRealtimeTransport.Classify(ex);
            if (classification.fallback)
                Log.Warn($"ListSync realtime -> HTTP ({ListRealtimeTransport.ErrorClass(ex)})");
            else
            {
                Log.Error($"ListSync realtime-authoritative failure ({ListRealtimeTransport.ErrorClass(ex)}; browser/server may have applied Bundle)");
                throw new InvalidOperationException("会话同步失败", ex);
            }
            return null;
        }
    }

    /// <summary>
    /// Waits the larger of 500 ms doubled per attempt and the Retry-After, clamped to 500..10000
    /// ms, plus 0..250 ms jitter; attempt 2 gives 2000 ms, and a 30 s Retry-After gives 10000 ms.
    /// </summary>
    private static Task Delay(int attempt, TimeSpan? retry, CancellationToken token) =>
        Task.Delay(TimeSpan.FromMilliseconds(Math.Clamp(
            Math.Max(500.0 * (1 << attempt), retry?.TotalMilliseconds ?? 0), 500, 10_000)
            + Random.Shared.Next(251)), token);
    public void Dispose() => _http.Dispose();
}
