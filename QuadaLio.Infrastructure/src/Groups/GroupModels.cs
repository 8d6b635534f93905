/*
 * Describes group data as received from JSON: paged group and member lists, one group's details
 * and settings flags, join outcomes, one user's membership and mute status, and QR code data.
 * Nearly every string property goes through FlexibleStringJsonConverter, so ids or counts sent as
 * numbers, booleans or null still deserialize into non-null strings.
 * Utf8JsonReaderExtensions.GetRawString supplies the text for number, object and array tokens. The
 * read-only properties marked JsonIgnore derive their values from the deserialized fields and are
 * recomputed on every read rather than stored.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Groups;

/// <summary>
/// Groups is an alias for the inherited Items, not a separate list.
/// </summary>
public sealed class GroupPage : PagedResult<GroupListItem>
{
    public IReadOnlyList<GroupListItem> Groups => Items;
}

/// <summary>
/// Members is the same list as the inherited Items, in the same way that Groups is for GroupPage.
/// </summary>
public sealed class GroupMemberPage : PagedResult<GroupMemberItem>
{
    public IReadOnlyList<GroupMemberItem> Members => Items;
}

/// <summary>
/// The int, bool and DateTimeOffset properties carry no converter, so any token other than their
/// own type is left to whatever JsonSerializerOptions the caller passes. Flags missing from the
/// response keep their C# default of false, and numbers keep 0.
/// </summary>
public sealed class GroupListItem
{
    /// <summary>
    /// Through the converter, an id sent as 1024 or as "1024" becomes "1024" either way, and a null
    /// id becomes an empty string rather than null.
    /// </summary>
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("owner_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string OwnerId { get; set; } = string.Empty;

    [JsonPropertyName("avatar"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("description"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("notice"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Notice { get; set; } = string.Empty;

    [JsonPropertyName("member_limit")]
    public int MemberLimit { get; set; }

    [JsonPropertyName("group_type")]
    public int GroupType { get; set; }

    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("group_type_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string GroupTypeLabel { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public int Role { get; set; }

    [JsonPropertyName("my_role")]
    public int MyRole { get; set; }

    [JsonPropertyName("role_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RoleLabel { get; set; } = string.Empty;

    [JsonPropertyName("my_role_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MyRoleLabel { get; set; } = string.Empty;

    [JsonPropertyName("is_muted")]
    public bool IsMuted { get; set; }

    [JsonPropertyName("is_pinned")]
    public bool IsPinned { get; set; }

    [JsonPropertyName("is_member")]
    public bool IsMember { get; set; }

    [JsonPropertyName("can_apply")]
    public bool CanApply { get; set; }

    [JsonPropertyName("join_requires_approval")]
    public bool JoinRequiresApproval { get; set; }

    /// <summary>
    /// This defaults to true when the field is absent from the response, unlike the other flags,
    /// which default to false.
    /// </summary>
    [JsonPropertyName("allow_member_revoke")]
    public bool AllowMemberRevoke { get; set; } = true;

    [JsonPropertyName("all_muted")]
    public bool AllMuted { get; set; }

    [JsonPropertyName("message_rate_limit")]
    public int MessageRateLimit { get; set; }

    [JsonPropertyName("forbid_links")]
    public bool ForbidLinks { get; set; }

    [JsonPropertyName("screenshot_notice_enabled")]
    public bool ScreenshotNoticeEnabled { get; set; }

    [JsonPropertyName("allow_member_invite")]
    public bool AllowMemberInvite { get; set; }

    [JsonPropertyName("forbid_member_add_friend")]
    public bool ForbidMemberAddFriend { get; set; }

    [JsonPropertyName("show_member_count")]
    public bool ShowMemberCount { get; set; }

    [JsonPropertyName("enable_group_qr_code")]
    public bool EnableGroupQRCode { get; set; }

    [JsonPropertyName("new_member_history_enabled")]
    public bool NewMemberHistoryEnabled { get; set; }

    [JsonPropertyName("group_owner_admin_remove_tip_hidden_enabled")]
    public bool GroupOwnerAdminRemoveTipHiddenEnabled { get; set; }

    [JsonPropertyName("group_owner_admin_send_mute_tip_hidden_enabled")]
    public bool GroupOwnerAdminSendMuteTipHiddenEnabled { get; set; }

    /// <summary>
    /// This also defaults to true when the field is absent.
    /// </summary>
    [JsonPropertyName("group_owner_admin_invite_tip_enabled")]
    public bool GroupOwnerAdminInviteTipEnabled { get; set; } = true;

    /// <summary>
    /// Null both when the field is absent and when it is JSON null, so callers cannot tell those
    /// two cases apart.
    /// </summary>
    [JsonPropertyName("my_send_muted_until")]
    public DateTimeOffset? MySendMutedUntil { get; set; }

    /// <summary>
    /// Tied to OwnerId: a response without an owner id is treated as lacking management settings.
    /// </summary>
    [JsonIgnore]
    public bool HasManagementSettings => !string.IsNullOrWhiteSpace(OwnerId);

    /// <summary>
    /// This is the only string here without the flexible converter: a JSON number or boolean here
    /// fails deserialization, and null stays null.
    /// </summary>
    [JsonPropertyName("my_nickname")]
    public string? MyNickname { get; set; }

    [JsonPropertyName("my_send_mute_reason"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MySendMuteReason { get; set; } = string.Empty;

    [JsonPropertyName("apply_blocked_reason"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ApplyBlockedReason { get; set; } = string.Empty;

    /// <summary>
    /// Kept as a string through the flexible converter, so both 12 and "12" arrive as "12", and
    /// null arrives as "".
    /// </summary>
    [JsonPropertyName("member_count"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MemberCount { get; set; } = string.Empty;

    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// The empty array default applies only when the field is absent; an explicit JSON null sets
    /// the property to null, because the list type has no converter that handles null.
    /// </summary>
    [JsonPropertyName("preview_members")]
    public IReadOnlyList<GroupPreviewMemberItem> PreviewMembers { get; set; } = Array.Empty<GroupPreviewMemberItem>();
}

/// <summary>
/// Status here is a string, unlike the int Status on GroupListItem, so a numeric status such as 2
/// arrives as "2".
/// </summary>
public sealed class JoinGroupResult
{
    [JsonPropertyName("joined")]
    public bool Joined { get; set; }

    [JsonPropertyName("requires_approval")]
    public bool RequiresApproval { get; set; }

    [JsonPropertyName("group_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("application_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ApplicationId { get; set; } = string.Empty;

    [JsonPropertyName("status"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Status { get; set; } = string.Empty;

    [JsonPropertyName("message"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// A shorter member record than GroupMemberItem, without the group id or mute fields, used for the
/// entries of GroupListItem.PreviewMembers.
/// </summary>
public sealed class GroupPreviewMemberItem
{
    [JsonPropertyName("user_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("nickname"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("avatar"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public int Role { get; set; }

    [JsonPropertyName("role_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RoleLabel { get; set; } = string.Empty;

    [JsonPropertyName("joined_at")]
    public DateTimeOffset? JoinedAt { get; set; }
}

/// <summary>
/// Unlike GroupMemberStatus, this record has no boolean mute flag, so only SendMutedUntil and
/// SendMuteReason describe a mute.
/// </summary>
public sealed class GroupMemberItem
{
    [JsonPropertyName("id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("group_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("user_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("nickname"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Nickname { get; set; } = string.Empty;

    [JsonPropertyName("avatar"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("role")]
    public int Role { get; set; }

    [JsonPropertyName("role_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RoleLabel { get; set; } = string.Empty;

    [JsonPropertyName("joined_at")]
    public DateTimeOffset? JoinedAt { get; set; }

    [JsonPropertyName("send_muted_until")]
    public DateTimeOffset? SendMutedUntil { get; set; }

    [JsonPropertyName("send_mute_reason"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string SendMuteReason { get; set; } = string.Empty;
}

/// <summary>
/// Describes one user's standing in a group; the two JsonIgnore properties below combine the mute
/// flag and the end time into a single answer for callers.
/// </summary>
public sealed class GroupMemberStatus
{
    [JsonPropertyName("user_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("is_member")]
    public bool IsMember { get; set; }

    [JsonPropertyName("is_admin")]
    public bool IsAdmin { get; set; }

    [JsonPropertyName("is_owner")]
    public bool IsOwner { get; set; }

    [JsonPropertyName("role")]
    public int Role { get; set; }

    [JsonPropertyName("role_label"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RoleLabel { get; set; } = string.Empty;

    [JsonPropertyName("is_send_muted")]
    public bool IsSendMuted { get; set; }

    [JsonPropertyName("send_muted_until")]
    public DateTimeOffset? SendMutedUntil { get; set; }

    [JsonPropertyName("send_mute_reason"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string SendMuteReason { get; set; } = string.Empty;

    /// <summary>
    /// True when the server flag is set, or when an end time is later than now. Example:
    /// IsSendMuted false with SendMutedUntil ten minutes ahead gives true, while the same time ten
    /// minutes ago gives false. DateTimeOffset compares instants, so the local conversion does not
    /// change the outcome. Because the property reads the clock, its result can change between
    /// reads.
    /// </summary>
    [JsonIgnore]
    public bool IsSendMutedActive =>
        IsSendMuted ||
        (SendMutedUntil is { } mutedUntil && mutedUntil.ToLocalTime() > DateTimeOffset.Now);

    /// <summary>
    /// A mute with no end time is given an end 100 years from now, so callers always get a date
    /// while muted and null otherwise.
    /// </summary>
    [JsonIgnore]
    public DateTimeOffset? EffectiveSendMutedUntil =>
        IsSendMutedActive
            ? SendMutedUntil ?? DateTimeOffset.Now.AddYears(100)
            : null;
}

/// <summary>
/// QrToken and QrContent are separate fields kept exactly as sent; ExpiresAt is null when the
/// response has no expiry.
/// </summary>
public sealed class GroupQrCodeInfo
{
    [JsonPropertyName("group_id"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string GroupId { get; set; } = string.Empty;

    [JsonPropertyName("name"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("avatar"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Avatar { get; set; } = string.Empty;

    [JsonPropertyName("qr_token"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string QrToken { get; set; } = string.Empty;

    [JsonPropertyName("qr_content"), JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string QrContent { get; set; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset? ExpiresAt { get; set; }
}

/// <summary>
/// Accepts a string, number, boolean or null for a string property: 42 becomes "42", true becomes
/// "true", null becomes "". Objects and arrays become their raw JSON text.
/// </summary>
internal sealed class FlexibleStringJsonConverter : JsonConverter<string>
{
    /// <summary>
    /// Without this, the serializer would assign null itself for a JSON null and never call Read,
    /// so null would not become an empty string.
    /// </summary>
    public override bool HandleNull => true;

    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Each arm consumes exactly the current token. Numbers go through GetRawString to keep the
        // text as written, so 1.50 stays "1.50" and 1e3 stays "1e3" instead of being reformatted.
        // The final arm covers objects and arrays, so {"a":1} becomes the string {"a":1}.
        return reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString() ?? string.Empty,
            JsonTokenType.Number => reader.GetRawString(),
            JsonTokenType.True => "true",
            JsonTokenType.False => "false",
            JsonTokenType.Null => string.Empty,
            _ => reader.GetRawString()
        };
    }

    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options)
    {
        // Always writes a JSON string, so a value read from a number is written back quoted.
        writer.WriteStringValue(value);
    }
}

/// <summary>
/// The receiver is a ref parameter because Utf8JsonReader is a struct; reading through it must
/// advance the caller's reader, not a copy.
/// </summary>
internal static class Utf8JsonReaderExtensions
{
    /// <summary>
    /// Parsing the value through JsonDocument moves the reader past the whole token, including
    /// nested objects or arrays, as a converter must.
    /// </summary>
    public static string GetRawString(this ref Utf8JsonReader reader)
    {
        // The using releases the document's pooled buffers once the string is taken. GetString and
        // GetRawText return new strings, so the result stays valid after disposal.
        using var document = JsonDocument.ParseValue(ref reader);
        // A string token yields its unescaped contents without quotes. Every other kind yields its
        // JSON text exactly as it appeared: true stays "true" and [1,2] stays "[1,2]".
        return document.RootElement.ValueKind == JsonValueKind.String
            ? document.RootElement.GetString() ?? string.Empty
            : document.RootElement.GetRawText();
    }
}
