/*
 * Keeps the latest known state of packets for one owner at a time, keyed by packet id. Remember
 * validates an incoming JSON payload, trims it to a fixed set of fields, and stores it or merges
 * it into the existing entry. TryOverlay and TryGetRaw read entries back for the same owner, and
 * ConfirmDetail writes a fetched detail into an entry by passing it through Remember again. Every
 * method works under one lock and prunes expired entries before any lookup.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using QuadaLio.Infrastructure.Wallet;

namespace QuadaLio.Infrastructure.Realtime;

/// <summary>
/// Per-session packet state memo. Live and history packet payloads are reduced to known fields and
/// stored as immutable entries under one dictionary lock. Entries expire after ten minutes and the
/// store is capped, evicting the oldest entry first.
/// </summary>
public sealed class RedPacketStateMemo
{
    /// <summary>
    /// At records the time of the last write, so each successful Remember for a packet restarts
    /// that packet's expiry.
    /// </summary>
    private sealed record Entry(
        string Message,
        string Raw,
        int Scene,
        string Target,
        string Conversation,
        long At);

    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private string _owner = string.Empty;

    public bool Remember(string owner, string message, string raw, long now)
    {
        lock (_entries)
        {
            if (string.IsNullOrEmpty(owner))
            {
                return false;
            }

            JsonObject body;
            try
            {
                if (JsonNode.Parse(raw) is not JsonObject parsed)
                {
                    return false;
                }
                body = parsed;
            }
            catch (JsonException)
            {
                return false;
            }

            var packet = Text(body, "packet_id");
            if (packet.Length == 0)
            {
                return false;
            }

            // Switching owner discards every entry, even when the checks below go on to reject
            // this payload.
            if (_owner != owner)
            {
                _entries.Clear();
                _owner = owner;
            }
            Prune(now);

            // Text returns numbers as their JSON text, so a scene_type of 2 or "2" both parse to
            // 2. A missing or non-numeric value becomes 0.
            var scene = int.TryParse(Text(body, "scene_type"), out var parsedScene) ? parsedScene : 0;
            var target = Text(body, "target_id");
            var conversation = Text(body, "conversation_id");

            if (scene == 2 &&
                (!RedPacketStateUpdatePolicy.Positive(message) ||
                 !RedPacketStateUpdatePolicy.Positive(packet) ||
                 !RedPacketStateUpdatePolicy.Positive(target) ||
                 !RedPacketStateUpdatePolicy.Positive(conversation) ||
                 !RedPacketStateUpdatePolicy.Positive(Text(body, "state_version"))))
            {
                return false;
            }

            // For scene 2 the counts must agree: status must be 1 to 4, total must be above zero,
            // and remaining must lie between 0 and total. For example, a total of 5 with a
            // remaining of 6 is rejected.
            if (scene == 2 &&
                (!int.TryParse(Text(body, "status"), out var status) || status < 1 || status > 4 ||
                 !int.TryParse(Text(body, "total_count"), out var total) || total <= 0 ||
                 !int.TryParse(Text(body, "remaining_count"), out var remaining) ||
                 remaining < 0 || remaining > total))
            {
                return false;
            }

            // Only the listed fields are kept. Values are deep-cloned because a JsonNode cannot
            // belong to two parents at once.
            var slim = new JsonObject();
            foreach (var name in new[]
                     {
                         "packet_id", "scene_type", "target_id", "conversation_id", "status",
                         "total_count", "remaining_count", "remaining_amount", "total_amount",
                         "state_version", "has_claimed", "my_claim_amount", "sender_user_id",
                         "claimer_user_id"
                     })
            {
                if (body.TryGetPropertyValue(name, out var value))
                {
                    slim[name] = value?.DeepClone();
                }
            }
            raw = slim.ToJsonString();

            // An update to a stored packet must keep the same message, scene, target and
            // conversation, and must pass TryMerge. Otherwise the stored entry stays untouched.
            if (_entries.TryGetValue(packet, out var existing))
            {
                if (existing.Message != message ||
                    existing.Scene != scene ||
                    existing.Target != target ||
                    existing.Conversation != conversation ||
                    !RedPacketStateUpdatePolicy.TryMerge(existing.Raw, raw, out var merged))
                {
                    return false;
                }
                raw = merged;
            }
            else if (_entries.Count >= 512)
            {
                _entries.Remove(_entries.MinBy(pair => pair.Value.At).Key);
            }

            _entries[packet] = new Entry(message, raw, scene, target, conversation, now);
            return true;
        }
    }

    public bool TryOverlay(
        string owner,
        string message,
        int scene,
        string target,
        string conversation,
        string raw,
        long now,
        out string merged)
    {
        // Set before any check, so each early false return hands the caller's payload back
        // unchanged.
        merged = raw;
        lock (_entries)
        {
            if (_owner != owner)
            {
                return false;
            }
            Prune(now);

            string packet;
            try
            {
                // A non-object payload yields an empty id, which never matches, because Remember
                // never stores an empty packet_id.
                packet = JsonNode.Parse(raw) is JsonObject body ? Text(body, "packet_id") : string.Empty;
            }
            catch (JsonException)
            {
                return false;
            }

            if (!_entries.TryGetValue(packet, out var entry) ||
                entry.Scene != scene ||
                (entry.Scene == 2 &&
                 (entry.Message != message || entry.Target != target || entry.Conversation != conversation)))
            {
                return false;
            }

            // Here the caller's payload goes first and the stored state second, which is the
            // reverse of the order Remember uses.
            return RedPacketStateUpdatePolicy.TryMerge(raw, entry.Raw, out merged);
        }
    }

    public bool TryGetRaw(string owner, string packet, long now, out string? raw)
    {
        lock (_entries)
        {
            raw = null;
            if (_owner != owner)
            {
                return false;
            }
            Prune(now);

            if (!_entries.TryGetValue(packet, out var entry))
            {
                return false;
            }
            raw = entry.Raw;
            return true;
        }
    }

    public bool ConfirmDetail(string owner, RedPacketItem detail, long now)
    {
        lock (_entries)
        {
            if (_owner != owner)
            {
                return false;
            }
            Prune(now);

            // A detail with an empty MessageId is accepted, while a non-empty one must equal the
            // stored message.
            if (!_entries.TryGetValue(detail.Id, out var entry) ||
                entry.Scene != 2 ||
                detail.SceneType != 2 ||
                detail.TargetId != entry.Target ||
                detail.ConversationId != entry.Conversation ||
                (!string.IsNullOrEmpty(detail.MessageId) && detail.MessageId != entry.Message))
            {
                return false;
            }

            // The detail always overwrites the counts and status. has_claimed is only ever set to
            // true, and the amounts are set only when non-empty, so an empty detail field keeps
            // the stored value.
            var body = JsonNode.Parse(entry.Raw)!.AsObject();
            body["status"] = detail.Status;
            body["total_count"] = detail.TotalCount;
            body["remaining_count"] = detail.RemainingCount;
            if (!string.IsNullOrEmpty(detail.RemainingAmount))
            {
                body["remaining_amount"] = detail.RemainingAmount;
            }
            if (detail.HasClaimed)
            {
                body["has_claimed"] = true;
            }
            if (!string.IsNullOrEmpty(detail.MyClaimAmount))
            {
                body["my_claim_amount"] = detail.MyClaimAmount;
            }

            // Monitor locks are re-entrant, so this nested call is allowed. Remember reapplies the
            // scene 2 checks, merges with the stored entry and refreshes its time.
            return Remember(owner, entry.Message, body.ToJsonString(), now);
        }
    }

    private void Prune(long now)
    {
        // Entries aged 600000 or more are removed. For example, an entry written at 1000 is gone
        // when now is 601000. The keys are copied to an array first so the dictionary is not
        // changed while it is being enumerated.
        foreach (var key in _entries
                     .Where(pair => now - pair.Value.At >= 600000L)
                     .Select(pair => pair.Key)
                     .ToArray())
        {
            _entries.Remove(key);
        }
    }

    private static string Text(JsonObject body, string name)
    {
        if (body[name] is not JsonValue value)
        {
            return string.Empty;
        }

        // Strings come back unquoted, while numbers and booleans come back as JSON text, such as 2
        // becoming "2" and true becoming "true". A missing property, a JSON null, or a nested
        // object or array is not a JsonValue, so each of these gives an empty string.
        return value.GetValueKind() != JsonValueKind.String
            ? value.ToJsonString()
            : value.GetValue<string>();
    }
}
