// Stand-in backend for the QuadaLio client: the one in-memory store (all state, guarded by Gate).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuadaLio.Shared;

namespace QuadaLio.Server;

public sealed class User
{
    public long Id;
    public string Username = "", Mobile = "", Nickname = "", Avatar = "", Bio = "", Password = "", PrettyNumber = "";
    public int Gender, Status = 1;
    public string SystemType = "";
    public bool RequireVerify = true, AllowSearch = true, AllowQr = true, AllowById = true, AllowByUsername = true;
    public decimal Balance;
    public long Points;
    public string PayPassword = "";
    public int KeepDays;
    public long CreatedAt = Store.Now();
}

public sealed class Device
{
    public string Token = "", DeviceId = "", DeviceType = "", DeviceName = "", Platform = "pc", AppVersion = "", OsVersion = "";
    public long UserId, CreatedAt = Store.Now(), LastActive = Store.Now();
}

public sealed class Message
{
    public long Id, From, Seq, SendTime = Store.Now();
    public string ConversationId = "", ToId = "", Content = "", ClientMsgId = "";
    public Conversation Conv = null!;
    public int ChatType, Type, Version = 1;
    public bool Revoked;
    public long OperatorId;
    public Dictionary<long, string> Reactions = [];
}

public sealed class Conversation
{
    public string Id = "", Key = "";
    public int ChatType;
    public long GroupId;
    public long[] Pair = [];
    public List<Message> Messages = [];
    public Dictionary<long, long> ReadSeq = [], ClearSeq = [];
    public Dictionary<long, long> Pins = []; // msg id -> pinned by
    public long LastSeq => Messages.Count == 0 ? 0 : Messages[^1].Seq;
}

public sealed class Member
{
    public long UserId;
    public int Role = 1; // 1 member, 2 admin, 3 owner
    public string Nickname = "", MuteReason = "";
    public long JoinedAt = Store.Now(), MutedUntil;
}

public sealed class Group
{
    public long Id, OwnerId, CreatedAt = Store.Now();
    public string Name = "", Avatar = "", Notice = "", Description = "";
    public bool Dissolved;
    public JsonObject Settings = new();
    public Dictionary<long, Member> Members = [];
}

public sealed class Friendship
{
    public string Remark = "";
    public List<string> Tags = [];
    public bool Black, Muted, Pinned;
    public long CreatedAt = Store.Now();
}

public sealed class FriendApplication
{
    public long Id, From, To, CreatedAt = Store.Now();
    public string Message = "";
    public int Status; // 0 pending, 1 approved, 2 rejected
    public bool Read;
}

public sealed class SessionState
{
    public bool Pinned, Muted, Hidden;
    public string GroupId = "";
}

public sealed class QrTicket
{
    public string Ticket = "", Secret = "", Status = "pending";
    public long ExpiresAt, UserId;
    public string Token = "";
    public Device Device = new();
}

public sealed partial class Store
{
    public readonly object Gate = new();
    public StandInServerOptions Options { get; }
    public Urls Urls { get; }
    public RealtimeHub Hub { get; }
    private long _nextId = 100000;

    public readonly Dictionary<long, User> Users = [];
    public readonly Dictionary<string, Device> Tokens = [];
    public readonly Dictionary<string, (string Code, long ExpiresAt)> SmsCodes = [];
    public readonly Dictionary<string, QrTicket> QrTickets = [];
    public readonly Dictionary<string, (long UserId, long ExpiresAt)> DebugTickets = [];
    public readonly HashSet<string> DebugTokens = [];
    public readonly Dictionary<string, Conversation> Conversations = [];
    public readonly Dictionary<long, Message> Messages = [];
    public readonly Dictionary<long, Group> Groups = [];
    public readonly Dictionary<(long, long), Friendship> Friends = [];
    public readonly List<FriendApplication> Applications = [];
    public readonly Dictionary<(long, string), SessionState> Sessions = [];
    public readonly Dictionary<long, List<(string Id, string Name, int Sort)>> SessionGroups = [];

    public Store(StandInServerOptions options, Urls urls, RealtimeHub hub)
    {
        Options = options;
        Urls = urls;
        Hub = hub;
        // Built-in system accounts.
        foreach (var (id, name, type) in new[]
                 {
                     (AppConfig.FileTransferAssistantUserId, AppConfig.FileTransferAssistantName, "file_transfer"),
                     (AppConfig.SystemNoticeUserId, AppConfig.SystemNoticeName, AppConfig.SystemNoticeType),
                     (AppConfig.PaymentAssistantUserId, AppConfig.PaymentAssistantName, AppConfig.PaymentAssistantType),
                     (AppConfig.AIAssistantUserId, AppConfig.AIAssistantName, AppConfig.AIAssistantType)
                 })
        {
            var uid = long.Parse(id);
            Users[uid] = new User { Id = uid, Username = type, Nickname = name, SystemType = type, Password = Secret() };
        }
    }

    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Iso(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToString("yyyy-MM-dd'T'HH:mm:ssK");
    public long NextId() => ++_nextId;
    public static string Secret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public static string HashPassword(string password) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("quadalio:" + password)));

    public object EndpointInfo() => new
    {
        node_id = "local-1",
        display_name = "本机",
        api_base_url = Urls.Api,
        static_base_url = Urls.Static,
        tcp_base_url = Urls.Tcp,
        ws_base_url = "",
        api_list = new[] { Urls.Api },
        nodes = new[] { new { node_id = "local-1", display_name = "本机", api_base_url = Urls.Api, available = true, latency_ms = 1, active_connections = Hub.ConnectionCount, queue_pressure_percent = 0, accepting_new_connections = true } },
        resource_probe_url = "",
        resource_probe_available = true,
    };

    public User? UserByToken(string authorization)
    {
        var token = authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? authorization[7..].Trim() : authorization.Trim();
        if (token.Length == 0 || !Tokens.TryGetValue(RenewedToken(token), out var device)) return null;
        device.LastActive = Now();
        return Users.GetValueOrDefault(device.UserId);
    }

    public User? FindAccount(string account)
    {
        account = account.Trim();
        return Users.Values.FirstOrDefault(u => u.SystemType.Length == 0 && (
            string.Equals(u.Username, account, StringComparison.OrdinalIgnoreCase) || u.Mobile == account
            || u.Id.ToString() == account || (u.PrettyNumber.Length > 0 && u.PrettyNumber == account)));
    }

    public User RequireUser(long id) => Users.GetValueOrDefault(id) ?? throw new ApiError("用户不存在", 404, 404);
    public Group RequireGroup(long id) => Groups.GetValueOrDefault(id) is { Dissolved: false } group ? group : throw new ApiError("群聊不可用", 404, 404);

    public string AvatarUrl(string path) => path.Length == 0 || path.StartsWith("http") ? path : Urls.Static + (path.StartsWith("/static/") ? path["/static".Length..] : path);

    public string IssueToken(User user, Call call) => IssueToken(user, DeviceOf(call));

    /// <summary>The device a login call describes (a QR login keeps the one its create call described).</summary>
    public static Device DeviceOf(Call call)
    {
        var deviceId = call.Str("device_id");
        if (deviceId.Length == 0) deviceId = call.Context.Request.Headers["X-Device-Id"].ToString();
        return new Device
        {
            DeviceId = deviceId, DeviceType = call.Str("device_type"),
            DeviceName = call.Str("device_name"), AppVersion = call.Str("app_version"), OsVersion = call.Str("os_version")
        };
    }

    public string IssueToken(User user, Device device)
    {
        device.Token = Secret() + Secret();
        device.UserId = user.Id;
        device.CreatedAt = device.LastActive = Now();
        Tokens[device.Token] = device;
        return device.Token;
    }

    public object Profile(User u) => new
    {
        id = u.Id.ToString(), user_id = u.Id.ToString(), username = u.Username, nickname = u.Nickname, avatar = AvatarUrl(u.Avatar),
        pretty_number = u.PrettyNumber, mobile = u.Mobile, bio = u.Bio, gender = u.Gender, status = u.Status, ban_reason = "",
        system_type = u.SystemType,
        add_friend_requires_verification = u.RequireVerify, allow_search_by_others = u.AllowSearch, allow_add_by_qr_code = u.AllowQr,
        allow_add_by_user_id = u.AllowById, allow_add_by_username = u.AllowByUsername, auto_terminate_session_keep_days = u.KeepDays,
        last_login_ip = "127.0.0.1", last_login_region = "本机", created_at = Iso(u.CreatedAt), updated_at = Iso(u.CreatedAt)
    };

    public object Brief(User u) => new
    {
        id = u.Id.ToString(), user_id = u.Id.ToString(), username = u.Username, nickname = u.Nickname,
        avatar = AvatarUrl(u.Avatar), pretty_number = u.PrettyNumber, mobile = u.Mobile, gender = u.Gender, bio = u.Bio
    };

    public bool Online(long userId) => Hub.IsOnline(userId);

    /// <summary>Pushes a realtime event to each user given.</summary>
    public void Push(IEnumerable<long> userIds, string eventName, object data)
    {
        foreach (var id in userIds.Distinct()) Hub.Push(id, eventName, data);
    }

    public void ListChanged(string domain, params long[] userIds)
    {
        foreach (var id in userIds) Hub.Push(id, "LIST_CHANGED", new { user_id = id.ToString(), domain });
    }

    public string SendSms(string mobile, string purpose)
    {
        if (mobile.Trim().Length < 5) throw new ApiError("手机号格式不正确");
        var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        SmsCodes[purpose + ":" + mobile.Trim()] = (code, Now() + 300);
        Options.Console($"[SMS] {mobile.Trim()} {purpose}: {code}");
        return code;
    }

    public void CheckSms(string mobile, string purpose, string code)
    {
        var key = purpose + ":" + mobile.Trim();
        if (!SmsCodes.TryGetValue(key, out var entry) || entry.ExpiresAt < Now() || entry.Code != code.Trim())
            throw new ApiError("验证码错误或已过期");
        SmsCodes.Remove(key);
    }

    /// <summary>Test hook: the last SMS code sent to a number for a purpose.</summary>
    public string? LastSmsCode(string mobile, string purpose)
    {
        lock (Gate) return SmsCodes.TryGetValue(purpose + ":" + mobile, out var entry) ? entry.Code : null;
    }

    /// <summary>Test hook: the holder of a token confirms a QR login ticket, as a phone would.</summary>
    public void ConfirmQrLogin(string ticket, long userId)
    {
        lock (Gate)
        {
            if (!QrTickets.TryGetValue(ticket, out var qr) || qr.Status is not ("pending" or "scanned")) throw new ApiError("二维码已失效");
            qr.UserId = userId;
            qr.Status = "confirmed";
        }
    }

    /// <summary>Test hook: support staff issue a one-time debug ticket for a user, as the back office would.</summary>
    public string IssueDebugTicket(long userId)
    {
        lock (Gate)
        {
            var ticket = Secret() + Secret();
            DebugTickets[ticket] = (RequireUser(userId).Id, Now() + 300);
            return ticket;
        }
    }
}
