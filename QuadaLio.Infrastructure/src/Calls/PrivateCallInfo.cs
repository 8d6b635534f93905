/*
 * Builds the client's view of a private call from loosely typed server JSON. FromPayload reads the
 * nested "session" object first and falls back to top-level payload keys. It picks the peer by
 * call direction, resolves the avatar URL, clamps the timeouts and turns the server's invite
 * expiry into remaining seconds. It also collects the ICE servers. ApplyRuntimePayload can be run
 * again on later payloads to update the device and heartbeat settings. The private readers return
 * empty, 0 or false for missing keys or unexpected value kinds, so a partial payload never throws
 * and simply leaves defaults in place.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.Infrastructure.Calls;

public sealed class PrivateCallInfo
{
    public string SessionId { get; set; } = string.Empty;

    public string CallerId { get; set; } = string.Empty;

    public string CalleeId { get; set; } = string.Empty;

    public string PeerId { get; set; } = string.Empty;

    public string PeerName { get; set; } = string.Empty;

    public string PeerAvatarUrl { get; set; } = string.Empty;

    /// <summary>
    /// 1 is voice and 2 is video, as IsVideo shows; FromPayload only ever stores 1 or 2.
    /// </summary>
    public int CallType { get; set; } = 1;

    /// <summary>
    /// Stays 0 when neither the session nor the payload gives a positive value.
    /// </summary>
    public int Status { get; set; }

    public bool Outgoing { get; set; }

    public string EndReason { get; set; } = string.Empty;

    /// <summary>
    /// Default used when the payload gives no positive timeout; after FromPayload it may hold the
    /// remaining seconds worked out from expires_at_ms instead.
    /// </summary>
    public int NoAnswerTimeoutSeconds { get; set; } = 45;

    public int HeartbeatIntervalSeconds { get; set; } = 10;

    public int HeartbeatTimeoutSeconds { get; set; } = 45;

    public string ActiveDeviceId { get; set; } = string.Empty;

    public bool IsVideo => CallType == 2;

    public List<PrivateCallIceServer> IceServers { get; } = [];

    /// <summary>
    /// The invite counts as expired only when expires_at_ms parses as a positive long and now has
    /// reached it. A missing, zero or non-integer value such as 1.5e12 gives false. Example:
    /// expiresAt 5000, now 5000 gives true; now 4999 gives false.
    /// </summary>
    public static bool IsInviteExpired(JsonElement payload, long nowMilliseconds)
    {
        var expiresAtText = FirstString(payload, "expires_at_ms");
        return long.TryParse(expiresAtText, out var expiresAt)
            && expiresAt > 0
            && nowMilliseconds >= expiresAt;
    }

    /// <summary>
    /// Fills only the fields that are still blank, so values already taken from the payload win;
    /// inputs are trimmed and null becomes empty.
    /// </summary>
    public void FillPeerFallback(string id, string name, string avatarUrl)
    {
        if (string.IsNullOrWhiteSpace(PeerId))
        {
            PeerId = id?.Trim() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(PeerName))
        {
            PeerName = name?.Trim() ?? string.Empty;
        }

        if (string.IsNullOrWhiteSpace(PeerAvatarUrl))
        {
            PeerAvatarUrl = avatarUrl?.Trim() ?? string.Empty;
        }
    }

    /// <summary>
    /// Blank device IDs and non-positive intervals leave the current values alone. The interval is
    /// set first because the timeout is only accepted when it is larger than the interval now in
    /// force. Example: interval 5 gives 5; timeout 10 is above 5 and is clamped up to 15; timeout 4
    /// would be ignored and the old value kept.
    /// </summary>
    public void ApplyRuntimePayload(JsonElement payload)
    {
        var activeDeviceId = FirstString(payload, "active_device_id");
        if (!string.IsNullOrWhiteSpace(activeDeviceId))
        {
            ActiveDeviceId = activeDeviceId;
        }

        var heartbeatInterval = ReadInt(payload, "call_heartbeat_interval_seconds", "heartbeat_interval_seconds");
        var heartbeatTimeout = ReadInt(payload, "call_heartbeat_timeout_seconds", "heartbeat_timeout_seconds");
        if (heartbeatInterval > 0)
        {
            HeartbeatIntervalSeconds = Math.Clamp(heartbeatInterval, 3, 60);
        }

        if (heartbeatTimeout > HeartbeatIntervalSeconds)
        {
            HeartbeatTimeoutSeconds = Math.Clamp(heartbeatTimeout, 15, 300);
        }
    }

    /// <summary>
    /// Session-level keys are tried before top-level ones, and each list of alternative names is
    /// tried in order until one gives a non-blank value.
    /// </summary>
    public static PrivateCallInfo FromPayload(JsonElement payload, string apiBaseUrl)
    {
        var session = ReadObject(payload, "session");
        var info = new PrivateCallInfo
        {
            SessionId = FirstString(session, "session_id", "id"),
            CallerId = FirstString(session, "caller_uid", "caller_user_id", "caller_id"),
            CalleeId = FirstString(session, "callee_uid", "callee_user_id", "callee_id"),
            Outgoing = ReadBool(payload, "outgoing"),
            ActiveDeviceId = FirstString(payload, "active_device_id")
        };

        // Used when there is no "session" object or it has no ID.
        if (string.IsNullOrWhiteSpace(info.SessionId))
        {
            info.SessionId = FirstString(payload, "session_id");
        }

        if (string.IsNullOrWhiteSpace(info.CallerId))
        {
            info.CallerId = FirstString(payload, "from_uid");
        }

        if (string.IsNullOrWhiteSpace(info.CalleeId))
        {
            info.CalleeId = FirstString(payload, "to_uid");
        }

        // When the payload names no peer, the peer is the other party: the callee for an outgoing
        // call and the caller for an incoming one.
        info.PeerId = FirstString(payload, "peer_id");
        if (string.IsNullOrWhiteSpace(info.PeerId))
        {
            info.PeerId = info.Outgoing ? info.CalleeId : info.CallerId;
        }

        info.PeerName = FirstString(payload, "peer_name");
        if (string.IsNullOrWhiteSpace(info.PeerName))
        {
            // Nickname keys follow the direction too: "to_" names the callee on outgoing calls and
            // "from_" names the caller on incoming ones.
            info.PeerName = FirstString(payload, info.Outgoing ? "to_nickname" : "from_nickname");
        }

        if (string.IsNullOrWhiteSpace(info.PeerName))
        {
            info.PeerName = FirstString(session, "peer_nickname", "target_nickname");
        }

        var peerAvatarUrl = FirstString(payload, "peer_avatar");
        if (string.IsNullOrWhiteSpace(peerAvatarUrl))
        {
            peerAvatarUrl = FirstString(payload, info.Outgoing ? "to_avatar" : "from_avatar");
        }

        if (string.IsNullOrWhiteSpace(peerAvatarUrl))
        {
            peerAvatarUrl = FirstString(session, "peer_avatar", "target_avatar");
        }

        // The avatar is resolved against the API base URL after the three fallbacks, even when all
        // of them gave an empty string.
        info.PeerAvatarUrl = MediaUrlResolver.ResolveAvatarUrl(peerAvatarUrl, apiBaseUrl);
        // A session value of 2 wins. Otherwise only a payload value of 2 gives video and anything
        // else gives voice. Example: session 3 and payload 0 give 1.
        info.CallType = ReadInt(session, "call_type");
        if (info.CallType != 2)
        {
            info.CallType = ReadInt(payload, "call_type") == 2 ? 2 : 1;
        }

        // A non-positive session status falls back to the payload's status, which may also be 0.
        info.Status = ReadInt(session, "status");
        if (info.Status <= 0)
        {
            info.Status = ReadInt(payload, "status");
        }

        info.EndReason = FirstString(session, "end_reason");
        if (string.IsNullOrWhiteSpace(info.EndReason))
        {
            info.EndReason = FirstString(payload, "end_reason");
        }

        // 服务端负责邀请计时；客户端按 expires_at_ms 倒推剩余秒数，避免恢复登录后又重头计时。
        var timeout = ReadInt(payload, "call_no_answer_timeout_seconds", "no_answer_timeout_seconds");
        // Zero, missing or unparsable values keep the 45-second default; other values are kept
        // within 10 to 180.
        if (timeout > 0)
        {
            info.NoAnswerTimeoutSeconds = Math.Clamp(timeout, 10, 180);
        }

        // Applied before the expiry step; this also reads active_device_id a second time, which
        // only replaces it when non-blank.
        info.ApplyRuntimePayload(payload);
        if (long.TryParse(FirstString(payload, "expires_at_ms"), out var expiresAt) && expiresAt > 0)
        {
            // Positive once the deadline lies ahead and zero or negative once it has passed.
            var remainingMilliseconds = expiresAt - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Capped at the configured timeout, rounded up to whole seconds, never below 1.
            // Example: timeout 45 with 12300 ms left gives (12300+999)/1000 = 13; 100000 ms left
            // is capped at 45000 and gives 45; -5000 ms gives -4, raised to 1.
            var remainingSeconds = (int)Math.Max(1, (Math.Min(remainingMilliseconds, info.NoAnswerTimeoutSeconds * 1000L) + 999L) / 1000L);
            info.NoAnswerTimeoutSeconds = remainingSeconds;
        }

        var rtc = ReadObject(payload, "rtc");
        // ICE servers are read only when "rtc" is an object that holds an "ice_servers" array;
        // otherwise the list stays empty.
        if (rtc.ValueKind == JsonValueKind.Object && rtc.TryGetProperty("ice_servers", out var servers) && servers.ValueKind == JsonValueKind.Array)
        {
            foreach (var server in servers.EnumerateArray())
            {
                // Entries that are not objects are skipped, not treated as errors.
                if (server.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                var item = new PrivateCallIceServer
                {
                    Username = FirstString(server, "username"),
                    Credential = FirstString(server, "credential")
                };
                // "urls" may be an array or a single value; strings and numbers are accepted, and
                // URLs are added untrimmed, unlike FirstString's output.
                if (server.TryGetProperty("urls", out var urls))
                {
                    if (urls.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var url in urls.EnumerateArray())
                        {
                            var text = JsonValueAsString(url);
                            if (!string.IsNullOrWhiteSpace(text))
                            {
                                item.Urls.Add(text);
                            }
                        }
                    }
                    else
                    {
                        var text = JsonValueAsString(urls);
                        if (!string.IsNullOrWhiteSpace(text))
                        {
                            item.Urls.Add(text);
                        }
                    }
                }

                // A server with no usable URL is dropped, while an empty username or credential is
                // still allowed.
                if (item.Urls.Count > 0)
                {
                    info.IceServers.Add(item);
                }
            }
        }

        return info;
    }

    /// <summary>
    /// Returns default(JsonElement), whose kind is Undefined, for a missing or non-object property;
    /// every reader checks ValueKind first, so a missing "session" just gives empty values.
    /// </summary>
    private static JsonElement ReadObject(JsonElement payload, string propertyName)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            return default;
        }

        return value;
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, among the given names. Numbers come back as raw
    /// text, so 12345 becomes "12345"; booleans, objects and blank strings are skipped and the next
    /// name is tried.
    /// </summary>
    private static string FirstString(JsonElement session, params string[] propertyNames)
    {
        if (session.ValueKind != JsonValueKind.Object)
        {
            return string.Empty;
        }

        foreach (var name in propertyNames)
        {
            if (!session.TryGetProperty(name, out var value))
            {
                continue;
            }

            var text = JsonValueAsString(value);
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text.Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Only strings and numbers count as text; null, booleans, arrays and objects give empty.
    /// </summary>
    private static string JsonValueAsString(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// A name that is present but not usable as an Int32 falls through to the next name. Examples:
    /// 30 or "30" give 30, while 2.5 or 3000000000 are skipped. Zero, the result when nothing
    /// matches, is treated as "absent" by every caller here.
    /// </summary>
    private static int ReadInt(JsonElement session, params string[] propertyNames)
    {
        foreach (var name in propertyNames)
        {
            if (session.ValueKind != JsonValueKind.Object || !session.TryGetProperty(name, out var value))
            {
                continue;
            }

            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number))
            {
                return number;
            }

            if (value.ValueKind == JsonValueKind.String && int.TryParse(value.GetString(), out number))
            {
                return number;
            }
        }

        return 0;
    }

    /// <summary>
    /// True only for JSON true or a string that bool.TryParse reads as true; numbers such as 1 give
    /// false.
    /// </summary>
    private static bool ReadBool(JsonElement session, string propertyName)
    {
        if (session.ValueKind != JsonValueKind.Object || !session.TryGetProperty(propertyName, out var value))
        {
            return false;
        }

        return value.ValueKind == JsonValueKind.True
            || (value.ValueKind == JsonValueKind.String && bool.TryParse(value.GetString(), out var result) && result);
    }
}
