/*
 * Data shapes for two sign-in flows, a QR-code login and a support debug login.
 * QrLoginCreateResult and SupportDebugLoginResult map snake_case JSON field names onto settable
 * properties. QrLoginPollOutcome and SupportDebugActivation use init-only properties with no JSON
 * names.
 */
using System.Text.Json.Serialization;
using UserProfile = QuadaLio.Infrastructure.Users.CurrentUserProfile;

namespace QuadaLio.Infrastructure.Auth;

/// <summary>
/// String properties start as empty strings, so a field absent from the JSON leaves an empty string
/// rather than null.
/// </summary>
public sealed class QrLoginCreateResult
{
    [JsonPropertyName("ticket")]
    public string Ticket { get; set; } = string.Empty;

    [JsonPropertyName("receipt_secret")]
    public string ReceiptSecret { get; set; } = string.Empty;

    [JsonPropertyName("qr_content")]
    public string QrContent { get; set; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// The interval is in milliseconds; if the field is absent it stays at zero.
    /// </summary>
    [JsonPropertyName("poll_interval_ms")]
    public int PollIntervalMilliseconds { get; set; }
}

public sealed class QrLoginPollOutcome
{
    public string Status { get; init; } = string.Empty;
    public DateTimeOffset ExpiresAt { get; init; }
    public LoginSession? Session { get; init; }
}

public sealed class SupportDebugLoginResult
{
    [JsonPropertyName("token")]
    public string Token { get; set; } = string.Empty;

    [JsonPropertyName("expires_at")]
    public DateTimeOffset ExpiresAt { get; set; }

    /// <summary>
    /// The user is nullable and stays null when the JSON has no user field.
    /// </summary>
    [JsonPropertyName("user")]
    public UserProfile? User { get; set; }

    [JsonPropertyName("debug_session_id")]
    public string DebugSessionId { get; set; } = string.Empty;

    [JsonPropertyName("actor_user_id")]
    public string ActorUserId { get; set; } = string.Empty;

    [JsonPropertyName("admin_username")]
    public string AdminUsername { get; set; } = string.Empty;

    [JsonPropertyName("watermark")]
    public string Watermark { get; set; } = string.Empty;
}

public sealed class SupportDebugActivation
{
    public DateTimeOffset ExpiresAt { get; init; }
    /// <summary>
    /// Session starts as a new LoginSession rather than null, unlike the nullable Session on
    /// QrLoginPollOutcome.
    /// </summary>
    public LoginSession Session { get; init; } = new();
    public string DebugSessionId { get; init; } = string.Empty;
    public string ActorUserId { get; init; } = string.Empty;
    public string AdminUsername { get; init; } = string.Empty;
    public string Watermark { get; init; } = string.Empty;
}
