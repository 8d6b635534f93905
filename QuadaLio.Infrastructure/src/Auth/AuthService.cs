/*
 * Typed results for a startup configuration response, filled by System.Text.Json from snake_case
 * keys through the JsonPropertyName attributes. StartupConfigResult is the root and holds three
 * nested sections: SMS settings, registration settings and policy links. Nested sections and
 * strings start as new or empty instances, so a response that leaves out a section or field gives
 * empty values rather than null. Integer and boolean fields fall back to 0 and false when absent.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Auth;

/// <summary>
/// Root object; its InputMode is read from the top level and is separate from
/// RegisterConfig.InputMode.
/// </summary>
public sealed class StartupConfigResult
{
    [JsonPropertyName("config_version")]
    public int ConfigVersion { get; set; }

    [JsonPropertyName("input_mode")]
    public int InputMode { get; set; }

    /// <summary>
    /// Starts as a new empty instance, so code reading SmsConfig.SmsCodeTtlSeconds gets 0 rather
    /// than a null reference when the key is absent.
    /// </summary>
    [JsonPropertyName("sms_config")]
    public SmsConfigResult SmsConfig { get; set; } = new();

    [JsonPropertyName("register_config")]
    public RegisterConfigResult RegisterConfig { get; set; } = new();

    [JsonPropertyName("policy_links")]
    public PolicyLinksResult PolicyLinks { get; set; } = new();
}

public sealed class RegisterConfigResult
{
    [JsonPropertyName("input_mode")]
    public int InputMode { get; set; }

    [JsonPropertyName("register_method")]
    public int RegisterMethod { get; set; }

    [JsonPropertyName("allow_username_register")]
    public bool AllowUsernameRegister { get; set; }

    [JsonPropertyName("allow_mobile_register")]
    public bool AllowMobileRegister { get; set; }

    [JsonPropertyName("register_ip_limit_enabled")]
    public bool RegisterIpLimitEnabled { get; set; }

    [JsonPropertyName("register_ip_limit_count")]
    public int RegisterIpLimitCount { get; set; }

    [JsonPropertyName("register_ip_limit_window_hours")]
    public int RegisterIpLimitWindowHours { get; set; }

    /// <summary>
    /// This flag and SmsCodeResendIntervalSeconds below are also in SmsConfigResult; each copy is
    /// read from its own JSON object, and nothing here keeps the two in step.
    /// </summary>
    [JsonPropertyName("sms_verification_enabled")]
    public bool SmsVerificationEnabled { get; set; }

    [JsonPropertyName("register_sms_required")]
    public bool RegisterSmsRequired { get; set; }

    [JsonPropertyName("sms_code_resend_interval_seconds")]
    public int SmsCodeResendIntervalSeconds { get; set; }
}

/// <summary>
/// Its own settings block, read from the "sms_config" object of the startup response.
/// </summary>
public sealed class SmsConfigResult
{
    [JsonPropertyName("sms_verification_enabled")]
    public bool SmsVerificationEnabled { get; set; }

    [JsonPropertyName("sms_code_ttl_seconds")]
    public int SmsCodeTtlSeconds { get; set; }

    [JsonPropertyName("sms_code_resend_interval_seconds")]
    public int SmsCodeResendIntervalSeconds { get; set; }

    [JsonPropertyName("sms_provider")]
    public string SmsProvider { get; set; } = string.Empty;
}

/// <summary>
/// Title and URL pairs for the two policy documents; each is an empty string when absent.
/// </summary>
public sealed class PolicyLinksResult
{
    [JsonPropertyName("user_agreement_title")]
    public string UserAgreementTitle { get; set; } = string.Empty;

    [JsonPropertyName("user_agreement_url")]
    public string UserAgreementUrl { get; set; } = string.Empty;

    [JsonPropertyName("privacy_policy_title")]
    public string PrivacyPolicyTitle { get; set; } = string.Empty;

    [JsonPropertyName("privacy_policy_url")]
    public string PrivacyPolicyUrl { get; set; } = string.Empty;
}
