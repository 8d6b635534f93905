using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Moments;

/// <summary>
/// Bodies of the /moments endpoints. Ids go through the flexible converter so numeric ids read as
/// strings; lists default to empty.
/// </summary>
public sealed class MomentImage
{
    /// <summary>
    /// Url may be null. Width and Height read as 0 when absent.
    /// </summary>
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
}

public sealed class MomentVideo
{
    /// <summary>
    /// Url and Cover may be null. The numeric fields read as 0 when absent.
    /// </summary>
    [JsonPropertyName("url")] public string? Url { get; set; }
    [JsonPropertyName("cover")] public string? Cover { get; set; }
    [JsonPropertyName("width")] public int Width { get; set; }
    [JsonPropertyName("height")] public int Height { get; set; }
    [JsonPropertyName("duration")] public int Duration { get; set; }
}

public sealed class MomentComment
{
    /// <summary>
    /// Ids are never null. An absent id reads as an empty string.
    /// </summary>
    [JsonPropertyName("comment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string CommentId { get; set; } = string.Empty;
    [JsonPropertyName("moment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
    /// <summary>
    /// Empty rather than null when the member is absent, so test with IsNullOrEmpty and not against
    /// null.
    /// </summary>
    [JsonPropertyName("reply_user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string ReplyUserId { get; set; } = string.Empty;
    [JsonPropertyName("reply_nickname")] public string ReplyNickname { get; set; } = string.Empty;
    /// <summary>
    /// An absent timestamp keeps DateTimeOffset's default value.
    /// </summary>
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}

public sealed class MomentLikeUser
{
    [JsonPropertyName("user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
}

public sealed class MomentItem
{
    [JsonPropertyName("moment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string? Nickname { get; set; }
    [JsonPropertyName("avatar")] public string? Avatar { get; set; }
    /// <summary>One of MomentContentTypes.</summary>
    [JsonPropertyName("content_type")] public int ContentType { get; set; }
    [JsonPropertyName("text")] public string? Text { get; set; }
    /// <summary>
    /// Unlike the page lists, Images and CommentPreview may be null when the server omits them.
    /// </summary>
    [JsonPropertyName("images")] public List<MomentImage>? Images { get; set; }
    [JsonPropertyName("video")] public MomentVideo? Video { get; set; }
    /// <summary>One of MomentVisibilityTypes.</summary>
    [JsonPropertyName("visibility")] public int Visibility { get; set; }
    [JsonPropertyName("is_liked")] public bool IsLiked { get; set; }
    /// <summary>
    /// Counts are long, while MomentUnreadCountResult uses int.
    /// </summary>
    [JsonPropertyName("like_count")] public long LikeCount { get; set; }
    [JsonPropertyName("comment_count")] public long CommentCount { get; set; }
    [JsonPropertyName("comment_preview")] public List<MomentComment>? CommentPreview { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset UpdatedAt { get; set; }
}

public sealed class MomentNotificationItem
{
    [JsonPropertyName("notification_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NotificationId { get; set; } = string.Empty;
    [JsonPropertyName("moment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MomentId { get; set; } = string.Empty;
    [JsonPropertyName("from_user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FromUserId { get; set; } = string.Empty;
    [JsonPropertyName("from_nickname")] public string? FromNickname { get; set; }
    [JsonPropertyName("from_avatar")] public string? FromAvatar { get; set; }
    /// <summary>One of MomentInteractionTypes.</summary>
    [JsonPropertyName("interaction_type")] public int InteractionType { get; set; }
    [JsonPropertyName("comment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string CommentId { get; set; } = string.Empty;
    [JsonPropertyName("content")] public string? Content { get; set; }
    [JsonPropertyName("is_read")] public bool IsRead { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset CreatedAt { get; set; }
}

/// <summary>Cursor pages: NextCursor is sent back to read the next page while HasMore holds.</summary>
public sealed class MomentFeedPage
{
    /// <summary>
    /// Lists default to empty, so an omitted "list" reads as no items rather than null.
    /// </summary>
    [JsonPropertyName("list")] public List<MomentItem> List { get; set; } = [];
    /// <summary>
    /// Numeric cursors read as strings. An empty cursor is the default when the server sends none.
    /// </summary>
    [JsonPropertyName("next_cursor")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NextCursor { get; set; } = string.Empty;
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

public sealed class MomentDetailPayload
{
    /// <summary>
    /// Null when the response carries no "moment".
    /// </summary>
    [JsonPropertyName("moment")] public MomentItem? Moment { get; set; }
    [JsonPropertyName("likes")] public List<MomentLikeUser> Likes { get; set; } = [];
    [JsonPropertyName("comments")] public List<MomentComment> Comments { get; set; } = [];
}

public sealed class MomentCommentPage
{
    [JsonPropertyName("list")] public List<MomentComment> List { get; set; } = [];
    /// <summary>
    /// This page has no cursor, only a has_more flag.
    /// </summary>
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

/// <summary>Likes (type 1) fill Likes; comments (type 2) fill Comments.</summary>
public sealed class MomentInteractionPage
{
    [JsonPropertyName("likes")] public List<MomentLikeUser> Likes { get; set; } = [];
    [JsonPropertyName("comments")] public List<MomentComment> Comments { get; set; } = [];
    [JsonPropertyName("next_cursor")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NextCursor { get; set; } = string.Empty;
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

public sealed class MomentNotificationPage
{
    [JsonPropertyName("list")] public List<MomentNotificationItem> List { get; set; } = [];
    [JsonPropertyName("next_cursor")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NextCursor { get; set; } = string.Empty;
    [JsonPropertyName("has_more")] public bool HasMore { get; set; }
}

public sealed class CreateMomentRequest
{
    /// <summary>
    /// New moments default to text content and public visibility; the other fields start empty.
    /// </summary>
    [JsonPropertyName("content_type")] public int ContentType { get; set; } = MomentContentTypes.Text;
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
    [JsonPropertyName("images")] public List<MomentImage> Images { get; set; } = [];
    [JsonPropertyName("video")] public MomentVideo? Video { get; set; }
    [JsonPropertyName("visibility")] public int Visibility { get; set; } = MomentVisibilityTypes.Public;
    /// <summary>Users shown (Partial) or hidden from (ExcludeSome), by visibility.</summary>
    [JsonPropertyName("user_ids")] public List<string> UserIds { get; set; } = [];
}

public sealed class MomentCreateResult
{
    [JsonPropertyName("moment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MomentId { get; set; } = string.Empty;
}

public sealed class MomentLikeResult
{
    [JsonPropertyName("liked")] public bool Liked { get; set; }
}

public sealed class CommentMomentRequest
{
    [JsonPropertyName("content")] public string Content { get; set; } = string.Empty;
    /// <summary>
    /// Sent as an empty string when left unset.
    /// </summary>
    [JsonPropertyName("reply_user_id")] public string ReplyUserId { get; set; } = string.Empty;
}

public sealed class MomentCommentResult
{
    [JsonPropertyName("comment_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string CommentId { get; set; } = string.Empty;
}

public sealed class MomentUnreadCountResult
{
    /// <summary>
    /// Reads as 0 when absent.
    /// </summary>
    [JsonPropertyName("unread_count")] public int UnreadCount { get; set; }
}
