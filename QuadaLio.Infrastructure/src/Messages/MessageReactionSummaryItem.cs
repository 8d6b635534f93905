/*
 * Reaction data for messages. MessageReactionSummaryItem holds a message id, a list of
 * per-reaction counts and the current user's own reaction. MessageReactionNotification carries one
 * change, with an optional full summary. Count is a string read through
 * FlexibleStringJsonConverter, not a number.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Groups;

namespace QuadaLio.Infrastructure.Messages;

public sealed class MessageReactionCountItem
{
    [JsonPropertyName("reaction")]
    public string Reaction { get; init; } = "";

    [JsonPropertyName("count")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Count { get; init; } = "";

    /// <summary>
    /// No JsonPropertyName, so this property is not bound to a snake_case key like the two above.
    /// </summary>
    public string UserAvatarUrl { get; init; } = "";
}

public sealed class MessageReactionSummaryItem
{
    [JsonPropertyName("msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; init; } = "";

    /// <summary>
    /// Defaults to an empty array, so a missing "counts" key yields an empty list, not null.
    /// </summary>
    [JsonPropertyName("counts")]
    public IReadOnlyList<MessageReactionCountItem> Counts { get; init; } =
        System.Array.Empty<MessageReactionCountItem>();

    [JsonPropertyName("my_reaction")]
    public string MyReaction { get; init; } = "";
}

public sealed class MessageReactionNotification
{
    public string EventName { get; init; } = "";
    public int ChatType { get; init; }
    public string MessageId { get; init; } = "";
    public string TargetId { get; init; } = "";
    public MessageReactionSummaryItem? Summary { get; init; }
    public string UserId { get; init; } = "";
    public string UserAvatarUrl { get; init; } = "";
    public string Reaction { get; init; } = "";
}
