/*
 * Holds the shapes that wallet JSON payloads are read into and written from, matched to snake_case
 * names by JsonPropertyName. The shapes cover the overview, bill entries, payment settings,
 * recharge and withdraw orders with their paged wrappers, a withdraw quote, and a red packet send
 * request. Money values are kept as strings, most defaulting to "0.00", and most of them are read
 * through FlexibleStringJsonConverter. Status and type codes are ints, usually paired with
 * server-supplied text fields. Date fields are nullable DateTimeOffset values that stay null when
 * the JSON omits them.
 */
using System.Text.Json.Serialization;
using FlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Wallet;

/// <summary>
/// Balance and FrozenAmount read "0.00" when the payload omits them, rather than being empty.
/// </summary>
public sealed class WalletOverview
{
    [JsonPropertyName("user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("balance")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Balance { get; set; } = "0.00";
    [JsonPropertyName("frozen_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FrozenAmount { get; set; } = "0.00";
    /// <summary>
    /// Status is a raw code with no text counterpart in this type.
    /// </summary>
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("has_pay_password")] public bool HasPayPassword { get; set; }
    [JsonPropertyName("pay_password_set_at")] public DateTimeOffset? PayPasswordSetAt { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// One line of the wallet ledger, carrying the change amount and the balance and frozen amount
/// after the change.
/// </summary>
public sealed class WalletBillItem
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("user_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("wallet_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string WalletId { get; set; } = string.Empty;
    /// <summary>
    /// ChangeType and BizType are numeric codes. ChangeTypeText, BizTypeText and DisplayText carry
    /// their readable forms from the same payload.
    /// </summary>
    [JsonPropertyName("change_type")] public int ChangeType { get; set; }
    [JsonPropertyName("amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Amount { get; set; } = "0.00";
    [JsonPropertyName("balance_after")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string BalanceAfter { get; set; } = "0.00";
    [JsonPropertyName("frozen_after")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FrozenAfter { get; set; } = "0.00";
    [JsonPropertyName("biz_type")] public int BizType { get; set; }
    [JsonPropertyName("related_type")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string RelatedType { get; set; } = string.Empty;
    [JsonPropertyName("related_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string RelatedId { get; set; } = string.Empty;
    [JsonPropertyName("remark")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Remark { get; set; } = string.Empty;
    [JsonPropertyName("change_type_text")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string ChangeTypeText { get; set; } = string.Empty;
    [JsonPropertyName("biz_type_text")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string BizTypeText { get; set; } = string.Empty;
    [JsonPropertyName("display_text")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string DisplayText { get; set; } = string.Empty;
    /// <summary>
    /// Unlike the fields above, these three strings have no FlexibleStringJsonConverter and use
    /// System.Text.Json's default string handling.
    /// </summary>
    [JsonPropertyName("payment_method")] public string PaymentMethod { get; set; } = string.Empty;
    [JsonPropertyName("status_text")] public string StatusText { get; set; } = string.Empty;
    [JsonPropertyName("transaction_no")] public string TransactionNo { get; set; } = string.Empty;
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

/// <summary>
/// Bills returns the inherited Items list itself under a second name, not a copy.
/// </summary>
public sealed class WalletBillsPage : PagedResult<WalletBillItem>
{
    public IReadOnlyList<WalletBillItem> Bills => Items;
}

/// <summary>
/// Limits and fees for recharge and withdraw, as sent by the server. Enabling flags default to
/// false and money strings to "0.00" when absent.
/// </summary>
public sealed class WalletPaymentSettings
{
    [JsonPropertyName("recharge_enabled")] public bool RechargeEnabled { get; set; }
    [JsonPropertyName("withdraw_enabled")] public bool WithdrawEnabled { get; set; }
    [JsonPropertyName("recharge_min_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string RechargeMinAmount { get; set; } = "0.00";
    [JsonPropertyName("recharge_max_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string RechargeMaxAmount { get; set; } = "0.00";
    /// <summary>
    /// The list properties start empty, so a payload without these arrays leaves empty lists
    /// instead of null.
    /// </summary>
    [JsonPropertyName("recharge_preset_amounts")] public List<string> RechargePresetAmounts { get; set; } = new();
    [JsonPropertyName("recharge_channels")] public List<WalletPaymentChannel> RechargeChannels { get; set; } = new();
    [JsonPropertyName("withdraw_min_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string WithdrawMinAmount { get; set; } = "0.00";
    [JsonPropertyName("withdraw_max_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string WithdrawMaxAmount { get; set; } = "0.00";
    /// <summary>
    /// DailyCountLimit is an int count, while DailyAmountLimit is a money string.
    /// </summary>
    [JsonPropertyName("daily_count_limit")] public int DailyCountLimit { get; set; }
    [JsonPropertyName("daily_amount_limit")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string DailyAmountLimit { get; set; } = "0.00";
    [JsonPropertyName("fixed_fee")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FixedFee { get; set; } = "0.00";
    /// <summary>
    /// FeeRateBps is a long integer, unlike the string-typed fixed, minimum and maximum fees around
    /// it.
    /// </summary>
    [JsonPropertyName("fee_rate_bps")] public long FeeRateBps { get; set; }
    [JsonPropertyName("min_fee")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MinFee { get; set; } = "0.00";
    [JsonPropertyName("max_fee")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string MaxFee { get; set; } = "0.00";
    /// <summary>
    /// FeeMode is free text with an empty default. This type does not interpret it.
    /// </summary>
    [JsonPropertyName("fee_mode")] public string FeeMode { get; set; } = string.Empty;
    [JsonPropertyName("arrival_notice")] public string ArrivalNotice { get; set; } = string.Empty;
    [JsonPropertyName("withdraw_channels")] public List<WalletPaymentChannel> WithdrawChannels { get; set; } = new();
    [JsonPropertyName("withdraw_banks")] public List<WalletWithdrawBank> WithdrawBanks { get; set; } = new();
}

/// <summary>
/// Status and PaymentStatus are two separate numeric codes. DisplayStatus and DisplayStatusCode are
/// their server-given display form.
/// </summary>
public sealed class WalletRechargeOrder
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("order_no")] public string OrderNo { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    [JsonPropertyName("amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Amount { get; set; } = "0.00";
    [JsonPropertyName("channel_name")] public string ChannelName { get; set; } = string.Empty;
    [JsonPropertyName("payment_url")] public string PaymentUrl { get; set; } = string.Empty;
    [JsonPropertyName("remark")] public string Remark { get; set; } = string.Empty;
    [JsonPropertyName("status")] public int Status { get; set; }
    [JsonPropertyName("payment_status")] public int PaymentStatus { get; set; }
    [JsonPropertyName("provider_trade_no")] public string ProviderTradeNo { get; set; } = string.Empty;
    [JsonPropertyName("evidence_url")] public string EvidenceUrl { get; set; } = string.Empty;
    [JsonPropertyName("evidence_trade_no")] public string EvidenceTradeNo { get; set; } = string.Empty;
    [JsonPropertyName("display_status")] public string DisplayStatus { get; set; } = string.Empty;
    [JsonPropertyName("display_status_code")] public string DisplayStatusCode { get; set; } = string.Empty;
    /// <summary>
    /// ExpireAt, CompletedAt and the timestamps stay null until the server supplies them.
    /// </summary>
    [JsonPropertyName("expire_at")] public DateTimeOffset? ExpireAt { get; set; }
    [JsonPropertyName("completed_at")] public DateTimeOffset? CompletedAt { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// Adds no members of its own; the orders are in the inherited Items.
/// </summary>
public sealed class WalletRechargeOrdersPage : PagedResult<WalletRechargeOrder>;

/// <summary>
/// Amount, FeeAmount, NetAmount and ReservedAmount are read as separate strings, and none is
/// derived from another in this type. FeeFromBalance is a flag from the payload.
/// </summary>
public sealed class WalletWithdrawQuote
{
    [JsonPropertyName("amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Amount { get; set; } = "0.00";
    [JsonPropertyName("fee_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FeeAmount { get; set; } = "0.00";
    [JsonPropertyName("net_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NetAmount { get; set; } = "0.00";
    [JsonPropertyName("reserved_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string ReservedAmount { get; set; } = "0.00";
    [JsonPropertyName("fee_mode")] public string FeeMode { get; set; } = string.Empty;
    [JsonPropertyName("fee_from_balance")] public bool FeeFromBalance { get; set; }
}

/// <summary>
/// Mixes order fields with the payout account details that were chosen for it.
/// </summary>
public sealed class WalletWithdrawOrder
{
    [JsonPropertyName("id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Id { get; set; } = string.Empty;
    [JsonPropertyName("order_no")] public string OrderNo { get; set; } = string.Empty;
    [JsonPropertyName("payout_mode")] public string PayoutMode { get; set; } = string.Empty;
    [JsonPropertyName("amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string Amount { get; set; } = "0.00";
    [JsonPropertyName("fee_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string FeeAmount { get; set; } = "0.00";
    [JsonPropertyName("net_amount")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string NetAmount { get; set; } = "0.00";
    [JsonPropertyName("channel_name")] public string ChannelName { get; set; } = string.Empty;
    [JsonPropertyName("channel")] public string Channel { get; set; } = string.Empty;
    /// <summary>
    /// WithdrawAccountId goes through the converter, while the account name, number and bank fields
    /// use default string handling.
    /// </summary>
    [JsonPropertyName("withdraw_account_id")][JsonConverter(typeof(FlexibleStringJsonConverter))] public string WithdrawAccountId { get; set; } = string.Empty;
    [JsonPropertyName("account_name")] public string AccountName { get; set; } = string.Empty;
    [JsonPropertyName("account_no")] public string AccountNo { get; set; } = string.Empty;
    [JsonPropertyName("mobile")] public string Mobile { get; set; } = string.Empty;
    [JsonPropertyName("qr_url")] public string QrUrl { get; set; } = string.Empty;
    [JsonPropertyName("bank_code")] public string BankCode { get; set; } = string.Empty;
    [JsonPropertyName("bank_name")] public string BankName { get; set; } = string.Empty;
    [JsonPropertyName("bank_logo_url")] public string BankLogoUrl { get; set; } = string.Empty;
    [JsonPropertyName("branch_name")] public string BranchName { get; set; } = string.Empty;
    [JsonPropertyName("status")] public int Status { get; set; }
    /// <summary>
    /// PayoutStatus is a code separate from Status.
    /// </summary>
    [JsonPropertyName("payout_status")] public int PayoutStatus { get; set; }
    [JsonPropertyName("display_status")] public string DisplayStatus { get; set; } = string.Empty;
    [JsonPropertyName("display_status_code")] public string DisplayStatusCode { get; set; } = string.Empty;
    [JsonPropertyName("remark")] public string Remark { get; set; } = string.Empty;
    [JsonPropertyName("payout_trade_no")] public string PayoutTradeNo { get; set; } = string.Empty;
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
    [JsonPropertyName("completed_at")] public DateTimeOffset? CompletedAt { get; set; }
    [JsonPropertyName("updated_at")] public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// Adds no members; the orders are in the inherited Items.
/// </summary>
public sealed class WalletWithdrawOrdersPage : PagedResult<WalletWithdrawOrder>;

/// <summary>
/// Outgoing payload for sending a red packet. PacketType, SceneType and TotalCount default to 1,
/// and ExpireSeconds defaults to 0.
/// </summary>
public sealed class RedPacketSendRequest
{
    [JsonPropertyName("packet_type")] public int PacketType { get; set; } = 1;
    [JsonPropertyName("scene_type")] public int SceneType { get; set; } = 1;
    [JsonPropertyName("target_id")] public string TargetId { get; set; } = string.Empty;
    /// <summary>
    /// TotalAmount defaults to an empty string, not "0.00" as in the response models. The name
    /// total_amount is one of the two keys whose decimal text BeginAsync rewrites before hashing.
    /// </summary>
    [JsonPropertyName("total_amount")] public string TotalAmount { get; set; } = string.Empty;
    [JsonPropertyName("total_count")] public int TotalCount { get; set; } = 1;
    [JsonPropertyName("expire_seconds")] public long ExpireSeconds { get; set; }
    /// <summary>
    /// pay_password and client_request_id are the keys BeginAsync leaves out of its hash. Inputs
    /// that differ only in these two map to the same pending-request file.
    /// </summary>
    [JsonPropertyName("pay_password")] public string PayPassword { get; set; } = string.Empty;
    [JsonPropertyName("greeting")] public string Greeting { get; set; } = string.Empty;
    [JsonPropertyName("client_request_id")] public string ClientRequestId { get; set; } = string.Empty;
}
