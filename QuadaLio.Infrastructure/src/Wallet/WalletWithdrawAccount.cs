using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Wallet;

/// <summary>
/// A saved payout account: a bank card (bank_code, branch) or a wallet channel account (account
/// number, mobile or a payment QR image).
/// </summary>
public sealed class WalletWithdrawAccount
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("channel_name")] public string ChannelName { get; set; } = string.Empty;
    [JsonPropertyName("account_name")] public string AccountName { get; set; } = string.Empty;
    [JsonPropertyName("account_no")] public string AccountNo { get; set; } = string.Empty;
    [JsonPropertyName("username")] public string Username { get; set; } = string.Empty;
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("qr_url")] public string QrUrl { get; set; } = string.Empty;
    [JsonPropertyName("bank_code")] public string BankCode { get; set; } = string.Empty;
    [JsonPropertyName("bank_name")] public string BankName { get; set; } = string.Empty;
    [JsonPropertyName("bank_logo_url")] public string BankLogoUrl { get; set; } = string.Empty;
    [JsonPropertyName("branch_name")] public string BranchName { get; set; } = string.Empty;
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }

    /// <summary>
    /// The bank for a card, otherwise the channel's name, otherwise its code.
    /// </summary>
    [JsonIgnore]
    public string DisplayName => FirstNonEmpty(BankName, ChannelName, Channel);

    /// <summary>
    /// The account number with all but its last four characters masked; a mobile or a QR image
    /// stands in when there is no number.
    /// </summary>
    [JsonIgnore]
    public string DisplayAccount
    {
        get
        {
            var number = FirstNonEmpty(AccountNo, Mobile);
            if (number.Length == 0)
            {
                return string.IsNullOrWhiteSpace(QrUrl) ? string.Empty : "收款码";
            }

            return number.Length <= 4 ? number : "**** " + number[^4..];
        }
    }

    private static string FirstNonEmpty(params string[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}

/// <summary>
/// Body of a payout account create or update.
/// </summary>
public sealed class WalletWithdrawAccountInput
{
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("account_name")] public string AccountName { get; set; } = string.Empty;
    [JsonPropertyName("account_no")] public string AccountNo { get; set; } = string.Empty;
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("qr_url")] public string QrUrl { get; set; } = string.Empty;
    [JsonPropertyName("bank_code")] public string BankCode { get; set; } = string.Empty;
    [JsonPropertyName("branch_name")] public string BranchName { get; set; } = string.Empty;
    [JsonPropertyName("is_default")] public bool IsDefault { get; set; }
}

public sealed class WalletSmsConfig
{
    [JsonPropertyName("sms_verification_enabled")] public bool SmsVerificationEnabled { get; set; }
    [JsonPropertyName("sms_code_resend_interval_seconds")] public int SmsCodeResendIntervalSeconds { get; set; }
}

public sealed class WalletSmsCodeResult
{
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("resend_interval_seconds")] public int ResendIntervalSeconds { get; set; }
    [JsonPropertyName("expires_in_seconds")] public int ExpiresInSeconds { get; set; }
}
