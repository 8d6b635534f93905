/*
 * Group calls are built from a few shared helpers. CreateRequest joins ApiBaseUrl and the path and
 * adds the Bearer token, NormalizeRequired rejects blank IDs before any request is sent,
 * NormalizeIds cleans member lists, and SendAsync unwraps the response envelope and maps timeouts
 * and network failures. PutGroupAsync serves the info, settings and nickname updates.
 * PostGroupActionAsync serves leave and dissolve, and CreateMemberRequest builds the per-member
 * paths for role and mute. ChatSettingsApiService holds a payload record whose JSON name is fixed
 * by an attribute, so it can go through the settings update.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Groups;

/// <summary>
/// HTTP calls for groups: create, detail and settings, members and their roles and mutes, my
/// nickname, joining, leaving and dissolving. Timeouts and network failures become
/// ApiRequestException; caller cancellation passes through.
/// </summary>
public sealed class GroupService
{
    /// <summary>
    /// Web defaults write camelCase names; snake_case anonymous members such as member_ids already
    /// start in lower case and go out unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client per service instance, shared by every call.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    /// <summary>
    /// The name is only trimmed (null becomes ""), so a blank name is left for the server to
    /// reject.
    /// </summary>
    public async Task<GroupListItem> CreateAsync(LoginSession session, string name, IEnumerable<string> memberIds, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/groups");
        request.Content = JsonContent.Create(new
        {
            name = (name ?? string.Empty).Trim(),
            member_ids = NormalizeIds(memberIds),
        }, options: JsonOptions);
        // No data returned means there is no created group to give back, so this throws.
        return await SendAsync<GroupListItem>(request, "创建群聊", cancellationToken)
            ?? throw new ApiRequestException("创建群聊失败，服务器未返回群资料");
    }

    public async Task<GroupPage> GetMyGroupsPageAsync(LoginSession session, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        (page, pageSize) = NormalizePage(page, pageSize);
        // Example: page -2 with pageSize 0 is sent as page=1&page_size=1.
        using var request = CreateRequest(session, HttpMethod.Get, $"/groups/mine?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取群聊列表", cancellationToken);
        return new GroupPage
        {
            Items = ApiPagePayload.List<GroupListItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    public async Task<GroupListItem> GetDetailAsync(LoginSession session, string groupId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Get, $"/groups/{Uri.EscapeDataString(id)}");
        // Throws on no data, like CreateAsync.
        return await SendAsync<GroupListItem>(request, "获取群资料", cancellationToken)
            ?? throw new ApiRequestException("获取群资料失败，服务器未返回群资料");
    }

    /// <summary>
    /// Changes name, notice or description. The payload is serialized with web defaults, so
    /// anonymous-object names go out camel-cased.
    /// </summary>
    public Task<GroupListItem> UpdateInfoAsync(LoginSession session, string groupId, object payload, CancellationToken cancellationToken = default)
        => PutGroupAsync(session, groupId, string.Empty, payload, "更新群资料", cancellationToken);

    /// <summary>
    /// Management switches and limits; the payload is camel-cased, e.g. { messageRateLimit = 10 }.
    /// </summary>
    public Task<GroupListItem> UpdateSettingsAsync(LoginSession session, string groupId, object payload, CancellationToken cancellationToken = default)
        => PutGroupAsync(session, groupId, "/settings", payload, "更新群设置", cancellationToken);

    /// <summary>
    /// The nickname is trimmed. Going through PutGroupAsync, this returns the updated group and
    /// throws if the server sends none.
    /// </summary>
    public Task<GroupListItem> UpdateMyNicknameAsync(LoginSession session, string groupId, string nickname, CancellationToken cancellationToken = default)
        => PutGroupAsync(session, groupId, "/my-nickname", new { nickname = (nickname ?? string.Empty).Trim() }, "修改群昵称", cancellationToken);

    public async Task<GroupMemberPage> GetMembersPageAsync(LoginSession session, string groupId, int page, int pageSize, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        (page, pageSize) = NormalizePage(page, pageSize);
        // Both values were clamped on the line above, so the query never carries a page below 1.
        using var request = CreateRequest(session, HttpMethod.Get, $"/groups/{Uri.EscapeDataString(id)}/members?page={page}&page_size={pageSize}");
        var data = await SendAsync<JsonElement>(request, "获取群成员", cancellationToken);
        return new GroupMemberPage
        {
            Items = ApiPagePayload.List<GroupMemberItem>(data, JsonOptions),
            PageInfo = ApiPagePayload.Info(data, page, pageSize),
        };
    }

    public async Task<GroupMemberStatus> GetMemberStatusAsync(LoginSession session, string groupId, string userId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        var uid = NormalizeRequired(userId, "用户 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Get, $"/groups/{Uri.EscapeDataString(id)}/members/{Uri.EscapeDataString(uid)}/status");
        // Falls back to a status with only UserId set instead of null.
        return await SendAsync<GroupMemberStatus>(request, "获取群成员状态", cancellationToken)
            ?? new GroupMemberStatus { UserId = uid };
    }

    public async Task AddMembersAsync(LoginSession session, string groupId, IEnumerable<string> userIds, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/groups/{Uri.EscapeDataString(id)}/members");
        // The IDs are normalized, and an empty list is still sent as "user_ids": [].
        request.Content = JsonContent.Create(new { user_ids = NormalizeIds(userIds) }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "邀请群成员", cancellationToken);
    }

    public async Task RemoveMembersAsync(LoginSession session, string groupId, IEnumerable<string> userIds, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        // This DELETE carries a JSON body with the user IDs to remove.
        using var request = CreateRequest(session, HttpMethod.Delete, $"/groups/{Uri.EscapeDataString(id)}/members");
        request.Content = JsonContent.Create(new { user_ids = NormalizeIds(userIds) }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "移出群成员", cancellationToken);
    }

    /// <summary>
    /// Role 1 is member and 2 admin; the owner role is not set this way.
    /// </summary>
    public async Task SetMemberRoleAsync(LoginSession session, string groupId, string userId, int role, CancellationToken cancellationToken = default)
    {
        // CreateMemberRequest checks both IDs before the body is attached. The role value itself
        // is not checked here.
        using var request = CreateMemberRequest(session, HttpMethod.Put, groupId, userId, "/role");
        request.Content = JsonContent.Create(new { role }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "设置群管理员", cancellationToken);
    }

    /// <summary>
    /// Mutes a member for the given number of seconds; zero or less means until lifted.
    /// </summary>
    public async Task MuteMemberAsync(LoginSession session, string groupId, string userId, long durationSeconds, string reason, CancellationToken cancellationToken = default)
    {
        using var request = CreateMemberRequest(session, HttpMethod.Put, groupId, userId, "/mute");
        // The duration is clamped to 0 or more, e.g. -60 is sent as 0. The reason is trimmed, and
        // null becomes "".
        request.Content = JsonContent.Create(new
        {
            duration_seconds = Math.Max(0, durationSeconds),
            reason = (reason ?? string.Empty).Trim(),
        }, options: JsonOptions);
        await SendAsync<JsonElement>(request, "禁言群成员", cancellationToken);
    }

    public async Task UnmuteMemberAsync(LoginSession session, string groupId, string userId, CancellationToken cancellationToken = default)
    {
        // The same /mute path as muting, but with DELETE and no body.
        using var request = CreateMemberRequest(session, HttpMethod.Delete, groupId, userId, "/mute");
        await SendAsync<JsonElement>(request, "解除禁言", cancellationToken);
    }

    public async Task<JoinGroupResult> ApplyJoinAsync(LoginSession session, string groupId, string message, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/groups/{Uri.EscapeDataString(id)}/join");
        request.Content = JsonContent.Create(new { message = (message ?? string.Empty).Trim() }, options: JsonOptions);
        // Falls back to a result holding only GroupId when the server returns no data.
        return await SendAsync<JoinGroupResult>(request, "申请加入群聊", cancellationToken)
            ?? new JoinGroupResult { GroupId = id };
    }

    /// <summary>
    /// Leave and dissolve both go through PostGroupActionAsync and send no body.
    /// </summary>
    public Task LeaveAsync(LoginSession session, string groupId, CancellationToken cancellationToken = default)
        => PostGroupActionAsync(session, groupId, "/leave", "退出群聊", cancellationToken);

    public Task DissolveAsync(LoginSession session, string groupId, CancellationToken cancellationToken = default)
        => PostGroupActionAsync(session, groupId, "/dissolve", "解散群聊", cancellationToken);

    public async Task<GroupQrCodeInfo> GetQrCodeAsync(LoginSession session, string groupId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Get, $"/groups/{Uri.EscapeDataString(id)}/qr-code");
        // No data means no QR code to show, so this throws.
        return await SendAsync<GroupQrCodeInfo>(request, "获取群二维码", cancellationToken)
            ?? throw new ApiRequestException("获取群二维码失败，服务器未返回二维码");
    }

    /// <summary>
    /// An empty suffix targets the group itself, e.g. PUT /groups/7, while "/settings" gives PUT
    /// /groups/7/settings. The payload must be non-null because its runtime type is read.
    /// </summary>
    private async Task<GroupListItem> PutGroupAsync(LoginSession session, string groupId, string suffix, object payload, string operationName, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/groups/{Uri.EscapeDataString(id)}{suffix}");
        // Serialized as its runtime type, so attributes such as the JsonPropertyName on
        // ChatSettingsApiService's record apply.
        request.Content = JsonContent.Create(payload, payload.GetType(), options: JsonOptions);
        // Every PUT here must return the group; null data throws with the operation name in the
        // message.
        return await SendAsync<GroupListItem>(request, operationName, cancellationToken)
            ?? throw new ApiRequestException($"{operationName}失败，服务器未返回群资料");
    }

    /// <summary>
    /// The returned data is ignored; success is the absence of an exception.
    /// </summary>
    private async Task PostGroupActionAsync(LoginSession session, string groupId, string suffix, string operationName, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        using var request = CreateRequest(session, HttpMethod.Post, $"/groups/{Uri.EscapeDataString(id)}{suffix}");
        await SendAsync<JsonElement>(request, operationName, cancellationToken);
    }

    /// <summary>
    /// The group ID is checked before the user ID, so when both are blank the group error is
    /// reported.
    /// </summary>
    private HttpRequestMessage CreateMemberRequest(LoginSession session, HttpMethod method, string groupId, string userId, string suffix)
    {
        var id = NormalizeRequired(groupId, "群聊 ID 无效");
        var uid = NormalizeRequired(userId, "用户 ID 无效");
        return CreateRequest(session, method, $"/groups/{Uri.EscapeDataString(id)}/members/{Uri.EscapeDataString(uid)}{suffix}");
    }

    /// <summary>
    /// Same send path as the other calls. envelope.Data may be default when the server returns no
    /// data.
    /// </summary>
    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The filter lets a caller's own cancellation pass through; only the client timeout
            // lands here.
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // The message is kept, but the original exception is not attached.
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    /// <summary>
    /// ApiBaseUrl is joined verbatim; a base ending in "/" yields a doubled slash.
    /// </summary>
    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

    /// <summary>
    /// Page is at least 1 and size is clamped to 1..100, e.g. (0, 250) becomes (1, 100).
    /// </summary>
    private static (int Page, int PageSize) NormalizePage(int page, int pageSize)
        => (Math.Max(1, page), Math.Clamp(pageSize, 1, 100));

    /// <summary>
    /// Example: [" u1", "u1", "", null, "U1"] becomes ["u1", "U1"]. The ordinal Distinct is
    /// case-sensitive and runs after the trim. A null list gives an empty array.
    /// </summary>
    private static string[] NormalizeIds(IEnumerable<string>? ids)
        => (ids ?? [])
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Returns the trimmed value; null, empty or whitespace input throws ApiRequestException with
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

/// <summary>
/// Request bodies for group chat settings that a plain anonymous object cannot name.
/// </summary>
public static class ChatSettingsApiService
{
    /// <summary>
    /// Serializes as {"ownerAdminSendMuteTipHiddenEnabled": true}; without the attribute, web
    /// defaults would write "enabled".
    /// </summary>
    public sealed record GroupOwnerAdminSendMuteTipHiddenRequest(
        [property: JsonPropertyName("ownerAdminSendMuteTipHiddenEnabled")] bool Enabled);
}
