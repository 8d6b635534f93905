using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Moments;

/// <summary>
/// One moment as listed in feeds: author, text, media, visibility (MomentVisibilityTypes), counts,
/// whether the current user liked it and a few preview comments.
/// </summary>
public sealed class MomentItem
{
    [JsonPropertyName("moment_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("user_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
    [JsonPropertyName("content_type")] public int ContentType { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("images")] public List<MomentImage>? Images { get; set; }
    [JsonPropertyName("video")] public MomentVideo? Video { get; set; }
    [JsonPropertyName("visibility")] public int Visibility { get; set; }
    [JsonPropertyName("like_count")] public long LikeCount { get; set; }
    [JsonPropertyName("comment_count")] public long CommentCount { get; set; }
    [JsonPropertyName("is_liked")] public bool IsLiked { get; set; }
    [JsonPropertyName("comment_preview")] public List<MomentComment>? CommentPreview { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class MomentImage
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
}

/// <summary>
/// Duration is in seconds.
/// </summary>
public sealed class MomentVideo
{
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("duration")] public int Duration { get; set; }
}

/// <summary>
/// ReplyUserId is "0" or empty when the comment answers nobody in particular.
/// </summary>
public sealed class MomentComment
{
    [JsonPropertyName("comment_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string CommentId { get; set; } = string.Empty;
    [JsonPropertyName("moment_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("user_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("reply_user_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string ReplyUserId { get; set; } = string.Empty;
    [JsonPropertyName("reply_nickname")] public string ReplyNickname { get; set; } = string.Empty;
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}

public sealed class MomentLikeUser
{
    [JsonPropertyName("user_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>
/// InteractionType follows MomentInteractionTypes (1 like, 2 comment).
/// </summary>
public sealed class MomentNotificationItem
{
    [JsonPropertyName("notification_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string NotificationId { get; set; } = string.Empty;
    [JsonPropertyName("moment_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("comment_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string CommentId { get; set; } = string.Empty;
    [JsonPropertyName("from_user_id")][JsonConverter(typeof(MomentIdJsonConverter))] public string FromUserId { get; set; } = string.Empty;
    [JsonPropertyName("from_nickname")] public string? FromNickname { get; set; }
    [JsonPropertyName("from_avatar")] public string? FromAvatar { get; set; }
    [JsonPropertyName("interaction_type")] public int InteractionType { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("is_read")] public bool IsRead { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>
/// Ids may arrive as numbers; they are kept as text.
/// </summary>
internal sealed class MomentIdJsonConverter : JsonConverter<string>
{
    public override string Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        if (reader.TokenType == System.Text.Json.JsonTokenType.Null)
        {
            return string.Empty;
        }

        if (reader.TokenType == System.Text.Json.JsonTokenType.String)
        {
            return reader.GetString() ?? string.Empty;
        }

        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        return document.RootElement.GetRawText();
    }

    public override void Write(System.Text.Json.Utf8JsonWriter writer, string value, System.Text.Json.JsonSerializerOptions options)
        => writer.WriteStringValue(value);
}
