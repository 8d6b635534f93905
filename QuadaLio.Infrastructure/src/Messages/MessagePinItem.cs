/*
 * JSON shape of a pinned message and the notification raised when a pin changes. PinnedMessageItem
 * binds snake_case keys. Its id-like and text fields go through FlexibleStringJsonConverter, and
 * its timestamps are typed values. MessagePinNotification has no JSON attributes. It carries the
 * event name, the target, a Pinned flag and an optional full PinnedMessageItem.
 */
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Groups;

namespace QuadaLio.Infrastructure.Messages;

/// <summary>
/// TargetId together with ChatType identifies the chat, while ConversationSeq keeps the message's
/// sequence as a string.
/// </summary>
public sealed class PinnedMessageItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = "";

    [JsonPropertyName("msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; set; } = "";

    [JsonPropertyName("chat_type")]
    public int ChatType { get; set; }

    [JsonPropertyName("target_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TargetId { get; set; } = "";

    [JsonPropertyName("conversation_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationId { get; set; } = "";

    [JsonPropertyName("from_uid")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string FromUserId { get; set; } = "";

    [JsonPropertyName("msg_type")]
    public int MessageType { get; set; }

    [JsonPropertyName("content_preview")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ContentPreview { get; set; } = "";

    /// <summary>
    /// SendTime stays a string, while PinnedAt and UpdatedAt parse as nullable DateTimeOffset and
    /// remain null when absent.
    /// </summary>
    [JsonPropertyName("send_time")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string SendTime { get; set; } = "";

    [JsonPropertyName("conversation_seq")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationSeq { get; set; } = "";

    [JsonPropertyName("pinned_at")]
    public System.DateTimeOffset? PinnedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public System.DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// Pin may be null, so readers rely on Pinned and MessageId when no full item is attached.
/// </summary>
public sealed class MessagePinNotification
{
    public string EventName { get; init; } = "";
    public string MessageId { get; init; } = "";
    public int ChatType { get; init; }
    public string TargetId { get; init; } = "";
    public bool Pinned { get; init; }
    public PinnedMessageItem? Pin { get; init; }
}
