/*
 * Holds the signed-in user's profile as the user endpoints return it. Text fields go through
 * FlexibleStringJsonConverter, so numbers, booleans, nested values or null in the JSON still land
 * as strings, with null becoming empty. Integer and boolean settings bind directly, and the
 * timestamps are nullable so a missing value stays null instead of becoming a default date.
 */
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Users;

public sealed class CurrentUserProfile
{
    /// <summary>
    /// An id sent as a JSON number such as 1234 is read as "1234".
    /// </summary>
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

    [JsonPropertyName("pretty_number")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string PrettyNumber { get; set; } = string.Empty;

    [JsonPropertyName("mobile")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Mobile { get; set; } = string.Empty;

    [JsonPropertyName("bio")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Bio { get; set; } = string.Empty;

    /// <summary>
    /// Gender and Status keep the server's raw integer codes; no mapping happens here.
    /// </summary>
    [JsonPropertyName("gender")]
    public int Gender { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("ban_reason")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string BanReason { get; set; } = string.Empty;

    /// <summary>
    /// These privacy switches read as false when the key is absent.
    /// </summary>
    [JsonPropertyName("add_friend_requires_verification")]
    public bool AddFriendRequiresVerification { get; set; }

    [JsonPropertyName("allow_search_by_others")]
    public bool AllowSearchByOthers { get; set; }

    [JsonPropertyName("allow_add_by_qr_code")]
    public bool AllowAddByQrCode { get; set; }

    [JsonPropertyName("allow_add_by_user_id")]
    public bool AllowAddByUserId { get; set; }

    [JsonPropertyName("allow_add_by_username")]
    public bool AllowAddByUsername { get; set; }

    /// <summary>
    /// Reads as zero when absent, and the value is stored as sent with no range check.
    /// </summary>
    [JsonPropertyName("auto_terminate_session_keep_days")]
    public int AutoTerminateSessionKeepDays { get; set; }

    [JsonPropertyName("last_login_ip")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string LastLoginIp { get; set; } = string.Empty;

    [JsonPropertyName("last_login_region")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string LastLoginRegion { get; set; } = string.Empty;

    /// <summary>
    /// Null when the server omits the timestamp or sends null.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}
