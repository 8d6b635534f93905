/*
 * Keeps, per local account, device and conversation, the sequence number at or below which
 * messages stay hidden after a clear, and saves the whole map as one JSON file. Boundaries come in
 * through Apply, either directly or through ApplyPayload and ApplyTip. Allows filters history
 * against these boundaries. The map loads lazily on first use and is only touched while Gate is
 * held.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Messages;

/// <summary>
/// 精确保存每个本地账号与会话的前台清空边界。历史过滤和清空操作共用这份数据。
/// </summary>
public static class ConversationClearStore
{
    /// <summary>
    /// Only these two chat types carry boundaries. Allows passes every other chat type untouched.
    /// </summary>
    private const int DirectChatType = 1;
    private const int GroupChatType = 2;
    private const int SystemMessageType = 2;

    private static readonly object Gate = new();
    private static Dictionary<string, long>? _boundaries;
    private static string PathName => Path.Combine(AppRuntimePaths.AppDataDirectory, "conversation-clear-boundaries.json");
    public static event Action<LoginSession, int, string, long>? Changed;

    /// <summary>
    /// For example, user 7 on device pc in group 30 gives "7:pc:2:30", so each device and chat type
    /// keeps its own boundary.
    /// </summary>
    private static string Key(LoginSession session, int chatType, string peer)
        => $"{session.UserId}:{session.DeviceId}:{chatType}:{peer}";

    private static Dictionary<string, long> Boundaries()
    {
        // A missing, unreadable or malformed file leaves an empty map. That map stays cached, so
        // the file is not read again and the next Apply rewrites it from memory alone.
        if (_boundaries != null)
            return _boundaries;
        try
        {
            _boundaries = File.Exists(PathName)
                ? JsonSerializer.Deserialize<Dictionary<string, long>>(File.ReadAllText(PathName))
                : null;
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceError(exception.ToString());
        }
        return _boundaries ??= new Dictionary<string, long>();
    }

    public static long Get(LoginSession session, string peer) => Get(session, DirectChatType, peer);

    public static long Get(LoginSession session, int chatType, string peer)
    {
        lock (Gate)
            return Boundaries().TryGetValue(Key(session, chatType, peer), out var value) ? value : 0;
    }

    public static void Apply(LoginSession session, string peer, long seq) => Apply(session, DirectChatType, peer, seq);

    public static void Apply(LoginSession session, int chatType, string peer, long seq)
    {
        if (chatType is not (DirectChatType or GroupChatType)
            || string.IsNullOrWhiteSpace(session.UserId)
            || string.IsNullOrWhiteSpace(peer)
            || seq <= 0)
            return;
        lock (Gate)
        {
            // Boundaries only move forward: with 50 stored, a request for 40 or 50 is ignored. Get
            // takes Gate again here, which works because Monitor locks are reentrant.
            if (seq <= Get(session, chatType, peer))
                return;
            Boundaries()[Key(session, chatType, peer)] = seq;
            try
            {
                Directory.CreateDirectory(AppRuntimePaths.AppDataDirectory);
                // Writing a temp file and then moving it over the target keeps the old file whole
                // if the write fails. The in-memory boundary stays raised either way.
                File.WriteAllText(PathName + ".tmp", JsonSerializer.Serialize(Boundaries()));
                File.Move(PathName + ".tmp", PathName, true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                System.Diagnostics.Trace.TraceError(exception.ToString());
            }
        }
        // Raised outside the lock, and raised even when saving failed.
        Changed?.Invoke(session, chatType, peer, seq);
    }

    public static void ApplyPayload(LoginSession session, JsonElement data, int fallbackChatType = 0, string fallbackTargetId = "")
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("clear_seq", out var element))
            return;
        // chat_type may be a JSON number or a string. Without a usable value the fallback is used,
        // and its default of 0 is rejected by Apply.
        var chatType = data.TryGetProperty("chat_type", out var typeElement) && int.TryParse(typeElement.ToString(), out var parsedType) ? parsedType : fallbackChatType;
        var target = data.TryGetProperty("target_id", out var targetElement) ? targetElement.ToString()
            : data.TryGetProperty("group_id", out var groupElement) ? groupElement.ToString() : fallbackTargetId;
        // NumberStyles.None accepts digits only: "120" gives 120, while "-1" or " 120" are
        // dropped.
        if (long.TryParse(element.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var seq))
            Apply(session, chatType, target, seq);
    }

    /// <summary>
    /// In a group the peer is the group id. In a direct chat it is ToId for a sent message and
    /// FromUserId for a received one.
    /// </summary>
    public static string Peer(LoginSession session, HistoryMessageItem item)
        => item.ChatType == GroupChatType || item.FromUserId == session.UserId ? item.ToId : item.FromUserId;

    /// <summary>
    /// Hides only direct or group messages whose positive seq is at or below the boundary. With a
    /// boundary of 40, seq 40 is hidden and seq 41 is shown.
    /// </summary>
    public static bool Allows(LoginSession session, HistoryMessageItem item)
        => item.ChatType is not (DirectChatType or GroupChatType)
            || !long.TryParse(item.ConversationSeq, out var seq)
            || seq <= 0
            || seq > Get(session, item.ChatType, Peer(session, item));

    public static void ApplyTip(LoginSession session, HistoryMessageItem item)
    {
        if (item.ChatType is not (DirectChatType or GroupChatType)
            || item.MessageType != SystemMessageType || string.IsNullOrWhiteSpace(item.RawContent))
            return;
        try
        {
            using var document = JsonDocument.Parse(item.RawContent);
            var root = document.RootElement;
            // The expected tip_type depends on the chat type. Malformed JSON is swallowed and the
            // item is left alone.
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("tip_type", out var tip)
                && tip.GetString() == (item.ChatType == GroupChatType ? "group_chat_history_cleared" : "chat_history_cleared")
                && root.TryGetProperty("clear_seq", out var seqElement)
                && long.TryParse(seqElement.ToString(), out var seq))
                Apply(session, item.ChatType, Peer(session, item), seq);
        }
        catch (JsonException) { }
    }
}
