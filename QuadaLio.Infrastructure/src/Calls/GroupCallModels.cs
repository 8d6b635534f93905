/*
 * Turns a group-call JSON payload into a GroupCallInfo holding its members, RTC settings and ICE
 * servers. FromPayload reads top-level fields first, then the nested session object, then the
 * members array, then the rtc object and its video_policy. When the session lacks an id or group
 * id, it falls back to the top-level keys. The reader helpers return an empty string, zero or a
 * caller-given fallback when the source isn't a JSON object or the key is missing, so absent
 * fields leave defaults. Numbers sent as strings are accepted as well.
 */
using System.Text.Json;
using QuadaLio.Infrastructure.Media;

namespace QuadaLio.Infrastructure.Calls;

/// <summary>
/// One participant taken from a members entry. The microphone defaults to on and the camera to off,
/// which match the fallbacks FromPayload passes to ReadBool.
/// </summary>
public sealed class GroupCallMemberInfo
{
    public string UserId { get; set; } = string.Empty;
    public string Nickname { get; set; } = string.Empty;
    public string AvatarUrl { get; set; } = string.Empty;
    public bool MicrophoneEnabled { get; set; } = true;
    public bool CameraEnabled { get; set; }
    public bool IsSelf { get; set; }
    public long JoinedAtUnixMs { get; set; }
    public long StateUpdatedAtUnixMs { get; set; }
}

public sealed class GroupCallInfo
{
    public string SessionId { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public string GroupAvatarUrl { get; set; } = string.Empty;
    public string CreatorUserId { get; set; } = string.Empty;
    public string CurrentUserId { get; set; } = string.Empty;
    /// <summary>
    /// FromPayload stores only 1 or 2 here, and IsVideo treats 2 as video.
    /// </summary>
    public int CallType { get; set; } = 1;
    public bool IsVideo => CallType == 2;
    public int Status { get; set; }
    /// <summary>
    /// These two defaults stay in place when the payload omits the heartbeat values or sends
    /// non-positive ones.
    /// </summary>
    public int HeartbeatIntervalSeconds { get; set; } = 10;
    public int HeartbeatTimeoutSeconds { get; set; } = 45;
    public int MaxParticipants { get; set; }
    /// <summary>
    /// FromPayload normalises this to either "sfu" or "mesh".
    /// </summary>
    public string RtcMode { get; set; } = "mesh";
    public string SfuUrl { get; set; } = string.Empty;
    public string SfuToken { get; set; } = string.Empty;
    public string SfuIdentity { get; set; } = string.Empty;
    /// <summary>
    /// FromPayload keeps these three within 720..1080, with Min &lt;= Preferred &lt;= Max.
    /// </summary>
    public int MinVideoHeight { get; set; } = 720;
    public int MaxVideoHeight { get; set; } = 1080;
    public int PreferredVideoHeight { get; set; } = 720;
    public List<PrivateCallIceServer> IceServers { get; } = [];
    public List<GroupCallMemberInfo> Members { get; } = [];
    /// <summary>
    /// A mode of "sfu" without a non-blank URL and token reports false.
    /// </summary>
    public bool UsesSfu => string.Equals(RtcMode,"sfu",StringComparison.OrdinalIgnoreCase)&&!string.IsNullOrWhiteSpace(SfuUrl)&&!string.IsNullOrWhiteSpace(SfuToken);

    public static GroupCallInfo FromPayload(JsonElement payload, string apiBaseUrl, string currentUserId)
    {
        // CurrentUserId is trimmed, and null becomes empty. The group avatar is resolved against
        // apiBaseUrl.
        var info=new GroupCallInfo{CurrentUserId=currentUserId?.Trim()??string.Empty,GroupName=FirstString(payload,"group_name"),GroupAvatarUrl=MediaUrlResolver.ResolveAvatarUrl(FirstString(payload,"group_avatar"),apiBaseUrl)};
        var session=ReadObject(payload,"session");
        // Tries session.session_id, then session.id, then the top-level session_id.
        info.SessionId=FirstString(session,"session_id","id");if(string.IsNullOrWhiteSpace(info.SessionId))info.SessionId=FirstString(payload,"session_id");
        info.GroupId=FirstString(session,"group_id");if(string.IsNullOrWhiteSpace(info.GroupId))info.GroupId=FirstString(payload,"group_id");
        info.CreatorUserId=FirstString(session,"creator_uid");
        // A call_type of 2 in either the session or the top level makes it video. Anything else,
        // including a missing key, gives audio (1).
        info.CallType=ReadInt(session,"call_type")==2?2:1;
        if(ReadInt(payload,"call_type")==2)info.CallType=2;
        info.Status=ReadInt(session,"status");info.MaxParticipants=ReadInt(session,"max_participants");
        var heartbeatInterval=ReadInt(payload,"heartbeat_interval_seconds");
        var heartbeatTimeout=ReadInt(payload,"heartbeat_timeout_seconds");
        // A positive interval replaces the default and is clamped to 3..60. For example, 1 becomes
        // 3 and 120 becomes 60.
        if(heartbeatInterval>0)info.HeartbeatIntervalSeconds=Math.Clamp(heartbeatInterval,3,60);
        // The timeout is compared with the interval already set and must exceed it before being
        // clamped to 15..300. For example, interval 20 with timeout 10 keeps 45, and timeout 400
        // becomes 300.
        if(heartbeatTimeout>info.HeartbeatIntervalSeconds)info.HeartbeatTimeoutSeconds=Math.Clamp(heartbeatTimeout,15,300);
        if(payload.ValueKind==JsonValueKind.Object&&payload.TryGetProperty("members",out var members)&&members.ValueKind==JsonValueKind.Array)
        {
            foreach(var item in members.EnumerateArray())
            {
                // Entries with neither user_id nor uid are skipped.
                var uid=FirstString(item,"user_id","uid");if(string.IsNullOrWhiteSpace(uid))continue;
                // IsSelf is true when the server flags it or when the uid equals CurrentUserId by
                // a case-sensitive ordinal match.
                info.Members.Add(new GroupCallMemberInfo
                {
                    UserId=uid,Nickname=FirstString(item,"nickname","name"),AvatarUrl=MediaUrlResolver.ResolveAvatarUrl(FirstString(item,"avatar","avatar_url"),apiBaseUrl),
                    MicrophoneEnabled=ReadBool(item,"mic_enabled",true),CameraEnabled=ReadBool(item,"camera_enabled",false),
                    IsSelf=ReadBool(item,"is_self",false)||string.Equals(uid,info.CurrentUserId,StringComparison.Ordinal),
                    JoinedAtUnixMs=ReadLong(item,"joined_at_unix_ms"),StateUpdatedAtUnixMs=ReadLong(item,"state_updated_at_unix_ms")
                });
            }
        }
        var rtc=ReadObject(payload,"rtc");
        // The mode is lowercased, and anything other than "sfu", including an empty value, becomes
        // "mesh".
        info.RtcMode=FirstString(rtc,"mode").ToLowerInvariant();if(!string.Equals(info.RtcMode,"sfu",StringComparison.Ordinal))info.RtcMode="mesh";
        info.SfuUrl=FirstString(rtc,"url");info.SfuToken=FirstString(rtc,"token");info.SfuIdentity=FirstString(rtc,"identity");
        var policy=ReadObject(rtc,"video_policy");
        // A missing min_height reads as 0 and is clamped up to 720.
        info.MinVideoHeight=Math.Clamp(ReadInt(policy,"min_height"),720,1080);
        // Max is clamped between min and 1080, so it never drops below min. For example, min 900
        // with max 800 gives 900.
        info.MaxVideoHeight=Math.Clamp(ReadInt(policy,"max_height"),info.MinVideoHeight,1080);
        var preferred=ReadInt(policy,"preferred_height");
        // Preferred falls back to min when absent or non-positive, then is kept inside [min, max].
        // For example, min 720, max 1080 and preferred 2000 gives 1080.
        info.PreferredVideoHeight=Math.Clamp(preferred>0?preferred:info.MinVideoHeight,info.MinVideoHeight,info.MaxVideoHeight);
        if(rtc.ValueKind==JsonValueKind.Object&&rtc.TryGetProperty("ice_servers",out var iceServers)&&iceServers.ValueKind==JsonValueKind.Array)
        {
            foreach(var item in iceServers.EnumerateArray())
            {
                var server=new PrivateCallIceServer{Username=FirstString(item,"username"),Credential=FirstString(item,"credential")};
                // urls may be a single value or an array, and blank entries are dropped.
                if(item.TryGetProperty("urls",out var urls))
                {
                    if(urls.ValueKind==JsonValueKind.Array)
                        foreach(var u in urls.EnumerateArray()){var v=JsonValueAsString(u);if(!string.IsNullOrWhiteSpace(v))server.Urls.Add(v);}
                    else{var v=JsonValueAsString(urls);if(!string.IsNullOrWhiteSpace(v))server.Urls.Add(v);}
                }
                // Servers without any usable URL are discarded.
                if(server.Urls.Count>0)info.IceServers.Add(server);
            }
        }
        return info;
    }
    /// <summary>
    /// Returns the first member whose id matches by ordinal comparison, or null.
    /// </summary>
    public GroupCallMemberInfo? FindMember(string userId)=>Members.Find(member=>string.Equals(member.UserId,userId,StringComparison.Ordinal));
    private static JsonElement ReadObject(JsonElement source,string propertyName)=>
        source.ValueKind==JsonValueKind.Object&&source.TryGetProperty(propertyName,out var value)&&value.ValueKind==JsonValueKind.Object?value:default;
    /// <summary>
    /// Tries the names in order and returns the first non-blank value, trimmed. Numbers come back
    /// as raw text, so a uid of 42 gives "42".
    /// </summary>
    public static string FirstString(JsonElement source,params string[]propertyNames)
    {
        if(source.ValueKind!=JsonValueKind.Object)return string.Empty;
        foreach(var name in propertyNames)
            if(source.TryGetProperty(name,out var value))
            {
                var text=JsonValueAsString(value);
                if(!string.IsNullOrWhiteSpace(text))return text.Trim();
            }
        return string.Empty;
    }
    /// <summary>
    /// Booleans, null, objects and arrays all read as empty.
    /// </summary>
    private static string JsonValueAsString(JsonElement value)=>value.ValueKind switch
    {
        JsonValueKind.String=>value.GetString()??string.Empty,
        JsonValueKind.Number=>value.GetRawText(),
        _=>string.Empty
    };
    /// <summary>
    /// Accepts a JSON number that fits in Int32, or a string that parses as one. Otherwise it
    /// returns 0, so 3.5, "abc" and a missing key are indistinguishable.
    /// </summary>
    private static int ReadInt(JsonElement source,string propertyName)
    {
        if(source.ValueKind!=JsonValueKind.Object||!source.TryGetProperty(propertyName,out var value))return 0;
        if(value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out var number))return number;
        return value.ValueKind==JsonValueKind.String&&int.TryParse(value.GetString(),out number)?number:0;
    }
    private static long ReadLong(JsonElement source,string propertyName)
    {
        if(source.ValueKind!=JsonValueKind.Object||!source.TryGetProperty(propertyName,out var value))return 0;
        if(value.ValueKind==JsonValueKind.Number&&value.TryGetInt64(out var number))return number;
        return value.ValueKind==JsonValueKind.String&&long.TryParse(value.GetString(),out number)?number:0;
    }
    private static bool ReadBool(JsonElement source,string propertyName,bool fallback)
    {
        if(source.ValueKind!=JsonValueKind.Object||!source.TryGetProperty(propertyName,out var value))return fallback;
        // Once the key exists, only JSON true or a string parsing to true gives true. A present
        // null, number or false gives false even when the fallback is true.
        return value.ValueKind==JsonValueKind.True||(value.ValueKind==JsonValueKind.String&&bool.TryParse(value.GetString(),out var parsed)&&parsed);
    }
}
