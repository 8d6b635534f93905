/*
 * Routes channel API calls through a realtime transport when one can answer, otherwise through
 * HTTP. RequestAsync sends GET requests through the realtime request hook and unwraps its
 * status/data frame. Other methods, or an absent or "unsupported" reply, go to HttpAsync, which
 * adds protocol query parameters and a bearer token. EventsAsync pulls events the same way, and
 * after a reply that asks for HTTP it skips realtime for 15 seconds. A "busy" reply sets a retry
 * deadline that makes later EventsAsync calls fail fast. Every result is checked against the
 * current session, and a result for a switched account throws OperationCanceledException.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Web;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Channels;

public interface IChannelRealtimeTransport
{
    event EventHandler<JsonElement>? ChannelFrameReceived;
    event EventHandler? ChannelConnectionChanged;
    bool IsChannelOnline(LoginSession session);
    Task<JsonElement?> TryPullChannelAsync(LoginSession session,string cid,string after,CancellationToken token);
    Task SendChannelControlAsync(LoginSession session,object control,CancellationToken token);
    /// <summary>
    /// A null result means "not handled", so transports that keep this default send every
    /// RequestAsync call over HTTP.
    /// </summary>
    public Task<JsonElement?> TryRequestChannelAsync(LoginSession session,string method,string path,IReadOnlyDictionary<string,string>query,object? body,CancellationToken token)=>Task.FromResult<JsonElement?>(null);
}
public interface IChannelTransport
{
    Task<JsonElement> RequestAsync(HttpMethod method,string path,object? body=null,CancellationToken token=default);
    Task<ChannelEvents> EventsAsync(string cid,string after,CancellationToken token);
    /// <summary>
    /// Zero means no busy backoff is in force.
    /// </summary>
    long ReadRetryAt=>0;
    /// <summary>
    /// ChannelTransport overrides this to go straight to HTTP.
    /// </summary>
    Task<JsonElement> InitialRequestAsync(string path,CancellationToken token)=>RequestAsync(HttpMethod.Get,path,null,token);
}
public sealed class ChannelTransport(Func<LoginSession> session,IChannelRealtimeTransport? tcp,HttpClient? http=null):IChannelTransport,IDisposable
{
    private readonly Func<LoginSession> _session=session;
    private readonly IChannelRealtimeTransport? _tcp=tcp;
    /// <summary>
    /// Dispose disposes this client whether it was passed in or created here.
    /// </summary>
    private readonly HttpClient _http=http??SecureHttpClientFactory.Create(null,null,null);
    /// <summary>
    /// Both are Environment.TickCount64 deadlines in milliseconds. Realtime pulls are skipped until
    /// the first, and EventsAsync throws until the second.
    /// </summary>
    private long _tcpReadUntil,_readRetryAt;
    public long ReadRetryAt=>Interlocked.Read(ref _readRetryAt);
    public Task<JsonElement> InitialRequestAsync(string path,CancellationToken token)=>HttpAsync(_session(),HttpMethod.Get,path,null,token);
    public async Task<JsonElement> RequestAsync(HttpMethod method,string path,object? body,CancellationToken token)
    {
        // Only a GET with an absolute path takes the realtime route. A null current sends the
        // request to HTTP.
        var current=Uri.UnescapeDataString(method.Method)=="GET"&&path.StartsWith("/") ? _session() : null;
        var query=path.Contains('?')?path[(path.IndexOf('?')+1)..]:"";
        var parameters=HttpUtility.ParseQueryString(query);
        // For example, "/abc/posts?limit=20" is sent as path "/abc/posts" with limit=20 plus the
        // bootstrap_writer_base_url entry.
        var requestQuery=parameters.AllKeys.Where(k=>k!=null).ToDictionary(k=>k!,k=>parameters[k]??"");if(current!=null)requestQuery["bootstrap_writer_base_url"]=current.BootstrapApiBaseUrl;
        var frame=current==null||_tcp==null?null:await _tcp.TryRequestChannelAsync(current,method.Method,path.Split('?')[0],requestQuery,body,token).ConfigureAwait(false);
        if(frame?.TryGetProperty("error",out var error)==true&&error.GetString()=="unsupported")frame=null;
        if(frame is JsonElement element)
        {
            CheckSession(current!,token);
            // The status is read from "status", or else from a numeric "code".
            var statusValue=element.TryGetProperty("status",out var status)?status.GetInt32():element.GetProperty("code").GetInt32();
            // A string code serves as the error message when the frame has no message.
            var code=element.TryGetProperty("code",out var c)&&c.ValueKind==JsonValueKind.String?c.GetString()??"":"";
            // A 429 reply sets the busy deadline before the error is thrown.
            if(statusValue==429)DeferBusyRead(element);
            if(statusValue<200||statusValue>=300)throw new ApiRequestException(element.TryGetProperty("message",out var m)?m.GetString()??code:code,(HttpStatusCode)statusValue,null);
            var data=element.GetProperty("data");
            // The inner payload is unwrapped when present. Clone detaches the result from the
            // frame's JSON document.
            var parsed=data.ValueKind is JsonValueKind.Object&&data.TryGetProperty("payload",out var payload)?payload:data;
            return parsed.Clone();
        }
        return await HttpAsync(_session(),method,path,body,token).ConfigureAwait(false);
    }
    private async Task<JsonElement> HttpAsync(LoginSession session,HttpMethod method,string path,object? body,CancellationToken token)
    {
        using var request=new HttpRequestMessage(method,session.ApiBaseUrl.TrimEnd('/')+"/channels"+path+(path.Contains('?')?"&":"?")+"protocol=1&content_version=2");
        request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",session.Token);
        if(body!=null)request.Content=JsonContent.Create(body,options:ChannelProtocol.Json);
        using var response=await _http.SendAsync(request,token).ConfigureAwait(false);
        // The session is checked after the reply, so an account switch during the request throws
        // instead of returning data.
        var api=await ApiResponseReader.ReadAsync<JsonElement>(response,ChannelProtocol.Json,"频道操作",token).ConfigureAwait(false);CheckSession(session,token);return api.Data.Clone();
    }
    /// <summary>
    /// The session counts as changed when the account key, token or device id differs.
    /// </summary>
    private void CheckSession(LoginSession session,CancellationToken token){token.ThrowIfCancellationRequested();var current=_session();if(ChannelStore.Key(current)!=ChannelStore.Key(session)||current.Token!=session.Token||current.DeviceId!=session.DeviceId)throw new OperationCanceledException("Channel account changed",token);}
    public async Task<ChannelEvents> EventsAsync(string cid,string after,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The busy backoff is checked before any request is sent.
        var current=_session();RequireReadBackoff();JsonElement? frame=null;
        // Realtime is tried only once the HTTP fallback window has ended.
        if(_tcp!=null&&Environment.TickCount64>=Interlocked.Read(ref _tcpReadUntil))
        {
            // Transport failures and cancellations not caused by the token are swallowed, and the
            // call falls through to HTTP. If the token itself was cancelled, the exception is
            // rethrown.
            try{frame=await _tcp.TryPullChannelAsync(current,cid,after,token).ConfigureAwait(false);}
            catch(OperationCanceledException)when(!token.IsCancellationRequested){}
            catch(ApiRequestException){token.ThrowIfCancellationRequested();}
            catch(IOException){token.ThrowIfCancellationRequested();}
        }
        CheckSession(current,token);
        if(frame is JsonElement value)
        {
            // The frame must use protocol 1 and name the requested channel.
            ChannelProtocol.Require(value.GetProperty("protocol").GetInt32()==1&&value.GetProperty("channel_id").GetString()==cid,"频道数据不完整，请重新加载");
            if(!value.TryGetProperty("error",out var chunk))
            {
                JsonElement data;
                // Decoding failures are reported as a 503 API error.
                try{data=ChannelEventEncoding.Data(value);}
                catch(Exception ex)when(ex is InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException)
                {throw new ApiRequestException("频道同步响应不完整",HttpStatusCode.ServiceUnavailable);}
                return ChannelProtocol.Parse<ChannelEvents>(data);
            }
            var error=chunk.GetString();
            if(error=="forbidden")throw new ApiRequestException("无权查看该频道",HttpStatusCode.Forbidden);
            if(error=="reset_required")throw new ApiRequestException("频道进度需要重新加载",HttpStatusCode.Conflict);
            if(error=="busy"){DeferBusyRead(value);throw new ApiRequestException("频道同步繁忙，请稍后重试",HttpStatusCode.ServiceUnavailable);}
            // Only "unsupported", "http_required" and "unavailable" fall through to HTTP. Any
            // other error throws.
            if(error is not ("unsupported"or"http_required"or"unavailable"))throw new InvalidDataException("频道实时响应异常");
        }
        BeginHttpReadFallback();
        // The HTTP fallback fetches up to 100 events after the given position.
        return ChannelProtocol.Parse<ChannelEvents>(await HttpAsync(current,HttpMethod.Get,$"/{cid}/events?after={after}&limit=100",null,token).ConfigureAwait(false));
    }
    private void DeferBusyRead(JsonElement frame)
    {
        // retry_after_ms is clamped to 1000..30000 and defaults to 2000, plus 0..999 ms of jitter.
        // For example, 500 gives a delay of 1000 to 1999 ms.
        var delay=frame.TryGetProperty("retry_after_ms",out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var ms)?Math.Clamp(ms,1000,30000):2000;
        Interlocked.Exchange(ref _readRetryAt,Environment.TickCount64+delay+Random.Shared.Next(1000));
    }
    private void BeginHttpReadFallback()
    {
        // The swap happens only when the window has expired and no other caller changed it, so
        // concurrent fallbacks don't keep extending it.
        var until=Interlocked.Read(ref _tcpReadUntil);var now=Environment.TickCount64;if(until<=now)Interlocked.CompareExchange(ref _tcpReadUntil,now+15000,until);
    }
    /// <summary>
    /// Fails fast with a 503 while the busy deadline is still ahead.
    /// </summary>
    private void RequireReadBackoff(){if(Environment.TickCount64<Interlocked.Read(ref _readRetryAt))throw new ApiRequestException("频道同步繁忙，请稍后重试",HttpStatusCode.ServiceUnavailable);}
    public void Dispose()=>_http.Dispose();
}
