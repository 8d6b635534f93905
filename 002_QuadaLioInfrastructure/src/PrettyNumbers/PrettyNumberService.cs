using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using PrettyFlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.PrettyNumbers;

#region DTOs

public sealed class PrettyNumberConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("shop_enabled")] public bool ShopEnabled { get; set; }
    /// <summary>
    /// Seconds a number stays reserved for the buyer while an order is pending payment.
    /// </summary>
    [JsonPropertyName("reserve_seconds")] public int ReserveSeconds { get; set; }
    /// <summary>
    /// Per-minute limits come from the server, and zero means the field was not sent.
    /// </summary>
    [JsonPropertyName("search_rate_per_minute")] public int SearchRatePerMinute { get; set; }
    [JsonPropertyName("order_rate_per_minute")] public int OrderRatePerMinute { get; set; }
    [JsonPropertyName("pay_rate_per_minute")] public int PayRatePerMinute { get; set; }
}

public sealed class PrettyNumberPrice
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("tag_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string TagId { get; set; } = string.Empty;

    [JsonPropertyName("duration_type")] public int DurationType { get; set; }
    /// <summary>
    /// Months is the length of the price term, paired with DurationType; for example 12 for a
    /// one-year price.
    /// </summary>
    [JsonPropertyName("months")] public int Months { get; set; }

    [JsonPropertyName("duration_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string DurationId { get; set; } = string.Empty;

    [JsonPropertyName("duration_name")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string DurationName { get; set; } = string.Empty;

    /// <summary>
    /// Prices are strings so decimal amounts pass through without float loss; "0.00" stays when the
    /// field is missing.
    /// </summary>
    [JsonPropertyName("price")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Price { get; set; } = "0.00";

    [JsonPropertyName("original_price")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string OriginalPrice { get; set; } = "0.00";

    [JsonPropertyName("status")] public int Status { get; set; }
}

/// <summary>
/// What shop and owned numbers share. Permanent numbers never expire; otherwise ExpiresAt, when
/// set, is the end of the term.
/// </summary>
public class PrettyNumberItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("number")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("status")] public int Status { get; set; }

    [JsonPropertyName("status_text")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string StatusText { get; set; } = string.Empty;

    [JsonPropertyName("tag")] public PrettyNumberTag? Tag { get; set; }

    [JsonPropertyName("permanent")] public bool Permanent { get; set; }

    [JsonPropertyName("expires_at")] public DateTimeOffset? ExpiresAt { get; set; }
}

public sealed class PrettyNumberTag
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("color")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Color { get; set; } = string.Empty;

    [JsonPropertyName("sort")] public int Sort { get; set; }
}

public sealed class PrettyNumberShopItem : PrettyNumberItem
{
    /// <summary>
    /// Defaults to an empty list so a missing prices field never yields null.
    /// </summary>
    [JsonPropertyName("prices")]
    public IReadOnlyList<PrettyNumberPrice> Prices { get; set; } = Array.Empty<PrettyNumberPrice>();
}

/// <summary>
/// Timestamps are nullable so missing or null server values leave them unset instead of failing.
/// </summary>
public sealed class PrettyNumberMineItem : PrettyNumberItem
{
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}

public sealed class PrettyNumberBillItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("user_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string UserId { get; set; } = string.Empty;

    [JsonPropertyName("pretty_number_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string PrettyNumberId { get; set; } = string.Empty;

    [JsonPropertyName("order_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string OrderId { get; set; } = string.Empty;

    [JsonPropertyName("number")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Number { get; set; } = string.Empty;

    /// <summary>
    /// BillTypeText is the display label sent with the numeric code, so the client needs no mapping
    /// of its own.
    /// </summary>
    [JsonPropertyName("bill_type")] public int BillType { get; set; }

    [JsonPropertyName("bill_type_text")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string BillTypeText { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Amount { get; set; } = "0.00";

    [JsonPropertyName("duration_name")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string DurationName { get; set; } = string.Empty;

    /// <summary>
    /// Null start or end means the bill covers no fixed term.
    /// </summary>
    [JsonPropertyName("start_at")] public DateTimeOffset? StartAt { get; set; }
    [JsonPropertyName("end_at")] public DateTimeOffset? EndAt { get; set; }

    [JsonPropertyName("remark")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Remark { get; set; } = string.Empty;

    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

#endregion
