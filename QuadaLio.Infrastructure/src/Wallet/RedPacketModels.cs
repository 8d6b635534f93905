/*
 * Defines the JSON shapes of wallet transfers, red packets, packet claims and a paged list of
 * claims, mapping snake_case wire names to properties. Every string property, amounts included, is
 * read through FlexibleStringJsonConverter, while scene, status, type and count fields are plain
 * ints and timestamps are nullable DateTimeOffset values. RedPacketItem and RedPacketClaimItem can
 * each embed a WalletUserProfile for the sender or receiver. System.Text.Json sets only the
 * properties present in the payload, so an absent field keeps its initializer: an empty string,
 * zero, false, null, or "0.00" for a claim amount.
 */
using QuadaLio.Infrastructure.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Wallet;

/// <summary>
/// One transfer record between two users. Amount is held as a string, so any arithmetic or
/// comparison on it needs the caller to parse it first.
/// </summary>
public sealed class WalletTransferItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("transfer_no")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TransferNo { get; set; } = string.Empty;

    [JsonPropertyName("client_request_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ClientRequestId { get; set; } = string.Empty;

    /// <summary>
    /// Unlike the string fields, SceneType and Status carry no converter attribute, and an absent
    /// value reads as 0.
    /// </summary>
    [JsonPropertyName("scene_type")]
    public int SceneType { get; set; }

    [JsonPropertyName("from_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string FromUserId { get; set; } = string.Empty;

    [JsonPropertyName("to_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ToUserId { get; set; } = string.Empty;

    [JsonPropertyName("target_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TargetId { get; set; } = string.Empty;

    [JsonPropertyName("conversation_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationId { get; set; } = string.Empty;

    [JsonPropertyName("message_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Amount { get; set; } = string.Empty;

    [JsonPropertyName("remark")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Remark { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    /// <summary>
    /// The timestamps are nullable, so a missing or null value gives null rather than
    /// DateTimeOffset.MinValue.
    /// </summary>
    [JsonPropertyName("completed_at")]
    public DateTimeOffset? CompletedAt { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// The user fields embedded in packets and claims, where an absent field keeps its empty-string
/// initializer.
/// </summary>
public sealed class WalletUserProfile
{
    [JsonPropertyName("user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("avatar")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;
}

/// <summary>
/// A red packet with its totals and remaining balance. TotalAmount, RemainingAmount and
/// MyClaimAmount are strings while the counts are ints, so amounts must be parsed before they can
/// be compared or summed.
/// </summary>
public sealed class RedPacketItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("packet_no")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string PacketNo { get; set; } = string.Empty;

    [JsonPropertyName("client_request_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ClientRequestId { get; set; } = string.Empty;

    [JsonPropertyName("sender_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string SenderUserId { get; set; } = string.Empty;

    [JsonPropertyName("scene_type")]
    public int SceneType { get; set; }

    [JsonPropertyName("target_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TargetId { get; set; } = string.Empty;

    [JsonPropertyName("conversation_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationId { get; set; } = string.Empty;

    [JsonPropertyName("message_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; set; } = string.Empty;

    [JsonPropertyName("packet_type")]
    public int PacketType { get; set; }

    [JsonPropertyName("total_amount")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TotalAmount { get; set; } = string.Empty;

    [JsonPropertyName("remaining_amount")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RemainingAmount { get; set; } = string.Empty;

    /// <summary>
    /// TotalCount and RemainingCount are independent ints, and nothing here keeps RemainingCount
    /// within TotalCount.
    /// </summary>
    [JsonPropertyName("total_count")]
    public int TotalCount { get; set; }

    [JsonPropertyName("remaining_count")]
    public int RemainingCount { get; set; }

    [JsonPropertyName("greeting")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Greeting { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("expire_at")]
    public DateTimeOffset? ExpireAt { get; set; }

    [JsonPropertyName("refunded_at")]
    public DateTimeOffset? RefundedAt { get; set; }

    /// <summary>
    /// Sender is null when the payload has no sender object.
    /// </summary>
    [JsonPropertyName("sender")]
    public WalletUserProfile? Sender { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// These flags default to false when absent, so a missing can_claim reads the same as an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("can_claim")]
    public bool CanClaim { get; set; }

    [JsonPropertyName("has_claimed")]
    public bool HasClaimed { get; set; }

    [JsonPropertyName("my_claim_amount")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MyClaimAmount { get; set; } = string.Empty;

    [JsonPropertyName("claim_count")]
    public int ClaimCount { get; set; }

    [JsonPropertyName("is_expired")]
    public bool IsExpired { get; set; }

    [JsonPropertyName("status_text")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string StatusText { get; set; } = string.Empty;
}

/// <summary>
/// One claim on a packet. Amount starts as "0.00" rather than empty, so a claim with no amount
/// field still holds parseable text, unlike the amount fields of the other models.
/// </summary>
public sealed class RedPacketClaimItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("red_packet_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RedPacketId { get; set; } = string.Empty;

    [JsonPropertyName("receiver_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ReceiverUserId { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Amount { get; set; } = "0.00";

    [JsonPropertyName("is_best_luck")]
    public bool IsBestLuck { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    /// <summary>
    /// The receiver's nickname and avatar appear both flat here and inside Receiver. Each is filled
    /// from its own JSON field, and nothing here makes them match.
    /// </summary>
    [JsonPropertyName("receiver_nickname")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ReceiverNickname { get; set; } = string.Empty;

    [JsonPropertyName("receiver_avatar")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ReceiverAvatar { get; set; } = string.Empty;

    [JsonPropertyName("receiver")]
    public WalletUserProfile? Receiver { get; set; }

    [JsonPropertyName("is_mine")]
    public bool IsMine { get; set; }

    [JsonPropertyName("display_text")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string DisplayText { get; set; } = string.Empty;
}

/// <summary>
/// Claims is a read-only alias of the base class's Items, so both names expose the same list.
/// </summary>
public sealed class RedPacketClaimsPage : PagedResult<RedPacketClaimItem>
{
    public IReadOnlyList<RedPacketClaimItem> Claims => Items;
}
