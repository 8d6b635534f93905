/*
 * HTTP client for private and group call endpoints. Every request passes through CreateRequest,
 * which adds the bearer token and device headers. It is then sent by SendAsync, which reads the
 * result with ApiResponseReader and returns a cloned copy of the data. POST operations build an
 * anonymous snake_case body with a new client_msg_id for each call and go through PostAsync. The
 * session-only operations share one body shape through OperateAsync. Timeouts and network errors
 * are turned into ApiRequestException messages carrying the operation name.
 */
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Calls;

public sealed class PrivateCallService
{
    /// <summary>
    /// Web defaults use camelCase naming, which leaves the snake_case names of the anonymous bodies
    /// unchanged, and they do not drop null properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// One client made by the factory and reused for every request this instance sends.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    /// <summary>
    /// Every flag starts false, so a missing or non-array "list" disables every feature. Keys are
    /// matched without regard to case, unknown keys are ignored, and a later entry with the same
    /// key overwrites an earlier one.
    /// </summary>
    public async Task<PrivateCallFeatures> GetFeaturesAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/client/features");
        var data = await SendAsync(session, request, "获取音视频功能配置", cancellationToken);
        var voice = false;
        var video = false;
        var gomoku = false;
        var ai = false;
        var channels = false;
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var list) && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in list.EnumerateArray())
            {
                var key = ReadString(item, "feature_key");
                var enabled = ReadBool(item, "enabled");
                if (string.Equals(key, "voice_call", StringComparison.OrdinalIgnoreCase))
                {
                    voice = enabled;
                }
                else if (string.Equals(key, "video_call", StringComparison.OrdinalIgnoreCase))
                {
                    video = enabled;
                }
                else if (string.Equals(key, "gomoku", StringComparison.OrdinalIgnoreCase))
                {
                    gomoku = enabled;
                }
                else if (string.Equals(key, "ai_assistant", StringComparison.OrdinalIgnoreCase))
                {
                    ai = enabled;
                }
                else if (string.Equals(key, "channels", StringComparison.OrdinalIgnoreCase))
                {
                    channels = enabled;
                }
            }
        }

        return new PrivateCallFeatures
        {
            VoiceEnabled = voice,
            VideoEnabled = video,
            GomokuEnabled = gomoku,
            AIAssistantEnabled = ai,
            ChannelsEnabled = channels
        };
    }

    /// <summary>
    /// Both client_msg_id and idempotency_key are new GUIDs on each call; the caller cannot supply
    /// them.
    /// </summary>
    public Task<JsonElement> StartAsync(LoginSession session, string peerId, int callType, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/private/start", new { client_msg_id = Guid.NewGuid().ToString(), idempotency_key = Guid.NewGuid().ToString(), to_user_id = peerId, call_type = callType }, "发起通话", cancellationToken);

    /// <summary>
    /// Accept, heartbeat and status send a null reason.
    /// </summary>
    public Task<JsonElement> AcceptAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/accept", sessionId, null, "接听通话", cancellationToken);

    public Task<JsonElement> RejectAsync(LoginSession session, string sessionId, string reason, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/reject", sessionId, reason, "拒绝通话", cancellationToken);

    public Task<JsonElement> CancelAsync(LoginSession session, string sessionId, string reason, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/cancel", sessionId, reason, "取消通话", cancellationToken);

    public Task<JsonElement> HangupAsync(LoginSession session, string sessionId, string reason, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/hangup", sessionId, reason, "结束通话", cancellationToken);

    public Task<JsonElement> HeartbeatAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/heartbeat", sessionId, null, "通话心跳", cancellationToken);

    public Task<JsonElement> StatusAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/private/status", sessionId, null, "获取通话状态", cancellationToken);

    /// <summary>
    /// The signal payload is sent as the JSON it already holds.
    /// </summary>
    public Task<JsonElement> SignalAsync(LoginSession session, string sessionId, string kind, JsonElement payload, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/private/signal", new { client_msg_id = Guid.NewGuid().ToString(), session_id = sessionId, kind, payload }, "发送通话信令", cancellationToken);

    /// <summary>
    /// A blank afterId is sent as null; any other value is trimmed.
    /// </summary>
    public Task<JsonElement> SyncSignalsAsync(LoginSession session, string sessionId, string? afterId, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/private/signals/sync", new { client_msg_id = Guid.NewGuid().ToString(), session_id = sessionId, after_id = string.IsNullOrWhiteSpace(afterId) ? null : afterId.Trim() }, "同步通话信令", cancellationToken);

    public Task<JsonElement> StartGroupAsync(LoginSession session, string groupId, int callType, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/group/start", new { client_msg_id = Guid.NewGuid().ToString(), group_id = groupId, call_type = callType }, "发起群通话", cancellationToken);

    public Task<JsonElement> JoinGroupAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/group/join", sessionId, null, "加入群通话", cancellationToken);

    public Task<JsonElement> LeaveGroupAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/group/leave", sessionId, null, "离开群通话", cancellationToken);

    public Task<JsonElement> StatusGroupAsync(LoginSession session, string sessionId, CancellationToken cancellationToken)
        => OperateAsync(session, "/calls/group/status", sessionId, null, "获取群通话状态", cancellationToken);

    /// <summary>
    /// Unlike the other POSTs, this body has no client_msg_id.
    /// </summary>
    public Task<JsonElement> GetGroupPresenceAsync(LoginSession session, string groupId, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/group/presence", new { group_id = groupId }, "获取群通话公开状态", cancellationToken);

    public Task<JsonElement> UpdateGroupMediaStateAsync(LoginSession session, string sessionId, bool microphoneEnabled, bool cameraEnabled, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/group/media-state", new { client_msg_id = Guid.NewGuid().ToString(), session_id = sessionId, microphone_enabled = microphoneEnabled, camera_enabled = cameraEnabled }, "更新群通话媒体状态", cancellationToken);

    public Task<JsonElement> SignalGroupAsync(LoginSession session, string sessionId, string toUserId, string kind, JsonElement payload, CancellationToken cancellationToken)
        => PostAsync(session, "/calls/group/signal", new { client_msg_id = Guid.NewGuid().ToString(), session_id = sessionId, to_user_id = toUserId, kind, payload }, "发送群通话信令", cancellationToken);

    /// <summary>
    /// A blank reason becomes null and any other reason is trimmed.
    /// </summary>
    private Task<JsonElement> OperateAsync(LoginSession session, string path, string sessionId, string? reason, string operationName, CancellationToken cancellationToken)
        => PostAsync(session, path, new { client_msg_id = Guid.NewGuid().ToString(), session_id = sessionId, reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim() }, operationName, cancellationToken);

    private async Task<JsonElement> PostAsync(LoginSession session, string path, object body, string operationName, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Post, path);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        return await SendAsync(session, request, operationName, cancellationToken);
    }

    /// <summary>
    /// The response is disposed when this method returns, so the data is cloned to give an element
    /// that stays valid afterwards. Exceptions other than the two caught here, including any from
    /// ApiResponseReader, pass through unchanged.
    /// </summary>
    private async Task<JsonElement> SendAsync(LoginSession session, HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var result = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, operationName, cancellationToken);
            return result.Data.Clone();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancelled task whose token was not cancelled by the caller is reported as a
            // timeout. Cancellation asked for by the caller rethrows as it is.
            throw new ApiRequestException(operationName + "超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // Connection-level failures keep the underlying message after a fixed prefix.
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string path)
    {
        // The path is appended by plain string joining, and every path here starts with "/", so
        // ApiBaseUrl is expected to have no trailing slash.
        var request = new HttpRequestMessage(method, session.ApiBaseUrl + path)
        {
            Headers = { Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token) }
        };
        // TryAddWithoutValidation adds these custom headers without checking their format; the
        // device type is always "desktop".
        request.Headers.TryAddWithoutValidation("X-Device-Id", session.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Device-Type", "desktop");
        return request;
    }

    /// <summary>
    /// Non-string values come back as raw JSON text with quotes trimmed, so 5 becomes "5" and true
    /// becomes "true".
    /// </summary>
    private static string ReadString(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? string.Empty
            : value.GetRawText().Trim('"');
    }

    /// <summary>
    /// The same rule as in PrivateCallInfo: only JSON true or a string that parses as true counts
    /// as enabled.
    /// </summary>
    private static bool ReadBool(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var result) && result);
    }
}
