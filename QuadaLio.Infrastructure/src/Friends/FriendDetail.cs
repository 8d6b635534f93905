/*
 * Models friend data received as JSON: one friend's full profile, and a friend application with
 * summaries of its sender and recipient. Every text field is read through the shared
 * FlexibleStringJsonConverter instead of the default string handling. A key missing from the
 * payload leaves its string empty and its nested object or list already allocated, so readers
 * seldom need null checks. Display names come from FriendListItem.FirstNonEmpty over a fixed order
 * of candidate fields.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Friends;

public sealed class FriendDetail
{
    /// <summary>
    /// FriendId is the final candidate passed for DisplayName, after remark, nickname and username.
    /// </summary>
    [JsonPropertyName("friend_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string FriendId { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("remark")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Remark { get; set; } = string.Empty;

    [JsonPropertyName("avatar")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("mobile")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Mobile { get; set; } = string.Empty;

    [JsonPropertyName("bio")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Bio { get; set; } = string.Empty;

    /// <summary>
    /// These numeric codes stay 0 when their key is absent; of them, only OnlineStatus is
    /// interpreted here, through IsOnline.
    /// </summary>
    [JsonPropertyName("gender")]
    public int Gender { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("is_black")]
    public bool IsBlack { get; set; }

    [JsonPropertyName("is_muted")]
    public bool IsMuted { get; set; }

    [JsonPropertyName("is_pinned")]
    public bool IsPinned { get; set; }

    [JsonPropertyName("online_status")]
    public int OnlineStatus { get; set; }

    /// <summary>
    /// Stays null when the key is absent or the payload sends null.
    /// </summary>
    [JsonPropertyName("offline_at")]
    public DateTimeOffset? OfflineAt { get; set; }

    /// <summary>
    /// Starts as an empty list so Tags can be iterated when the key is omitted, though an explicit
    /// JSON null would still replace it with null.
    /// </summary>
    [JsonPropertyName("tags")]
    public List<FriendTagItem> Tags { get; set; } = new();

    [JsonPropertyName("last_login_ip")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string LastLoginIp { get; set; } = string.Empty;

    [JsonPropertyName("last_login_region")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string LastLoginRegion { get; set; } = string.Empty;

    /// <summary>
    /// Only the exact value 1 counts as online; 0, 2 or any other code reads as offline.
    /// </summary>
    public bool IsOnline => OnlineStatus == 1;

    /// <summary>
    /// The candidates are passed as Remark, then Nickname, Username and FriendId.
    /// </summary>
    public string DisplayName => FriendListItem.FirstNonEmpty(Remark, Nickname, Username, FriendId);
}

/// <summary>
/// FromUser and ToUser start as empty objects, so their DisplayName can be read even when the
/// payload omits them.
/// </summary>
public sealed class FriendApplicationItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("from_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string FromUserId { get; set; } = string.Empty;

    [JsonPropertyName("to_user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ToUserId { get; set; } = string.Empty;

    [JsonPropertyName("message")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Message { get; set; } = string.Empty;

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    [JsonPropertyName("from_user")]
    public FriendApplicationUser FromUser { get; set; } = new();

    [JsonPropertyName("to_user")]
    public FriendApplicationUser ToUser { get; set; } = new();

    /// <summary>
    /// Without a JsonPropertyName it binds to none of the payload's snake_case keys and defaults to
    /// false.
    /// </summary>
    public bool IsIncoming { get; set; }
}

/// <summary>
/// Has no remark field, so its DisplayName candidates are only Nickname, Username and Id.
/// </summary>
public sealed class FriendApplicationUser
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("username")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Username { get; set; } = string.Empty;

    [JsonPropertyName("nickname")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("avatar")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("mobile")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Mobile { get; set; } = string.Empty;

    [JsonPropertyName("bio")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Bio { get; set; } = string.Empty;

    public string DisplayName => FriendListItem.FirstNonEmpty(Nickname, Username, Id);
}
