using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Points;

/// <summary>
/// Sign-in calendar of one month: balance, streak, signed days (yyyy-MM-dd), the next streak
/// reward, the feature switches and the latest sign-in logs.
/// </summary>
public sealed class PointsSignInDetail
{
    [JsonPropertyName("points_balance")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string PointsBalance { get; set; } = "0";
    [JsonPropertyName("today_signed")] public bool TodaySigned { get; set; }
    [JsonPropertyName("continuous_sign_days")] public int ContinuousSignDays { get; set; }
    [JsonPropertyName("total_sign_days")] public int TotalSignDays { get; set; }
    [JsonPropertyName("signed_days")] public string[]? SignedDays { get; set; }
    [JsonPropertyName("current_month")] public string CurrentMonth { get; set; } = string.Empty;
    [JsonPropertyName("next_rule")] public PointsSignRule? NextRule { get; set; }
    [JsonPropertyName("settings")] public PointsSignInSettings? Settings { get; set; }
    [JsonPropertyName("recent_logs")] public PointsSignInLog[]? RecentLogs { get; set; }
}

public sealed class PointsSignRule
{
    [JsonPropertyName("continuous_days")] public int ContinuousDays { get; set; }
    [JsonPropertyName("award_points")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string AwardPoints { get; set; } = string.Empty;
}

public sealed class PointsSignInSettings
{
    [JsonPropertyName("sign_in_enabled")] public bool SignInEnabled { get; set; } = true;
    [JsonPropertyName("convert_enabled")] public bool ConvertEnabled { get; set; }
    [JsonPropertyName("convert_points_per_yuan")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string ConvertPointsPerYuan { get; set; } = string.Empty;
    [JsonPropertyName("copy")] public PointsSignInCopy? Copy { get; set; }
}

/// <summary>
/// Server texts for the sign-in outcomes; blank ones fall back to the client's own.
/// </summary>
public sealed class PointsSignInCopy
{
    [JsonPropertyName("success_text")] public string SuccessText { get; set; } = string.Empty;
    [JsonPropertyName("already_text")] public string AlreadyText { get; set; } = string.Empty;
    [JsonPropertyName("disabled_text")] public string DisabledText { get; set; } = string.Empty;
}

public sealed class PointsSignInLog
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("sign_date")] public string? SignDate { get; set; }
    [JsonPropertyName("award_points")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string AwardPoints { get; set; } = string.Empty;
    [JsonPropertyName("remark")] public string Remark { get; set; } = string.Empty;
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

public sealed class PointsSignInResult
{
    [JsonPropertyName("already_signed")] public bool AlreadySigned { get; set; }
    [JsonPropertyName("award_points")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string AwardPoints { get; set; } = string.Empty;
    [JsonPropertyName("points_balance")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string PointsBalance { get; set; } = string.Empty;
    [JsonPropertyName("balance_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string BalanceAmount { get; set; } = string.Empty;
    [JsonPropertyName("continuous_sign_days")] public int ContinuousSignDays { get; set; }
    [JsonPropertyName("total_sign_days")] public int TotalSignDays { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Points left after a conversion and the money amount credited to the wallet.
/// </summary>
public sealed class PointsConvertResult
{
    [JsonPropertyName("points")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Points { get; set; } = string.Empty;
    [JsonPropertyName("points_balance")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string PointsBalance { get; set; } = string.Empty;
    [JsonPropertyName("balance_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string BalanceAmount { get; set; } = string.Empty;
}
