/*
 * Turns the JSON session rows the server sends into SessionItem values and pages of them.
 * ParseSessionsPage walks the "list" array and passes each row to ParseSessionDeltaItem, which
 * callers may also use alone for single rows. The private Read helpers accept missing properties
 * and values sent as either numbers or strings, so an odd field becomes empty, null or false
 * instead of throwing. The methods shown are static and share no state.
 */
using System.Globalization;
using System.Text.Json;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Shared;

namespace QuadaLio.Infrastructure.Sessions;

/// <summary>
/// One page of GET /sessions; HasMore follows the server's has_more, else the page arithmetic.
/// </summary>
public sealed class SessionPage : PagedResult<SessionItem>
{
    /// <summary>
    /// Sessions is the same list as Items under another name.
    /// </summary>
    public IReadOnlyList<SessionItem> Sessions => Items;
}

/// <summary>
/// The session list: parsing of session rows as GET /sessions, /sessions/snapshot and
/// /sessions/sync send them.
/// </summary>
public sealed partial class SessionService
{
    /// <summary>
    /// Parses a page {list, total, page, page_size, has_more}; rows that are not sessions are
    /// skipped. The requested page and size stand in for values the server left out.
    /// </summary>
    public static SessionPage ParseSessionsPage(JsonElement raw, string apiBaseUrl, int page, int pageSize)
    {
        var items = new List<SessionItem>();
        if (raw.ValueKind == JsonValueKind.Object
            && raw.TryGetProperty("list", out var list)
            && list.ValueKind == JsonValueKind.Array)
        {
            foreach (var row in list.EnumerateArray())
            {
                // Skipped rows are not counted, so Items can be shorter than the list sent, while
                // Total still comes from the server.
                if (ParseSessionDeltaItem(row, apiBaseUrl) is { } item) items.Add(item);
            }
        }

        var info = new PaginationInfo
        {
            Page = (int)(ReadInt64(raw, "page") ?? page),
            PageSize = (int)(ReadInt64(raw, "page_size") ?? pageSize),
            Total = (int)(ReadInt64(raw, "total") ?? 0),
            ExplicitHasMore = raw.ValueKind == JsonValueKind.Object
                              && raw.TryGetProperty("has_more", out var more)
                              && more.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? more.GetBoolean()
                : null
        };
        return new SessionPage { Items = items, PageInfo = info };
    }

    /// <summary>
    /// Parses one session row: {chat_type, target_id, conversation_id, name, avatar, unread_count,
    /// is_pinned, is_muted, is_system_notice or system_type, session_group_id, last_seq, updated_at,
    /// last_message{msg_id, msg_type, content, content_text, from_uid, from_nickname, send_time}}.
    /// Null when the row names no chat type (1 or 2) or target.
    /// </summary>
    public static SessionItem? ParseSessionDeltaItem(JsonElement row, string apiBaseUrl)
    {
        if (row.ValueKind != JsonValueKind.Object) return null;
        // A chat_type sent as the string "2" is read as 2; a missing one gives 0, which the next
        // check rejects.
        var chatType = (int)(ReadInt64(row, "chat_type") ?? 0);
        var targetId = ReadString(row, "target_id");
        if (chatType is not (1 or 2) || targetId.Length == 0) return null;

        // Without a usable last_message, last is a default JsonElement whose kind is not Object,
        // so every Read helper below returns empty, null or false for it.
        var last = row.TryGetProperty("last_message", out var message) && message.ValueKind == JsonValueKind.Object
            ? message
            : default;
        var rawContent = ReadString(last, "content");
        var latestType = (int)(ReadInt64(last, "msg_type") ?? 0);
        // send_time wins over updated_at, which wins over 0; a 0 time leaves LatestTimeText empty.
        var latestTime = ReadInt64(last, "send_time") ?? ReadInt64(row, "updated_at") ?? 0;
        // The last fallback is targetId, which the check above proved non-empty, so name[..1]
        // below always has a character to take.
        var name = FirstNonEmpty(ReadString(row, "name"), ReadString(row, "nickname"), targetId);
        // A negative unread_count such as -3 is clamped to 0.
        return new SessionItem
        {
            ChatType = chatType,
            TargetId = targetId,
            ConversationId = ReadString(row, "conversation_id"),
            Name = name,
            AvatarText = name[..1].ToUpperInvariant(),
            AvatarUrl = MediaUrlResolver.ResolveAvatarUrl(ReadString(row, "avatar"), apiBaseUrl),
            UnreadCount = (int)Math.Clamp(ReadInt64(row, "unread_count") ?? 0, 0, int.MaxValue),
            IsPinned = ReadBool(row, "is_pinned"),
            IsMuted = ReadBool(row, "is_muted"),
            IsSystemNotice = ReadBool(row, "is_system_notice") || ReadString(row, "system_type").Length > 0,
            SessionGroupId = ReadString(row, "session_group_id"),
            LastSeq = ReadInt64(row, "last_seq") ?? 0,
            LatestMessageId = ReadString(last, "msg_id"),
            LatestMessageType = latestType,
            LatestRawContent = rawContent,
            // Text messages (1) and mentions (7) carry their text wrapped in JSON.
            LatestContent = FirstNonEmpty(
                ReadString(last, "content_text"),
                latestType is 1 or 7 ? MessageContentNormalizer.UnwrapTextPayload(rawContent) : string.Empty),
            LatestSenderId = ReadString(last, "from_uid"),
            LatestSenderNickname = ReadString(last, "from_nickname"),
            LatestTimestamp = latestTime,
            LatestTimeText = latestTime > 0 ? TimeLabelFormatter.FormatConversationTime(latestTime) : string.Empty
        };
    }

    private static string ReadString(JsonElement element, string name)
    {
        // Strings are trimmed, and a number comes back as its raw JSON text, so target_id 42 reads
        // as "42".
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return string.Empty;
        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty
        };
    }

    private static long? ReadInt64(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return null;
        // A number that does not fit in Int64 or has a fraction, such as 3.5, fails here, then
        // fails the string test too and gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String
               && long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
    }

    private static bool ReadBool(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value)) return false;
        // Only the exact strings "1" and "true" count as true; "True" or "yes" give false.
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => value.TryGetInt64(out var number) && number != 0,
            JsonValueKind.String => value.GetString() is "1" or "true",
            _ => false
        };
    }

    /// <summary>
    /// Whitespace-only values are skipped like empty ones, so ("  ", "Ann") gives "Ann"; all blank
    /// gives an empty string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) ?? string.Empty;
}
