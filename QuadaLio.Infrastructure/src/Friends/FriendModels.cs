/*
 * Defines the data shapes that friend-list, tag, application and user-search responses are
 * deserialized into. The page types reuse the shared paged result and only add domain-named views
 * of its Items, plus a tag summary for the tagged-friends page. Both user types map snake_case
 * JSON names and send their text fields through the flexible string converter. Their display names
 * and account labels come from two static helpers on FriendListItem, which FriendSearchUser calls
 * as well.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Friends;

public sealed class FriendPage : PagedResult<FriendListItem>
{
    /// <summary>
    /// Returns the inherited Items list itself, so it always matches the page contents.
    /// </summary>
    public IReadOnlyList<FriendListItem> Friends => Items;
}

public sealed class FriendTagFriendsPage : PagedResult<FriendListItem>
{
    /// <summary>
    /// Starts as an empty summary, so callers can read Tag even when the response leaves it out.
    /// </summary>
    public FriendTagSummary Tag { get; init; } = new();
    public IReadOnlyList<FriendListItem> Friends => Items;
}

public sealed class FriendApplicationsPage : PagedResult<FriendApplicationItem>
{
    public IReadOnlyList<FriendApplicationItem> Applications => Items;
}

/// <summary>
/// A user found by search, not a friendship, so it has no remark and no relationship flags.
/// </summary>
public sealed class FriendSearchUser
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
    [JsonPropertyName("gender")]
    public int Gender { get; set; }
    [JsonPropertyName("status")]
    public int Status { get; set; }
    /// <summary>
    /// Nullable, so a missing timestamp stays null instead of becoming a default date.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Nickname, then username, then id; the first value that is not blank is used, trimmed.
    /// </summary>
    public string DisplayName => FriendListItem.FirstNonEmpty(Nickname, Username, Id);
    /// <summary>
    /// Compares against the user's own Id, because a search result has no separate friend id.
    /// </summary>
    public string AccountText => FriendListItem.BuildAccountText(Id, Username, Mobile);
}

/// <summary>
/// One friendship entry; Id, UserId and FriendId are separate fields, and the name and account
/// helpers use FriendId as the friend's identity.
/// </summary>
public sealed class FriendListItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;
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
    [JsonPropertyName("initial")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Initial { get; set; } = string.Empty;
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
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// Only the value 1 counts as online; 0 and every other value read as offline.
    /// </summary>
    public bool IsOnline => OnlineStatus == 1;
    /// <summary>
    /// A remark set by the user takes precedence over the friend's own names.
    /// </summary>
    public string DisplayName => FirstNonEmpty(Remark, Nickname, Username, FriendId);
    /// <summary>
    /// Uses FriendId rather than Id, so the label reflects the friend and not the entry.
    /// </summary>
    public string AccountText => BuildAccountText(FriendId, Username, Mobile);

    /// <summary>
    /// Blank or whitespace-only values are skipped; if all are blank the result is empty.
    /// </summary>
    internal static string FirstNonEmpty(params string[] values)
    {
        // Argument order is the priority order, so callers choose precedence by the order of their
        // arguments.
        foreach (var value in values)
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        return string.Empty;
    }

    /// <summary>
    /// Shows a username or mobile only when it differs from the id, so an id is never shown twice.
    /// </summary>
    internal static string BuildAccountText(string id, string username, string mobile)
    {
        // Trimmed here so that an id with stray spaces still matches the trimmed username or
        // mobile below.
        var normalizedId = string.IsNullOrWhiteSpace(id) ? string.Empty : id.Trim();
        // A leading '@' is removed before comparing, and one is added back on output: "@bob" stays
        // "@bob".
        var normalizedUsername = string.IsNullOrWhiteSpace(username)
            ? string.Empty
            : username.Trim().TrimStart('@');
        // The comparison ignores case, so with username "Bob" and id "bob" the username is skipped
        // and the mobile is tried next.
        if (!string.IsNullOrWhiteSpace(normalizedUsername)
            && !string.Equals(normalizedUsername, normalizedId, StringComparison.OrdinalIgnoreCase))
            return "@" + normalizedUsername;

        // Mobile is checked only when the username is empty or equals the id; with id "42",
        // username "42" and mobile "555" the result is "555".
        var normalizedMobile = string.IsNullOrWhiteSpace(mobile) ? string.Empty : mobile.Trim();
        if (!string.IsNullOrWhiteSpace(normalizedMobile)
            && !string.Equals(normalizedMobile, normalizedId, StringComparison.OrdinalIgnoreCase))
            return normalizedMobile;

        // Falls back to the id, even when empty, which gives just the label.
        return "ID：" + normalizedId;
    }
}
