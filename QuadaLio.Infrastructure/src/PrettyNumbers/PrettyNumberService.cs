/*
 * Client-side wrappers for the pretty-number shop API, plus the JSON shapes it exchanges, each
 * property mapped to a snake_case field name. Each public call builds a bearer-authorized request
 * against the session's base URL and sends it through one HttpClient held by the service. The
 * reply goes through ApiResponseReader, and only the envelope's Data is kept. List endpoints hand
 * that Data, as a raw JsonElement, to ApiPagePayload to pull out items. Paged endpoints first
 * clamp page and size with NormalizePage and reuse those clamped values both in the query and in
 * the returned page info.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using PrettyFlexibleStringJsonConverter = QuadaLio.Infrastructure.Users.FlexibleStringJsonConverter;

namespace QuadaLio.Infrastructure.PrettyNumbers;

#region DTOs

/// <summary>
/// Returned by GetConfigAsync. When the server sends no data, a fresh instance is returned instead,
/// so every flag reads false and every number reads zero.
/// </summary>
public sealed class PrettyNumberConfig
{
    /// <summary>
    /// A missing field leaves false, so an absent config reads as the feature being switched off.
    /// </summary>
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

/// <summary>
/// One price option attached to a shop or owned number, tied to a duration by DurationId.
/// </summary>
public sealed class PrettyNumberPrice
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("tag_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string TagId { get; set; } = string.Empty;

    /// <summary>
    /// Read together with Months to describe the term length the price buys.
    /// </summary>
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

    /// <summary>
    /// Nested object; stays null when the server omits it or sends null.
    /// </summary>
    [JsonPropertyName("tag")] public PrettyNumberTag? Tag { get; set; }

    [JsonPropertyName("permanent")] public bool Permanent { get; set; }

    /// <summary>
    /// Nullable, so a missing or null field leaves it unset rather than failing the read.
    /// </summary>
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

/// <summary>
/// Items of GetShopPageAsync, each carrying its purchasable prices.
/// </summary>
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
    /// <summary>The renewal prices, by duration.</summary>
    [JsonPropertyName("prices")]
    public IReadOnlyList<PrettyNumberPrice> Prices { get; set; } = Array.Empty<PrettyNumberPrice>();

    /// <summary>
    /// Both timestamps stay null when the server leaves them out.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("updated_at")]
    public DateTimeOffset? UpdatedAt { get; set; }
}

/// <summary>
/// Items of GetBillsPageAsync; amounts stay strings like the order and price types.
/// </summary>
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

#region Service DTOs

/// <summary>
/// A sale term: DurationType 3 is permanent, otherwise Months gives the length. Only status 1 is
/// offered.
/// </summary>
public sealed class PrettyNumberDuration
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("name")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("duration_type")] public int DurationType { get; set; }
    [JsonPropertyName("months")] public int Months { get; set; }
    [JsonPropertyName("sort")] public int Sort { get; set; }
    [JsonPropertyName("status")] public int Status { get; set; }
}

/// <summary>
/// Action type 1 buys a number and 2 renews one the user holds.
/// </summary>
public sealed class CreatePrettyNumberOrderRequest
{
    /// <summary>
    /// No flexible converter here, so these ids are written as JSON strings exactly as set. The
    /// explicit names take precedence over the Web camelCase policy.
    /// </summary>
    [JsonPropertyName("pretty_number_id")] public string PrettyNumberId { get; set; } = string.Empty;
    [JsonPropertyName("duration_id")] public string DurationId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 1, so a request built without setting ActionType is sent as a purchase.
    /// </summary>
    [JsonPropertyName("action_type")] public int ActionType { get; set; } = 1;
    /// <summary>
    /// An empty default is still sent as an empty string, not dropped, because the options do not
    /// ignore default values.
    /// </summary>
    [JsonPropertyName("client_request_id")] public string ClientRequestId { get; set; } = string.Empty;
    [JsonPropertyName("remark")] public string Remark { get; set; } = string.Empty;
}

/// <summary>
/// Returned by both CreateOrderAsync and PayOrderAsync.
/// </summary>
public sealed class PrettyNumberOrder
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("order_no")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string OrderNo { get; set; } = string.Empty;

    [JsonPropertyName("pretty_number_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string PrettyNumberId { get; set; } = string.Empty;

    [JsonPropertyName("number")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Number { get; set; } = string.Empty;

    [JsonPropertyName("action_type")] public int ActionType { get; set; }

    [JsonPropertyName("action_text")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string ActionText { get; set; } = string.Empty;

    [JsonPropertyName("duration_id")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string DurationId { get; set; } = string.Empty;

    [JsonPropertyName("duration_name")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string DurationName { get; set; } = string.Empty;

    [JsonPropertyName("amount")]
    [JsonConverter(typeof(PrettyFlexibleStringJsonConverter))]
    public string Amount { get; set; } = "0.00";

    /// <summary>
    /// 0 awaits payment, 1 paid, 2 closed.
    /// </summary>
    [JsonPropertyName("status")] public int Status { get; set; }

    /// <summary>
    /// The three timestamps stay null when absent, for example PaidAt on an order still awaiting
    /// payment.
    /// </summary>
    [JsonPropertyName("pay_deadline")] public DateTimeOffset? PayDeadline { get; set; }
    [JsonPropertyName("paid_at")] public DateTimeOffset? PaidAt { get; set; }
    [JsonPropertyName("created_at")] public DateTimeOffset? CreatedAt { get; set; }
}

#endregion

/// <summary>
/// HTTP calls for the pretty-number shop: config, tags, durations, the shop and my numbers, bills,
/// and ordering and paying. Timeouts and network failures become ApiRequestException.
/// </summary>
public sealed class PrettyNumberService
{
    /// <summary>
    /// Web defaults read property names case-insensitively. They camelCase only names without
    /// JsonPropertyName, and that leaves pay_password in the pay body unchanged. The static
    /// instance is shared by every call.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per service instance, reused by every request rather than created per call.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    public async Task<PrettyNumberConfig> GetConfigAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/pretty-numbers/config");
        // A null Data becomes a default config, so this call never returns null.
        return await SendAsync<PrettyNumberConfig>(request, "获取靓号配置", cancellationToken) ?? new PrettyNumberConfig();
    }

    public async Task<IReadOnlyList<PrettyNumberTag>> GetTagsAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/pretty-numbers/tags");
        // The whole Data element is passed on, and ApiPagePayload decides where the list sits
        // inside it.
        var data = await SendAsync<JsonElement>(request, "获取靓号标签", cancellationToken);
        return ApiPagePayload.List<PrettyNumberTag>(data, JsonOptions);
    }

    public async Task<IReadOnlyList<PrettyNumberDuration>> GetDurationsAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/pretty-numbers/durations");
        // Same shape as the tag call; only the endpoint and item type differ.
        var data = await SendAsync<JsonElement>(request, "获取靓号时长", cancellationToken);
        return ApiPagePayload.List<PrettyNumberDuration>(data, JsonOptions);
    }

    /// <summary>
    /// Blank tag or keyword filters are left out of the query.
    /// </summary>
    public async Task<PagedResult<PrettyNumberShopItem>> GetShopPageAsync(
        LoginSession session,
        int page,
        int pageSize,
        string? tagId,
        string? keyword,
        CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        // Built from the clamped values; for example page 0 and size 500 give
        // "?page=1&page_size=100".
        var query = $"?page={page}&page_size={pageSize}";
        if (!string.IsNullOrWhiteSpace(tagId))
        {
            // Trimmed, then escaped; for example " a b " becomes "a%20b", so spaces or ampersands
            // cannot break the query.
            query += "&tag_id=" + Uri.EscapeDataString(tagId.Trim());
        }

        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query += "&keyword=" + Uri.EscapeDataString(keyword.Trim());
        }

        // The clamped page and size are passed again so the page info matches what was requested.
        return await GetPageAsync<PrettyNumberShopItem>(session, "/pretty-numbers/shop" + query, page, pageSize, "获取靓号商城", cancellationToken);
    }

    public Task<PagedResult<PrettyNumberMineItem>> GetMinePageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        // Clamps first, then returns the helper's task directly without awaiting it here.
        return GetPageAsync<PrettyNumberMineItem>(session, $"/pretty-numbers/mine?page={page}&page_size={pageSize}", page, pageSize, "获取我的靓号", cancellationToken);
    }

    public Task<PagedResult<PrettyNumberBillItem>> GetBillsPageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        return GetPageAsync<PrettyNumberBillItem>(session, $"/pretty-numbers/bills?page={page}&page_size={pageSize}", page, pageSize, "获取靓号账单", cancellationToken);
    }

    public async Task<PrettyNumberOrder> CreateOrderAsync(LoginSession session, CreatePrettyNumberOrderRequest requestBody, CancellationToken cancellationToken = default)
    {
        // A null body throws ArgumentNullException before any request is built.
        ArgumentNullException.ThrowIfNull(requestBody);
        using var request = CreateRequest(session, HttpMethod.Post, "/pretty-numbers/orders");
        // Serialized with the shared options, so the body's field names come from its
        // JsonPropertyName attributes.
        request.Content = JsonContent.Create(requestBody, options: JsonOptions);
        // Unlike the config call, a missing order is an error, since callers need its id to pay.
        return await SendAsync<PrettyNumberOrder>(request, "创建靓号订单", cancellationToken)
            ?? throw new ApiRequestException("创建靓号订单失败，服务器未返回订单");
    }

    public async Task<PrettyNumberOrder> PayOrderAsync(LoginSession session, string orderId, string payPassword, CancellationToken cancellationToken = default)
    {
        // A null id counts as empty, and surrounding whitespace is dropped, so a blank id fails
        // here without any network call.
        var id = (orderId ?? string.Empty).Trim();
        if (id.Length == 0)
        {
            throw new ApiRequestException("靓号订单无效");
        }

        // The trimmed id is escaped before it goes into the path, so characters such as "/" cannot
        // change the route.
        using var request = CreateRequest(session, HttpMethod.Post, $"/pretty-numbers/orders/{Uri.EscapeDataString(id)}/pay");
        // A null password is sent as an empty string rather than as JSON null.
        request.Content = JsonContent.Create(new { pay_password = payPassword ?? string.Empty }, options: JsonOptions);
        // With no data, the result is an order carrying only the requested id. Its Status stays 0,
        // and its amount and timestamps keep their defaults.
        return await SendAsync<PrettyNumberOrder>(request, "支付靓号订单", cancellationToken) ?? new PrettyNumberOrder { Id = id };
    }

    private async Task<PagedResult<T>> GetPageAsync<T>(LoginSession session, string relativePath, int page, int pageSize, string operationName, CancellationToken cancellationToken)
    {
        // The request is disposed when this method finishes, after the response has been read.
        using var request = CreateRequest(session, HttpMethod.Get, relativePath);
        var data = await SendAsync<JsonElement>(request, operationName, cancellationToken);
        return new PagedResult<T>
        {
            Items = ApiPagePayload.List<T>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// Returns Data as is, possibly null; each caller decides whether null gets a default, a
    /// fallback or an exception.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            // The response is disposed after the reader has consumed it.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter matches only when the caller's token was not cancelled, which points to
            // the client's own timeout. A caller's cancellation skips this and propagates
            // unchanged.
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // Only HttpRequestException is wrapped; other exceptions, including those from
            // ApiResponseReader, pass through as thrown.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// The base URL and path are joined as plain strings, and the session token goes into a Bearer
    /// header. The caller owns the returned message and disposes it.
    /// </summary>
    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

    /// <summary>
    /// The page is raised to at least 1 and the size is held between 1 and 100. For example, (-3,
    /// 0) becomes (1, 1), and (2, 250) becomes (2, 100).
    /// </summary>
    private static (int Page, int PageSize) NormalizePage(int page, int pageSize)
        => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));
}
