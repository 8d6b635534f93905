/*
 * Plain bodies for signing in by password or QR code, asking for SMS codes, resetting the login
 * password, registering and activating support debugging. The password login and the QR create
 * request carry the same seven device fields. LoginResult is nested inside QrLoginPollResult, so a
 * finished QR poll gives the same token and profile pair as a password login. Every string
 * property starts empty, so a field missing from the JSON reads as "" and not null.
 */
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Users;

namespace QuadaLio.Infrastructure.Auth;

/// <summary>
/// Request and response bodies of the /auth endpoints, bound through the snake_case names below.
/// </summary>
public sealed class LoginRequest
{
    /// <summary>
    /// Sent as given; these types trim nothing and check nothing.
    /// </summary>
    [JsonPropertyName("username")] public string Username { get; set; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; set; } = string.Empty;
    /// <summary>
    /// device_id to os_version describe the signing-in device; QrLoginCreateRequest repeats them
    /// under the same names.
    /// </summary>
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("device_type")] public string DeviceType { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyName("device_number")] public string DeviceNumber { get; set; } = string.Empty;
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = string.Empty;
    [JsonPropertyName("os_version")] public string OsVersion { get; set; } = string.Empty;
}

/// <summary>
/// User is nullable, so a result can hold a token without a profile; callers check it before use.
/// </summary>
public sealed class LoginResult
{
    [JsonPropertyName("token")] public string Token { get; set; } = string.Empty;
    [JsonPropertyName("user")] public CurrentUserProfile? User { get; set; }
}

/// <summary>
/// Identifies the device that shows the QR code. It carries no credentials, unlike LoginRequest.
/// </summary>
public sealed class QrLoginCreateRequest
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("device_type")] public string DeviceType { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
    [JsonPropertyName("device_name")] public string DeviceName { get; set; } = string.Empty;
    [JsonPropertyName("device_number")] public string DeviceNumber { get; set; } = string.Empty;
    [JsonPropertyName("app_version")] public string AppVersion { get; set; } = string.Empty;
    [JsonPropertyName("os_version")] public string OsVersion { get; set; } = string.Empty;
}

/// <summary>
/// Both values are sent back on each poll of the same QR login.
/// </summary>
public sealed class QrLoginPollRequest
{
    [JsonPropertyName("ticket")] public string Ticket { get; set; } = string.Empty;
    [JsonPropertyName("receipt_secret")] public string ReceiptSecret { get; set; } = string.Empty;
}

public sealed class QrLoginPollResult
{
    /// <summary>
    /// Kept as a raw string; no set of status values is enforced here.
    /// </summary>
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    /// <summary>
    /// Stays default(DateTimeOffset) when the response omits expires_at.
    /// </summary>
    [JsonPropertyName("expires_at")] public DateTimeOffset ExpiresAt { get; set; }
    /// <summary>
    /// Nullable; read it only after checking for null.
    /// </summary>
    [JsonPropertyName("login")] public LoginResult? Login { get; set; }
}

public sealed class SmsCodeRequest
{
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("purpose")] public string Purpose { get; set; } = string.Empty;
}

public sealed class SmsCodeResult
{
    /// <summary>
    /// An int with no unit conversion, e.g. 60 means sixty seconds; it is 0 when the field is
    /// absent.
    /// </summary>
    [JsonPropertyName("resend_interval_seconds")] public int ResendIntervalSeconds { get; set; }
}

public sealed class ForgotLoginPasswordRequest
{
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("new_password")] public string NewPassword { get; set; } = string.Empty;
}

public sealed class RegisterRequest
{
    [JsonPropertyName("username")] public string Username { get; set; } = string.Empty;
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("nickname")] public string Nickname { get; set; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; set; } = string.Empty;
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
}

/// <summary>
/// Pairs a ticket with the platform that activates it.
/// </summary>
public sealed class SupportDebugActivateRequest
{
    [JsonPropertyName("ticket")] public string Ticket { get; set; } = string.Empty;
    [JsonPropertyName("platform")] public string Platform { get; set; } = string.Empty;
}
