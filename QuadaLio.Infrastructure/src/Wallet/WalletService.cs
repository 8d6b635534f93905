/*
 * Client for the server's /wallet endpoints. Each public method builds a request with
 * CreateRequest (the session's base URL plus a bearer token), attaches a JSON body if needed, and
 * sends it through SendAsync, which returns the response envelope's Data. Required inputs are
 * trimmed and checked by NormalizeRequired while the request is built, so a blank value throws
 * ApiRequestException before anything is sent. Page arguments are clamped by NormalizePage. When
 * Data is null, creates and single-item lookups throw, while the other calls return a default
 * object, sometimes seeded with the ID that was asked for.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Wallet;

/// <summary>
/// HTTP calls under /wallet: overview and bills, recharge and withdraw orders, payout accounts,
/// the pay password, red packets and transfers. Timeouts and network failures become
/// ApiRequestException; caller cancellation passes through.
/// </summary>
public sealed class WalletService
{
    /// <summary>
    /// Web defaults mean camelCase naming, case-insensitive reads and numbers readable from
    /// strings. The snake_case names of the anonymous bodies pass through camelCase unchanged,
    /// because each already starts with a lowercase letter.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// A single client per service instance, reused for every request the instance sends.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    public async Task<WalletOverview> GetOverviewAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/wallet");
        // A null Data yields an empty WalletOverview, so callers always receive an object.
        return await SendAsync<WalletOverview>(request, "获取钱包", cancellationToken) ?? new WalletOverview();
    }

    public async Task<WalletSmsConfig> GetSmsConfigAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/wallet/sms-config");
        // Falls back to default settings when Data is null; the values are then false and 0.
        return await SendAsync<WalletSmsConfig>(request, "获取钱包短信配置", cancellationToken) ?? new WalletSmsConfig();
    }

    /// <summary>
    /// Paging works the same way in every list method: normalize the page and size, put them in the
    /// query, then pass the raw Data to ApiPagePayload.
    /// </summary>
    public async Task<WalletBillsPage> GetBillsPageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        // The clamped values are used in the query and also handed to ApiPagePayload.Info. For
        // example, page 0 with size 500 requests page=1&page_size=100.
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/bills?page={page}&page_size={pageSize}");
        // Data is read as a raw JsonElement because both the item list and the page info are
        // pulled from that same element.
        var data = await SendAsync<JsonElement>(request, "获取钱包账单", cancellationToken);
        return new WalletBillsPage
        {
            Items = ApiPagePayload.List<WalletBillItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    public async Task<WalletBillItem> GetBillDetailAsync(LoginSession session, string billId, CancellationToken cancellationToken = default)
    {
        // An ID that is null, empty or whitespace throws before a request exists. The trimmed ID
        // is escaped, so a '/' or '?' inside it cannot change the path.
        var id = NormalizeRequired(billId, "账单 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/bills/{Uri.EscapeDataString(id)}");
        // Unlike the overview, a bill detail has no fallback, so a null Data throws.
        return await SendAsync<WalletBillItem>(request, "获取账单详情", cancellationToken)
            ?? throw new ApiRequestException("获取账单详情失败，服务器未返回账单");
    }

    public async Task<WalletPaymentSettings> GetPaymentSettingsAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/wallet/payment-settings");
        return await SendAsync<WalletPaymentSettings>(request, "获取支付设置", cancellationToken) ?? new WalletPaymentSettings();
    }

    /// <summary>
    /// The client request id makes a repeated submit of the same attempt return the same order.
    /// </summary>
    public async Task<WalletRechargeOrder> CreateRechargeOrderAsync(LoginSession session, string amount, string channel, string clientRequestId, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/recharge-orders");
        // Amount and channel are validated while the body is built. A blank one throws here, and
        // the using still disposes the request. client_request_id is trimmed but not required, so
        // a null id is sent as an empty string.
        request.Content = JsonContent.Create(new
        {
            amount = NormalizeRequired(amount, "请输入充值金额"),
            channel = NormalizeRequired(channel, "请选择充值方式"),
            client_request_id = (clientRequestId ?? string.Empty).Trim(),
        }, options: JsonOptions);
        // A created order must come back; a null Data throws instead of returning an empty order.
        return await SendAsync<WalletRechargeOrder>(request, "创建充值订单", cancellationToken)
            ?? throw new ApiRequestException("创建充值订单失败，服务器未返回订单");
    }

    /// <summary>
    /// Single-order lookups share GetOrderAsync, which validates the ID and throws on a null Data.
    /// </summary>
    public Task<WalletRechargeOrder> GetRechargeOrderAsync(LoginSession session, string orderId, CancellationToken cancellationToken = default)
        => GetOrderAsync<WalletRechargeOrder>(session, "/wallet/recharge-orders/", orderId, "获取充值订单", cancellationToken);

    public async Task<WalletRechargeOrdersPage> GetRechargeOrdersAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/recharge-orders?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取充值记录", cancellationToken);
        return new WalletRechargeOrdersPage
        {
            Items = ApiPagePayload.List<WalletRechargeOrder>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// Tells the server a manual payment was made; the evidence URL may be empty.
    /// </summary>
    public async Task<WalletRechargeOrder> ConfirmRechargeOrderAsync(LoginSession session, string orderId, string evidenceUrl, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(orderId, "充值订单无效");
        // The ID is validated first because it forms part of the path. The evidence URL is only
        // trimmed, so null is sent as "".
        using var request = CreateRequest(session, HttpMethod.Post, $"/wallet/recharge-orders/{Uri.EscapeDataString(id)}/confirm");
        request.Content = JsonContent.Create(new { evidence_url = (evidenceUrl ?? string.Empty).Trim() }, options: JsonOptions);
        // With no Data, the returned order carries only the requested Id.
        return await SendAsync<WalletRechargeOrder>(request, "提交充值确认", cancellationToken) ?? new WalletRechargeOrder { Id = id };
    }

    public async Task<WalletWithdrawQuote> GetWithdrawQuoteAsync(LoginSession session, string amount, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeRequired(amount, "请输入提现金额");
        // The amount goes into the query string, so it is escaped. For example, a stray '&' would
        // otherwise start a new parameter.
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/withdraw-quote?amount={Uri.EscapeDataString(normalized)}");
        // A null Data returns an empty quote rather than throwing.
        return await SendAsync<WalletWithdrawQuote>(request, "计算提现手续费", cancellationToken) ?? new WalletWithdrawQuote();
    }

    public async Task<WalletWithdrawOrder> CreateWithdrawOrderAsync(
        LoginSession session,
        string amount,
        string channel,
        string withdrawAccountId,
        string payPassword,
        string clientRequestId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/withdraw-orders");
        // Unlike recharge, channel is optional here and is only trimmed. The account id and amount
        // are required.
        request.Content = JsonContent.Create(new
        {
            amount = NormalizeRequired(amount, "请输入提现金额"),
            channel = (channel ?? string.Empty).Trim(),
            withdraw_account_id = NormalizeRequired(withdrawAccountId, "请选择收款账户"),
            pay_password = payPassword ?? string.Empty,
            client_request_id = (clientRequestId ?? string.Empty).Trim(),
        }, options: JsonOptions);
        return await SendAsync<WalletWithdrawOrder>(request, "提交提现申请", cancellationToken)
            ?? throw new ApiRequestException("提交提现申请失败，服务器未返回订单");
    }

    public Task<WalletWithdrawOrder> GetWithdrawOrderAsync(LoginSession session, string orderId, CancellationToken cancellationToken = default)
        => GetOrderAsync<WalletWithdrawOrder>(session, "/wallet/withdraw-orders/", orderId, "获取提现订单", cancellationToken);

    public async Task<WalletWithdrawOrdersPage> GetWithdrawOrdersAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/withdraw-orders?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取提现记录", cancellationToken);
        return new WalletWithdrawOrdersPage
        {
            Items = ApiPagePayload.List<WalletWithdrawOrder>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// The account list is not paged, but ApiPagePayload.List still extracts the items from Data.
    /// </summary>
    public async Task<IReadOnlyList<WalletWithdrawAccount>> GetWithdrawAccountsAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/wallet/withdraw-accounts");
        var data = await SendAsync<JsonElement>(request, "获取收款账户", cancellationToken);
        return ApiPagePayload.List<WalletWithdrawAccount>(data, JsonOptions);
    }

    public async Task<WalletWithdrawAccount> CreateWithdrawAccountAsync(LoginSession session, WalletWithdrawAccountInput input, CancellationToken cancellationToken = default)
    {
        // A null input throws ArgumentNullException, not ApiRequestException, and this happens
        // before any request is built.
        ArgumentNullException.ThrowIfNull(input);
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/withdraw-accounts");
        // The input object is serialized as-is; its JsonPropertyName attributes supply the
        // snake_case field names.
        request.Content = JsonContent.Create(input, options: JsonOptions);
        // With no Data, the fallback account is fully empty, including its Id.
        return await SendAsync<WalletWithdrawAccount>(request, "添加收款账户", cancellationToken) ?? new WalletWithdrawAccount();
    }

    public async Task<WalletWithdrawAccount> UpdateWithdrawAccountAsync(LoginSession session, string accountId, WalletWithdrawAccountInput input, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(input);
        var id = NormalizeRequired(accountId, "收款账户无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/wallet/withdraw-accounts/{Uri.EscapeDataString(id)}");
        request.Content = JsonContent.Create(input, options: JsonOptions);
        // With no Data on an update, the fallback keeps the Id that was edited.
        return await SendAsync<WalletWithdrawAccount>(request, "修改收款账户", cancellationToken) ?? new WalletWithdrawAccount { Id = id };
    }

    public async Task DeleteWithdrawAccountAsync(LoginSession session, string accountId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(accountId, "收款账户无效");
        using var request = CreateRequest(session, HttpMethod.Delete, $"/wallet/withdraw-accounts/{Uri.EscapeDataString(id)}");
        // Data is discarded; the delete is treated as done once SendAsync returns.
        await SendAsync<JsonElement>(request, "删除收款账户", cancellationToken);
    }

    public async Task SetDefaultWithdrawAccountAsync(LoginSession session, string accountId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(accountId, "收款账户无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/wallet/withdraw-accounts/{Uri.EscapeDataString(id)}/default");
        // No body is sent; the account id in the path is the whole request.
        await SendAsync<JsonElement>(request, "设为默认收款账户", cancellationToken);
    }

    /// <summary>
    /// The pay-password calls use one path: POST sets, PUT changes, and the verify and reset
    /// subpaths post to it. None of them trims the password.
    /// </summary>
    public async Task SetPayPasswordAsync(LoginSession session, string payPassword, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/pay-password");
        request.Content = JsonContent.Create(new { pay_password = payPassword ?? string.Empty }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "设置支付密码", cancellationToken);
    }

    public async Task ChangePayPasswordAsync(LoginSession session, string oldPayPassword, string newPayPassword, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Put, "/wallet/pay-password");
        request.Content = JsonContent.Create(new
        {
            old_pay_password = oldPayPassword ?? string.Empty,
            new_pay_password = newPayPassword ?? string.Empty,
        }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "修改支付密码", cancellationToken);
    }

    public async Task VerifyPayPasswordAsync(LoginSession session, string payPassword, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/pay-password/verify");
        request.Content = JsonContent.Create(new { pay_password = payPassword ?? string.Empty }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "验证支付密码", cancellationToken);
    }

    public async Task<WalletSmsCodeResult> SendPayPasswordResetSmsCodeAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/pay-password/sms-code");
        // A null Data gives a result with an empty mobile and zero intervals.
        return await SendAsync<WalletSmsCodeResult>(request, "发送验证码", cancellationToken) ?? new WalletSmsCodeResult();
    }

    public async Task ResetPayPasswordBySmsAsync(LoginSession session, string code, string newPayPassword, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/pay-password/reset");
        // The SMS code is trimmed and required, while the new password is passed through
        // untouched.
        request.Content = JsonContent.Create(new
        {
            code = NormalizeRequired(code, "请输入验证码"),
            new_pay_password = newPayPassword ?? string.Empty,
        }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "重置支付密码", cancellationToken);
    }

    public async Task<RedPacketItem> SendRedPacketAsync(LoginSession session, RedPacketSendRequest requestBody, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(requestBody);
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/red-packets");
        // The request object is serialized directly, and a null Data throws because a sent packet
        // must be returned.
        request.Content = JsonContent.Create(requestBody, options: JsonOptions);
        return await SendAsync<RedPacketItem>(request, "发红包", cancellationToken)
            ?? throw new ApiRequestException("发红包失败，服务器未返回红包");
    }

    public Task<RedPacketItem> GetRedPacketDetailAsync(LoginSession session, string packetId, CancellationToken cancellationToken = default)
        => GetOrderAsync<RedPacketItem>(session, "/wallet/red-packets/", packetId, "获取红包详情", cancellationToken);

    public async Task<RedPacketClaimItem> ClaimRedPacketAsync(LoginSession session, string packetId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(packetId, "红包无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/wallet/red-packets/{Uri.EscapeDataString(id)}/claim");
        // With no Data, the fallback claim records only which packet was claimed.
        return await SendAsync<RedPacketClaimItem>(request, "领取红包", cancellationToken) ?? new RedPacketClaimItem { RedPacketId = id };
    }

    public async Task<RedPacketClaimsPage> GetRedPacketClaimsPageAsync(LoginSession session, string packetId, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        // The packet ID is checked before paging, so a blank ID throws even when the page
        // arguments are valid.
        var id = NormalizeRequired(packetId, "红包无效");
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/wallet/red-packets/{Uri.EscapeDataString(id)}/claims?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取红包领取记录", cancellationToken);
        return new RedPacketClaimsPage
        {
            Items = ApiPagePayload.List<RedPacketClaimItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// Sends money to a friend; the server also posts the transfer message (type 9).
    /// </summary>
    public async Task<WalletTransferItem> CreateTransferAsync(
        LoginSession session,
        string toUserId,
        string amount,
        string remark,
        string payPassword,
        string clientRequestId,
        CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/wallet/transfers");
        // The recipient and amount are required. The remark and request id are trimmed and may be
        // empty.
        request.Content = JsonContent.Create(new
        {
            to_user_id = NormalizeRequired(toUserId, "转账对象无效"),
            amount = NormalizeRequired(amount, "请输入转账金额"),
            remark = (remark ?? string.Empty).Trim(),
            pay_password = payPassword ?? string.Empty,
            client_request_id = (clientRequestId ?? string.Empty).Trim(),
        }, options: JsonOptions);
        return await SendAsync<WalletTransferItem>(request, "转账", cancellationToken)
            ?? throw new ApiRequestException("转账失败，服务器未返回转账记录");
    }

    public Task<WalletTransferItem> GetTransferAsync(LoginSession session, string transferId, CancellationToken cancellationToken = default)
        => GetOrderAsync<WalletTransferItem>(session, "/wallet/transfers/", transferId, "获取转账详情", cancellationToken);

    public async Task<WalletTransferItem> ReceiveTransferAsync(LoginSession session, string transferId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(transferId, "转账无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/wallet/transfers/{Uri.EscapeDataString(id)}/receive");
        // With no Data, the result holds only the transfer Id.
        return await SendAsync<WalletTransferItem>(request, "收款", cancellationToken) ?? new WalletTransferItem { Id = id };
    }

    /// <summary>
    /// Shared GET by ID for orders, packets and transfers. prefix ends in '/', so the escaped ID is
    /// appended directly. Error messages are built from operationName.
    /// </summary>
    private async Task<T> GetOrderAsync<T>(LoginSession session, string prefix, string id, string operationName, CancellationToken cancellationToken)
        where T : class
    {
        var normalized = NormalizeRequired(id, $"{operationName}失败，ID 无效");
        using var request = CreateRequest(session, HttpMethod.Get, prefix + Uri.EscapeDataString(normalized));
        return await SendAsync<T>(request, operationName, cancellationToken)
            ?? throw new ApiRequestException($"{operationName}失败，服务器未返回数据");
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            // The response is disposed once the envelope has been read.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // operationName is forwarded so the reader can word its own errors for this call.
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // HttpClient reports its own timeout as TaskCanceledException. The filter converts it
            // only when the caller's token was not cancelled, so a genuine caller cancellation
            // propagates unchanged.
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // Connection-level failures are rethrown with the original message embedded.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Every path in this class starts with '/wallet', so it is joined to ApiBaseUrl without a
    /// separator. A base URL ending in '/' would therefore produce '//'.
    /// </summary>
    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

    /// <summary>
    /// The page is at least 1, and the size is clamped to 1..100. For example, (-3, 0) becomes (1,
    /// 1), and (2, 250) becomes (2, 100).
    /// </summary>
    private static (int Page, int PageSize) NormalizePage(int page, int pageSize)
        => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));

    /// <summary>
    /// A null value is treated as empty. The caller receives the trimmed value, and that same value
    /// is what gets sent.
    /// </summary>
    private static string NormalizeRequired(string? value, string message)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            throw new ApiRequestException(message);
        }

        return normalized;
    }
}
