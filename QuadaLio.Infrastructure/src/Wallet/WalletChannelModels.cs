/*
 * Two plain data classes for the wallet's payment-channel and withdrawal-bank lists, mapped from
 * snake_case JSON through JsonPropertyName. They hold no logic. Any string field that is absent
 * from the JSON keeps its empty-string initializer rather than null.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.Wallet;

/// <summary>
/// A way to recharge or withdraw; "manual_qr" channels are paid by scanning QrUrl and following
/// Instructions.
/// </summary>
public sealed class WalletPaymentChannel
{
    /// <summary>
    /// The text fields read through FlexibleStringJsonConverter, while Sort and UnderMaintain use
    /// the serializer's own int and bool handling.
    /// </summary>
    [JsonPropertyName("code")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("display_name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("description")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("qr_url")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string QrUrl { get; set; } = string.Empty;
    [JsonPropertyName("instructions")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Instructions { get; set; } = string.Empty;
    /// <summary>
    /// Sort is only carried here, and nothing in these classes orders by it, so a list appears in
    /// whatever order it was received.
    /// </summary>
    [JsonPropertyName("sort")] public int Sort { get; set; }
    [JsonPropertyName("under_maintain")] public bool UnderMaintain { get; set; }
}

/// <summary>A bank a withdrawal can be paid to; Common banks are listed first.</summary>
public sealed class WalletWithdrawBank
{
    [JsonPropertyName("code")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("display_name")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string DisplayName { get; set; } = string.Empty;
    [JsonPropertyName("logo_url")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string LogoUrl { get; set; } = string.Empty;
    /// <summary>
    /// Common is a plain flag; putting common banks first is left to whoever shows the list.
    /// </summary>
    [JsonPropertyName("common")] public bool Common { get; set; }
    [JsonPropertyName("sort")] public int Sort { get; set; }
    [JsonPropertyName("under_maintain")] public bool UnderMaintain { get; set; }
}
