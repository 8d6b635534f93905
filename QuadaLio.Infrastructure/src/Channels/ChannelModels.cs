/*
 * Defines channel data records: a post with its author, revoke and comment state, a greeting, and
 * comment summaries collected into a count list. ChannelPost also works out a display string from
 * its JSON Content.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Channels;

public sealed record ChannelPost
{
    public string Id { get; init; } = "";
    public string ChannelId { get; init; } = "";
    /// <summary>
    /// Sequence, operator, version and counter values are strings that default to "0".
    /// </summary>
    public string PostSeq { get; init; } = "0";
    public string AuthorId { get; init; } = "";
    public string AuthorNickname { get; init; } = "";
    public string AuthorAvatar { get; init; } = "";
    public int AuthorRole { get; init; }
    public bool IsRevoke { get; init; }
    public string OperatorUid { get; init; } = "0";
    public string OperatorNickname { get; init; } = "";
    public string ClientMsgId { get; init; } = "";
    public int MsgType { get; init; }
    public string Content { get; init; } = "";
    public string Version { get; init; } = "0";
    public bool Deleted { get; init; }
    public string CreatedAt { get; init; } = "";
    public string UpdatedAt { get; init; } = "";
    public bool CommentsEnabled { get; init; }
    public string CommentCount { get; init; } = "0";
    public string DiscussionId { get; init; } = "0";

    /// <summary>
    /// Text is computed from Content and left out of JSON serialization.
    /// </summary>
    [JsonIgnore]
    public string Text
    {
        get
        {
            // A deleted or revoked post shows nothing, even when Content still holds data.
            if (Deleted || IsRevoke || string.IsNullOrEmpty(Content)) return "";

            // Content must be valid JSON, or Deserialize throws.
            JsonElement root = JsonSerializer.Deserialize<JsonElement>(Content);
            if (root.TryGetProperty("text", out JsonElement text) && text.ValueKind == JsonValueKind.String)
                return text.GetString() ?? "";

            // If there is no string "text" property, MsgType picks a fixed label: 4 gives the
            // voice label, and an unlisted value such as 1 gives the generic one.
            return MsgType switch
            {
                3 => "[图片]",
                4 => "[语音]",
                5 => "[视频]",
                6 => "[文件]",
                _ => "[消息]",
            };
        }
    }
}

public sealed record ChannelGreeting(
    string Id,
    string AuthorId,
    string AuthorNickname,
    string AuthorAvatar,
    string Content,
    string CreatedAt);

public sealed record ChannelCommentSummary(
    string PostSeq,
    string DiscussionId,
    string CommentCount,
    bool CommentsEnabled);

public sealed record ChannelCommentCounts(ChannelCommentSummary[] List);
