/*
 * Friend calls all follow one path: a non-empty ID is checked by NormalizeRequired before any
 * request is built, CreateRequest joins ApiBaseUrl and the path and adds the Bearer token, and
 * SendAsync unwraps the response envelope through ApiResponseReader. Paged calls clamp page and
 * size first, read the payload as a JsonElement, and let ApiPagePayload pull out both the list and
 * the page info. The session is passed into each call and nothing about it is stored. The only
 * state is the HttpClient and the shared serializer options.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Friends;

/// <summary>
/// HTTP calls for friends: detail, remark and tags, user search and friend applications, delete
/// and blacklist. Timeouts and network failures become ApiRequestException; caller cancellation
/// passes through.
/// </summary>
public sealed class FriendService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads. The snake_case anonymous
    /// members sent here (remark, is_black, to_user_id) already begin in lower case, so they go out
    /// unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per service instance, reused by every call.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    /// <summary>
    /// With no data returned this throws, while the update methods below fall back to a stub
    /// detail.
    /// </summary>
    public async Task<FriendDetail> GetDetailAsync(LoginSession session, string friendId, CancellationToken cancellationToken)
    {
        // A null or blank ID throws ApiRequestException before any request is made; the trimmed
        // value is used from here on.
        var id = NormalizeRequired(friendId, "好友 ID 无效");
        // Escaping keeps the ID inside one path segment, e.g. "a/b" becomes "a%2Fb".
        using var request = CreateRequest(session, HttpMethod.Get, $"/friends/{Uri.EscapeDataString(id)}");
        return await SendAsync<FriendDetail>(request, "获取好友资料", cancellationToken)
            ?? throw new ApiRequestException("获取好友资料失败，服务器未返回资料");
    }

    public async Task<FriendDetail> UpdateRemarkAsync(LoginSession session, string friendId, string remark, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(friendId, "好友 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/friends/{Uri.EscapeDataString(id)}/remark");
        // A null remark is sent as "", and "  Bob " is sent as "Bob".
        request.Content = JsonContent.Create(new { remark = (remark ?? string.Empty).Trim() }, options: JsonOptions);
        // If the server returns no data, the result is a FriendDetail with only FriendId set, so
        // callers never get null.
        return await SendAsync<FriendDetail>(request, "修改备注", cancellationToken) ?? new FriendDetail { FriendId = id };
    }

    /// <summary>
    /// Replaces the friend's tags with the given names; blank and repeated names are dropped.
    /// </summary>
    public async Task<FriendDetail> UpdateTagsAsync(LoginSession session, string friendId, IEnumerable<string> tagNames, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(friendId, "好友 ID 无效");
        // A null list becomes empty, so "tags": [] is sent. Names are trimmed before Distinct, so
        // [" a", "a", "", null, "b"] becomes ["a", "b"]. Ordinal comparison keeps "A" and "a" as
        // two tags.
        var tags = (tagNames ?? [])
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Select(name => name.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        using var request = CreateRequest(session, HttpMethod.Put, $"/friends/{Uri.EscapeDataString(id)}/tags");
        request.Content = JsonContent.Create(new { tags }, options: JsonOptions);
        return await SendAsync<FriendDetail>(request, "设置好友标签", cancellationToken) ?? new FriendDetail { FriendId = id };
    }

    public async Task DeleteFriendAsync(LoginSession session, string friendId, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(friendId, "好友 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Delete, $"/friends/{Uri.EscapeDataString(id)}");
        // The returned data is ignored; only a thrown error means the delete failed.
        await SendAsync<JsonElement>(request, "删除好友", cancellationToken);
    }

    /// <summary>
    /// Example: page 0 with pageSize 500 is sent as page=1&amp;page_size=100.
    /// </summary>
    public async Task<FriendPage> GetBlacklistPageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/friends/blacklist?page={page}&page_size={pageSize}");
        // Read as a raw element so the list and the page info come from the same payload.
        var data = await SendAsync<JsonElement>(request, "获取黑名单", cancellationToken);
        return new FriendPage
        {
            Items = ApiPagePayload.List<FriendListItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    public async Task SetBlacklistedAsync(LoginSession session, string friendId, bool isBlack, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(friendId, "好友 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/friends/{Uri.EscapeDataString(id)}/black");
        request.Content = JsonContent.Create(new { is_black = isBlack }, options: JsonOptions);
        // The operation name picked here appears in any timeout message.
        await SendAsync<JsonElement>(request, isBlack ? "加入黑名单" : "移出黑名单", cancellationToken);
    }

    /// <summary>
    /// An application addressed to the current user is marked incoming.
    /// </summary>
    public async Task<FriendApplicationsPage> GetApplicationsPageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/friends/applications?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取好友申请", cancellationToken);
        // The server sends no direction, so it is worked out in the loop below.
        var items = ApiPagePayload.List<FriendApplicationItem>(data, JsonOptions);
        foreach (var item in items)
        {
            // Ordinal, case-sensitive match against the session's user. An application the current
            // user sent gets false.
            item.IsIncoming = string.Equals(item.ToUserId, session.UserId, StringComparison.Ordinal);
        }

        return new FriendApplicationsPage
        {
            Items = items,
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// True when the server added the friend at once (the user asks no verification), false when
    /// an application now waits for them.
    /// </summary>
    public async Task<bool> SendApplicationAsync(LoginSession session, string userId, string message, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(userId, "用户 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Post, "/friends/applications");
        request.Content = JsonContent.Create(new { to_user_id = id, message = (message ?? string.Empty).Trim() }, options: JsonOptions);
        var data = await SendAsync<JsonElement>(request, "发送好友申请", cancellationToken);
        // Only a JSON true counts. A missing "added", the string "true", or data that is not an
        // object all give false.
        return data.ValueKind == JsonValueKind.Object && data.TryGetProperty("added", out var added) && added.ValueKind == JsonValueKind.True;
    }

    public async Task HandleApplicationAsync(LoginSession session, string applicationId, bool approved, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(applicationId, "好友申请无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/friends/applications/{Uri.EscapeDataString(id)}/handle");
        request.Content = JsonContent.Create(new { approved }, options: JsonOptions);
        await SendAsync<JsonElement>(request, approved ? "同意好友申请" : "拒绝好友申请", cancellationToken);
    }

    public async Task<int> GetApplicationUnreadCountAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/friends/applications/unread-count");
        var data = await SendAsync<JsonElement>(request, "获取好友申请未读数", cancellationToken);
        // A missing unread_count gives 0, and a negative one is clamped, e.g. -3 becomes 0.
        return Math.Max(0, ApiPagePayload.Int(data, "unread_count") ?? 0);
    }

    public async Task ClearApplicationUnreadAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/friends/applications/read");
        await SendAsync<JsonElement>(request, "清除好友申请未读", cancellationToken);
    }

    /// <summary>
    /// A blank keyword gives no users without asking the server.
    /// </summary>
    public async Task<IReadOnlyList<FriendSearchUser>> SearchUsersAsync(LoginSession session, string keyword, CancellationToken cancellationToken)
    {
        // Whitespace around the keyword is dropped before both the blank check and the query.
        var normalized = (keyword ?? string.Empty).Trim();
        if (normalized.Length == 0)
        {
            return [];
        }

        // The keyword is URL-escaped, e.g. "a b" is sent as "a%20b".
        using var request = CreateRequest(session, HttpMethod.Get, $"/users/search?keyword={Uri.EscapeDataString(normalized)}");
        var data = await SendAsync<JsonElement>(request, "搜索用户", cancellationToken);
        return ApiPagePayload.List<FriendSearchUser>(data, JsonOptions);
    }

    public async Task<IReadOnlyList<FriendTagSummary>> GetTagsAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/friends/tags");
        var data = await SendAsync<JsonElement>(request, "获取好友标签", cancellationToken);
        return ApiPagePayload.List<FriendTagSummary>(data, JsonOptions);
    }

    public async Task<FriendTagFriendsPage> GetTagFriendsPageAsync(LoginSession session, string tagId, int page, int pageSize, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(tagId, "标签无效");
        (page, pageSize) = NormalizePage(page, pageSize);
        using var request = CreateRequest(session, HttpMethod.Get, $"/friends/tags/{Uri.EscapeDataString(id)}/friends?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取标签好友", cancellationToken);
        // The tag is only deserialized when both the data and its "tag" member are JSON objects.
        var tag = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("tag", out var rawTag) && rawTag.ValueKind == JsonValueKind.Object
            ? rawTag.Deserialize<FriendTagSummary>(JsonOptions)
            : null;
        return new FriendTagFriendsPage
        {
            Tag = tag ?? new FriendTagSummary(),
            Items = ApiPagePayload.List<FriendListItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    /// <summary>
    /// Shared send path for every call. The response is disposed once the envelope is read, and
    /// envelope.Data may be default when the server returns no data.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            // Reading the envelope also goes through ApiResponseReader; any error it throws passes
            // through unchanged.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only when the caller did not cancel, meaning HttpClient's own timeout fired.
            // A caller cancellation skips this filter and propagates.
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // The underlying message is kept; the original exception is not attached as the inner
            // exception.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// ApiBaseUrl is joined verbatim, so a base ending in "/" yields a doubled slash before the
    /// path.
    /// </summary>
    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

    /// <summary>
    /// Pages start at 1 and page size stays within 1..100.
    /// </summary>
    private static (int Page, int PageSize) NormalizePage(int page, int pageSize)
        => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));

    /// <summary>
    /// Returns the trimmed value, so "  42 " becomes "42"; null, "" and whitespace all throw with
    /// the given message.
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
