/*
 * Reconciles red-packet state from realtime JSON messages and wallet detail objects so that stale
 * or out-of-order data never rolls state back. JSON paths parse both documents, compare the
 * positive integer "state_version" values and check the status transition with
 * AllowsStatusTransition. Where the remaining count would rise against an earlier reading of the
 * same total, they restore the earlier value with ClampRemaining. MergePersonal then keeps the
 * caller's claim flag and amount. The RedPacketItem methods apply the same status, count and claim
 * rules directly to the objects' properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuadaLio.Infrastructure.Realtime;

public static class RedPacketStateUpdatePolicy
{
    /// <summary>
    /// Accepts only a group-scene update whose ids and version are positive decimal strings, whose
    /// status is 1 to 4, and whose counts satisfy 0 &lt;= remaining &lt;= total.
    /// </summary>
    public static bool IsValidGroupUpdate(WalletRedPacketNotification state)
    {
        if (state.EventName != "wallet.red_packet.message.updated" ||
            state.SceneType != 2 ||
            !Positive(state.PacketId) || !Positive(state.MessageId) ||
            !Positive(state.TargetId) || !Positive(state.ConversationId) ||
            !Positive(state.StateVersion) ||
            state.Status is < 1 or > 4 || state.TotalCount <= 0 ||
            state.RemainingCount < 0) return false;
        return state.RemainingCount <= state.TotalCount;
    }

    /// <summary>
    /// Accepts 1 to 19 plain digits with no leading zero, sign or whitespace that fit in a long, so
    /// "0", "012", "-5" and "9999999999999999999" are all rejected.
    /// </summary>
    public static bool Positive(string value) =>
        value.Length is > 0 and <= 19 && value[0] != '0' &&
        long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture,
            out var number) && number > 0;
    public static string WithMessageVersion(string raw, string version)
    {
        // An unusable version leaves the message untouched; a non-object or unparsable body also
        // comes back unchanged.
        if (!Positive(version)) return raw;
        try
        {
            var body = JsonNode.Parse(raw) as JsonObject;
            // An equal or missing stored version is overwritten, but a newer stored version wins;
            // for example, stored 7 with version "5" returns raw.
            if (body is null || ReadVersion(body) > ParseVersion(version)) return raw;
            body["state_version"] = version;
            return body.ToJsonString();
        }
        catch (JsonException) { return raw; }
    }

    public static bool TryMerge(string currentRaw, string updateRaw, out string merged)
    {
        // On every false return the caller still gets the unchanged current text.
        merged = currentRaw;
        try
        {
            if (JsonNode.Parse(currentRaw) is not JsonObject current ||
                JsonNode.Parse(updateRaw) is not JsonObject update) return false;
            var packetId = Text(current, "packet_id");
            var updatePacketId = Text(update, "packet_id");
            if (packetId.Length == 0) return false;
            // An update without packet_id that holds only claim fields is personal. It is applied
            // regardless of version or status.
            if (updatePacketId.Length == 0 && update.Count > 0 &&
                update.All(item => item.Key is "has_claimed" or "is_claimed" or "claimed" or
                    "claim_status" or "my_claim_amount"))
            {
                foreach (var item in update)
                    current[item.Key] = item.Value?.DeepClone();
                // Passes a fresh parse of currentRaw as the previous state, because current has
                // already been overwritten by the loop above.
                MergePersonal(current, JsonNode.Parse(currentRaw)!.AsObject(), update);
                merged = current.ToJsonString();
                return true;
            }
            if (packetId != updatePacketId) return false;
            var previousVersion = ReadVersion(current);
            var incomingVersion = ReadVersion(update);
            var snapshotScene = Integer(current, "scene_type") == 2 ||
                Integer(update, "scene_type") == 2;
            // With equal versions, the update still counts as new if its effective status differs,
            // or if the remaining count dropped while the total stayed the same. For example,
            // version 5 with remaining 3 followed by version 5 with remaining 2 is applied.
            var ambiguousMismatch = incomingVersion == previousVersion && incomingVersion > 0 &&
                (EffectiveStatus(current) != EffectiveStatus(update) ||
                 Integer(current, "total_count") > 0 &&
                 Integer(current, "total_count") == Integer(update, "total_count") &&
                 current.ContainsKey("remaining_count") && update.ContainsKey("remaining_count") &&
                 Integer(update, "remaining_count") < Integer(current, "remaining_count"));
            // Fields are not applied when the stored version is positive and the update carries no
            // version in a group scene, carries an older version, or repeats the version without a
            // real change. With a stored version of 0, every update passes this test.
            var snapshotMismatch = previousVersion > 0 &&
                ((incomingVersion == 0 && snapshotScene) ||
                 incomingVersion > 0 && incomingVersion < previousVersion ||
                 incomingVersion == previousVersion && !ambiguousMismatch);
            // A state_version that is present but not a positive integer rejects the whole update
            // instead of being treated as unversioned.
            if (update.ContainsKey("state_version") && incomingVersion == 0) return false;
            snapshotMismatch |= update.ContainsKey("status") &&
                !AllowsStatusTransition(EffectiveStatus(current), EffectiveStatus(update));
            var previous = current.DeepClone().AsObject();
            if (!snapshotMismatch) foreach (var item in update)
                current[item.Key] = item.Value?.DeepClone();

            // Clamping and personal merging run even when the fields were not applied, so claim
            // data can still change the result.
            ClampRemaining(current, previous);
            MergePersonal(current, previous, update);
            merged = current.ToJsonString();
            // Reports true only when the serialized output differs from the input text.
            return !string.Equals(merged, currentRaw, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static bool ShouldKeepExisting(string currentRaw, string incomingRaw)
    {
        try
        {
            if (JsonNode.Parse(currentRaw) is not JsonObject current ||
                JsonNode.Parse(incomingRaw) is not JsonObject incoming ||
                Text(current, "packet_id") != Text(incoming, "packet_id")) return false;
            // Keeps the stored message when it has a higher version, or when moving to the
            // incoming effective status is not allowed. Two messages that both lack packet_id
            // count as the same packet.
            return ReadVersion(current) > ReadVersion(incoming) ||
                   !AllowsStatusTransition(
                       EffectiveStatus(current),
                       EffectiveStatus(incoming));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public static string MergeMessagePreservingPersonal(string currentRaw, string incomingRaw)
    {
        try
        {
            if (JsonNode.Parse(currentRaw) is not JsonObject current ||
                JsonNode.Parse(incomingRaw) is not JsonObject incoming ||
                Text(current, "packet_id") != Text(incoming, "packet_id")) return incomingRaw;

            // Chooses a base document, then applies the remaining-count clamp and the personal
            // claim data taken from the current message.
            var merged = (ShouldKeepExisting(currentRaw, incomingRaw) ? current : incoming)
                .DeepClone().AsObject();
            ClampRemaining(merged, current);
            MergePersonal(merged, current, incoming);
            return merged.ToJsonString();
        }
        catch (JsonException)
        {
            return incomingRaw;
        }
    }

    private static void MergePersonal(JsonObject target, JsonObject previous, JsonObject incoming)
    {
        // The claim flag only accumulates: if either side shows a claim, the result shows one.
        if (Claimed(previous) || Claimed(incoming)) target["has_claimed"] = true;
        var revertedAmount = Text(previous, "my_claim_amount");
        var incomingAmount = Text(incoming, "my_claim_amount");
        // A positive amount in the previous document takes priority over the incoming one.
        if (PositiveAmount(revertedAmount)) target["my_claim_amount"] = revertedAmount;
        else if (PositiveAmount(incomingAmount)) target["my_claim_amount"] = incomingAmount;
    }

    /// <summary>
    /// Text renders JSON booleans and numbers as their literal text, so true, 1, "true" and "1" all
    /// count as claimed.
    /// </summary>
    private static bool Claimed(JsonObject body) =>
        Text(body, "has_claimed") is "true" or "1" ||
        Text(body, "is_claimed") is "true" or "1" ||
        Text(body, "claimed") is "true" or "1" ||
        Text(body, "claim_status") == "1" ||
        PositiveAmount(Text(body, "my_claim_amount"));

    public static void PreservePersonalDetail(
        QuadaLio.Infrastructure.Wallet.RedPacketItem? current,
        QuadaLio.Infrastructure.Wallet.RedPacketItem incoming)
    {
        // Claim state is carried over only for the same packet id and is never cleared.
        if (current is not null && current.Id == incoming.Id)
        {
            if (current.HasClaimed || PositiveAmount(current.MyClaimAmount))
                incoming.HasClaimed = true;
            if (PositiveAmount(current.MyClaimAmount) && !PositiveAmount(incoming.MyClaimAmount))
                incoming.MyClaimAmount = current.MyClaimAmount;
        }

        // A packet that has been claimed can never be claimable again.
        if (incoming.HasClaimed || PositiveAmount(incoming.MyClaimAmount))
        {
            incoming.HasClaimed = true;
            incoming.CanClaim = false;
        }
    }

    public static void PreserveGlobalDetail(
        QuadaLio.Infrastructure.Wallet.RedPacketItem? current,
        QuadaLio.Infrastructure.Wallet.RedPacketItem incoming)
    {
        // Applies only when the id, scene and target all match; otherwise the incoming item is
        // left as it is.
        if (current is null || current.Id != incoming.Id ||
            current.SceneType != incoming.SceneType ||
            current.TargetId != incoming.TargetId) return;

        // Status 1 with a positive total and nothing remaining is treated as status 2 for the
        // transition check.
        var currentEffective = current.Status == 1 && current.TotalCount > 0 &&
            current.RemainingCount == 0 ? 2 : current.Status;
        var incomingEffective = incoming.Status == 1 && incoming.TotalCount > 0 &&
            incoming.RemainingCount == 0 ? 2 : incoming.Status;
        // A disallowed transition restores the old status but keeps the incoming counts.
        if (!AllowsStatusTransition(currentEffective, incomingEffective))
            incoming.Status = current.Status;
        // With the same total, the remaining count can only go down. For example, current 3 and
        // incoming 5 gives 3.
        if (current.TotalCount == incoming.TotalCount &&
            current.RemainingCount >= 0)
            incoming.RemainingCount = Math.Min(
                current.RemainingCount, incoming.RemainingCount);
        if (incoming.Status == 1 && incoming.RemainingCount == 0 &&
            incoming.TotalCount > 0) incoming.Status = 2;
        // CanClaim can only be turned off here, never on.
        incoming.CanClaim &= incoming.Status == 1 &&
            incoming.RemainingCount > 0 && !incoming.HasClaimed;
    }

    public static bool ApplyGroupDetailSnapshot(
        QuadaLio.Infrastructure.Wallet.RedPacketItem detail, string raw)
    {
        try
        {
            // The snapshot must have a positive version and match the detail on packet, target and
            // conversation ids, with both sides in scene type 2.
            if (JsonNode.Parse(raw) is not JsonObject body ||
                ReadVersion(body) == 0 ||
                detail.SceneType != 2 || Text(body, "packet_id") != detail.Id ||
                Text(body, "target_id") != detail.TargetId ||
                Text(body, "conversation_id") != detail.ConversationId ||
                Integer(body, "scene_type") != 2) return false;
            var status = Integer(body, "status");
            var total = Integer(body, "total_count");
            var remaining = Integer(body, "remaining_count");
            if (status is < 1 or > 4 || total <= 0 || remaining < 0 || remaining > total)
                return false;
            if (!AllowsStatusTransition(
                detail.Status == 1 && detail.TotalCount > 0 &&
                detail.RemainingCount == 0 ? 2 : detail.Status,
                status == 1 && remaining == 0 ? 2 : status)) return false;
            var currentTotal = detail.TotalCount;
            var currentRemaining = detail.RemainingCount;
            // Uses the same rule as ClampRemaining: when the totals are equal, the lower remaining
            // count wins.
            if (total == currentTotal && currentRemaining >= 0)
                remaining = Math.Min(remaining, currentRemaining);
            detail.TotalCount = total;
            detail.RemainingCount = remaining;
            detail.Status = status == 1 && remaining == 0 ? 2 : status;
            // The claim count never decreases. For example, total 10 with remaining 4 raises a
            // count of 5 to 6 but leaves 7 as it is.
            detail.ClaimCount = Math.Max(detail.ClaimCount, total - remaining);
            var amount = Text(body, "remaining_amount");
            if (amount.Length != 0) detail.RemainingAmount = amount;
            // Statuses 3 and 4 mark the detail as expired, and this flag is never cleared here.
            detail.IsExpired |= detail.Status is 3 or 4;
            detail.CanClaim &= detail.Status == 1 && remaining > 0 && !detail.HasClaimed;
            return true;
        }
        catch (JsonException) { return false; }
    }

    private static bool PositiveAmount(string amount) =>
        decimal.TryParse(amount, NumberStyles.Number, CultureInfo.InvariantCulture,
            out var value) && value > 0;
    /// <summary>
    /// If the total is unchanged and the merged remaining count rose above a valid earlier count,
    /// both the earlier count and the earlier remaining_amount are restored, and a missing amount
    /// is removed. For example, a previous 3 of 10 with a merged 5 goes back to 3.
    /// </summary>
    private static void ClampRemaining(JsonObject merged, JsonObject previous)
    {
        var oldTotal = Integer(previous, "total_count");
        var oldRemaining = Integer(previous, "remaining_count");
        if (oldTotal <= 0 || !previous.ContainsKey("remaining_count") ||
            oldTotal != Integer(merged, "total_count") || oldRemaining < 0 ||
            oldRemaining > oldTotal || Integer(merged, "remaining_count") <= oldRemaining) return;

        merged["remaining_count"] = oldRemaining;
        if (previous.TryGetPropertyValue("remaining_amount", out var amount))
            merged["remaining_amount"] = amount?.DeepClone();
        else merged.Remove("remaining_amount");
    }

    /// <summary>
    /// Yields 0 for anything that Positive rejects, so 0 means "no usable version" in every
    /// comparison.
    /// </summary>
    private static long ParseVersion(string value) =>
        Positive(value) ? long.Parse(value, CultureInfo.InvariantCulture) : 0;

    /// <summary>
    /// The status 2 substitution happens only when remaining_count is actually present, because a
    /// missing field would also read as 0.
    /// </summary>
    private static int EffectiveStatus(JsonObject body) =>
        Integer(body, "status") == 1 && Integer(body, "total_count") > 0 &&
        body.ContainsKey("remaining_count") && Integer(body, "remaining_count") == 0
            ? 2 : Integer(body, "status");

    /// <summary>
    /// The next status must be 1 to 4. Statuses 2 and 3 can only repeat, 4 can move only to 3 or 4,
    /// and any other previous value, including 0 or 1, can move anywhere.
    /// </summary>
    public static bool AllowsStatusTransition(int previous, int next) =>
        next is >= 1 and <= 4 && (previous switch
        {
            2 or 3 => next == previous,
            4 => next is 3 or 4,
            _ => true
        });

    private static long ReadVersion(JsonObject body) =>
        ParseVersion(Text(body, "state_version"));

    /// <summary>
    /// Missing, negative, fractional or non-numeric values all read as 0.
    /// </summary>
    private static int Integer(JsonObject body, string name) =>
        int.TryParse(Text(body, name), NumberStyles.None,
            CultureInfo.InvariantCulture, out var value) ? value : 0;

    private static string Text(JsonObject body, string name)
    {
        // String values come back unquoted, and other scalars come back as their JSON text.
        // Missing, null, object and array values give an empty string.
        return body[name] is not JsonValue value ? string.Empty :
            value.GetValueKind() == JsonValueKind.String ? value.GetValue<string>() :
                value.ToJsonString();
    }
}
