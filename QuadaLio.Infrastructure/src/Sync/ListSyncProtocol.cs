using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>
/// Validation rules of the list-sync protocol. Any breach throws InvalidDataException, so a page
/// that does not follow the protocol is never committed.
/// Identity: a session row (and each session change) is "{chat_type}:{target_id}" with chat_type
/// 1 (private) or 2 (group); a friend row (and each friend change) is its "friend_id".
/// Revisions are canonical non-negative decimal integers, sent as strings.
/// </summary>
public static class ListSyncProtocol
{
    private const int MaxRevisionDigits = 64;
    private const int MaxIdLength = 256;

    public static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidDataException("List sync protocol violation: " + message);
        }
    }

    public static string Id(JsonElement item, string domain)
    {
        Require(item.ValueKind == JsonValueKind.Object, domain + " entry is not an object");
        string id;
        if (domain == "sessions")
        {
            var chatType = Scalar(item, "chat_type");
            Require(chatType is "1" or "2", "session chat_type");
            var target = Scalar(item, "target_id");
            Require(target.Length > 0, "session target_id");
            id = chatType + ":" + target;
        }
        else
        {
            Require(domain == "friends", "unknown domain");
            id = Scalar(item, "friend_id");
            Require(id.Length > 0, "friend_id");
        }

        // Ids end up as digest lines and primary keys, so separators and huge values are refused.
        Require(id.Length <= MaxIdLength && !id.Any(char.IsControl), domain + " id format");
        return id;
    }

    /// <summary>
    /// ordered_entity_ids_sha256_v1: SHA-256 over each part in UTF-8 followed by a line feed, as
    /// lowercase hex.
    /// </summary>
    public static string Digest(IEnumerable<string> parts)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var part in parts)
        {
            hash.AppendData(Encoding.UTF8.GetBytes(part));
            hash.AppendData("\n"u8);
        }

        return Convert.ToHexStringLower(hash.GetHashAndReset());
    }

    public static string Digest(string first, string second) => Digest([first, second]);

    public static BigInteger Revision(string? value)
    {
        Require(value is { Length: > 0 and <= MaxRevisionDigits }
                && value.All(char.IsAsciiDigit)
                && (value.Length == 1 || value[0] != '0'),
            "revision format");
        return BigInteger.Parse(value!, NumberStyles.None, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A session delete carries the last message sequence it removes, a non-negative integer; a
    /// friend delete may leave it out (null).
    /// </summary>
    public static long? DeletedThroughSeq(JsonElement change)
    {
        Require(change.ValueKind == JsonValueKind.Object, "deletion is not an object");
        if (!change.TryGetProperty("deleted_through_seq", out _))
        {
            Require(!change.TryGetProperty("chat_type", out _), "session delete without deleted_through_seq");
            return null;
        }

        var text = Scalar(change, "deleted_through_seq");
        long seq = 0;
        Require(text.Length > 0 && long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out seq),
            "deleted_through_seq");
        return seq;
    }

    public static void ValidateItem(JsonElement item, string domain)
    {
        Id(item, domain);
        if (domain == "sessions")
        {
            if (item.TryGetProperty("unread_count", out var unread) && unread.ValueKind != JsonValueKind.Null)
            {
                Require(unread.ValueKind == JsonValueKind.Number && unread.TryGetInt64(out var count) && count >= 0,
                    "session unread_count");
            }

            foreach (var flag in new[] { "is_pinned", "is_muted" })
            {
                if (item.TryGetProperty(flag, out var value))
                {
                    Require(value.ValueKind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null,
                        "session " + flag);
                }
            }
        }
    }

    /// <summary>
    /// The named member as text: a JSON string, or an integer number as written; null reads as
    /// empty. A missing member or any other kind is a protocol breach.
    /// </summary>
    public static string String(JsonElement element, string name)
    {
        var value = default(JsonElement);
        Require(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value), "missing " + name);
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Null => string.Empty,
            JsonValueKind.Number when value.GetRawText().All(char.IsAsciiDigit) => value.GetRawText(),
            _ => throw new InvalidDataException("List sync protocol violation: " + name + " is not a string"),
        };
    }

    public static bool Bool(JsonElement element, string name)
    {
        Require(element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value)
                && value.ValueKind is JsonValueKind.True or JsonValueKind.False,
            name + " is not a boolean");
        return element.GetProperty(name).GetBoolean();
    }

    /// <summary>
    /// True when the server says the saved baseline is gone and the client must take a fresh
    /// snapshot; a page without "reset" is no reset.
    /// </summary>
    public static bool Reset(JsonElement page)
    {
        Require(page.ValueKind == JsonValueKind.Object, "page is not an object");
        return page.TryGetProperty("reset", out var reset)
               && reset.ValueKind != JsonValueKind.Null
               && Bool(page, "reset");
    }

    private static string Scalar(JsonElement element, string name)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => (value.GetString() ?? string.Empty).Trim(),
            JsonValueKind.Number => value.GetRawText(),
            _ => string.Empty,
        };
    }
}
