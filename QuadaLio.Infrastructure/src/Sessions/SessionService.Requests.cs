using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Sessions;

/// <summary>
/// HTTP calls for conversation folders and per-conversation settings (pin, mute, folder) and
/// deleting a conversation from the list. Chat type 1 is private, 2 group.
/// </summary>
public sealed partial class SessionService
{
    private static readonly JsonSerializerOptions RequestJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    /// <summary>
    /// One page of the conversation list, or of one folder's conversations when a folder id is
    /// given.
    /// </summary>
    public async Task<SessionPage> GetSessionsPageAsync(LoginSession session, int page, int pageSize, string? sessionGroupId, CancellationToken cancellationToken = default)
    {
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        var query = $"/sessions?page={page}&page_size={pageSize}";
        if (!string.IsNullOrWhiteSpace(sessionGroupId))
        {
            query += "&session_group_id=" + Uri.EscapeDataString(sessionGroupId.Trim());
        }

        using var request = CreateRequest(session, HttpMethod.Get, query);
        var data = await SendAsync<JsonElement>(request, "获取会话列表", cancellationToken);
        return ParseSessionsPage(data, session.ApiBaseUrl, page, pageSize);
    }

    public async Task<IReadOnlyList<SessionGroupItem>> GetSessionGroupsAsync(LoginSession session, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Get, "/sessions/groups");
        var data = await SendAsync<JsonElement>(request, "获取会话分组", cancellationToken);
        return ApiPagePayload.List<SessionGroupItem>(data, RequestJsonOptions);
    }

    public async Task<SessionGroupItem> CreateSessionGroupAsync(LoginSession session, string name, int sort, CancellationToken cancellationToken = default)
    {
        using var request = CreateRequest(session, HttpMethod.Post, "/sessions/groups");
        request.Content = JsonContent.Create(new { name = NormalizeRequired(name, "请输入分组名称"), sort }, options: RequestJsonOptions);
        return await SendAsync<SessionGroupItem>(request, "创建会话分组", cancellationToken)
            ?? throw new ApiRequestException("创建会话分组失败，服务器未返回分组");
    }

    public async Task<SessionGroupItem> UpdateSessionGroupAsync(LoginSession session, string groupId, string name, int sort, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "会话分组无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/sessions/groups/{Uri.EscapeDataString(id)}");
        request.Content = JsonContent.Create(new { name = NormalizeRequired(name, "请输入分组名称"), sort }, options: RequestJsonOptions);
        return await SendAsync<SessionGroupItem>(request, "修改会话分组", cancellationToken)
            ?? new SessionGroupItem { Id = id, Name = name.Trim(), Sort = sort };
    }

    public async Task DeleteSessionGroupAsync(LoginSession session, string groupId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(groupId, "会话分组无效");
        using var request = CreateRequest(session, HttpMethod.Delete, $"/sessions/groups/{Uri.EscapeDataString(id)}");
        await SendAsync<JsonElement>(request, "删除会话分组", cancellationToken);
    }

    public Task SetPinnedAsync(LoginSession session, int chatType, string targetId, bool pinned, CancellationToken cancellationToken = default)
        => UpdateSettingAsync(session, chatType, targetId, new { is_pinned = pinned }, pinned ? "置顶会话" : "取消置顶", cancellationToken);

    public Task SetMutedAsync(LoginSession session, int chatType, string targetId, bool muted, CancellationToken cancellationToken = default)
        => UpdateSettingAsync(session, chatType, targetId, new { is_muted = muted }, muted ? "开启免打扰" : "关闭免打扰", cancellationToken);

    /// <summary>
    /// A blank folder id takes the conversation out of its folder.
    /// </summary>
    public Task MoveToSessionGroupAsync(LoginSession session, int chatType, string targetId, string? sessionGroupId, CancellationToken cancellationToken = default)
        => UpdateSettingAsync(session, chatType, targetId, new { session_group_id = (sessionGroupId ?? string.Empty).Trim() }, "移动会话分组", cancellationToken);

    /// <summary>
    /// Removes the conversation from the list only; messages stay on the server.
    /// </summary>
    public async Task DeleteConversationAsync(LoginSession session, int chatType, string targetId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(targetId, "会话无效");
        using var request = CreateRequest(session, HttpMethod.Delete, $"/sessions/{chatType}/{Uri.EscapeDataString(id)}");
        await SendAsync<JsonElement>(request, "删除会话", cancellationToken);
    }

    /// <summary>
    /// Clears the conversation's history for this account on every device: the server records
    /// the newest sequence as the clear point and returns it (0 when it sent none). Messages at or
    /// below it are no longer delivered.
    /// </summary>
    public async Task<long> ClearHistoryAsync(LoginSession session, int chatType, string targetId, CancellationToken cancellationToken = default)
    {
        var id = NormalizeRequired(targetId, "会话无效");
        using var request = CreateRequest(session, HttpMethod.Post, "/messages/clear");
        request.Content = JsonContent.Create(new { chat_type = chatType, target_id = id }, options: RequestJsonOptions);
        var data = await SendAsync<JsonElement>(request, "清空聊天记录", cancellationToken);
        if (data.ValueKind == JsonValueKind.Object
            && data.TryGetProperty("clear_seq", out var clearSeq)
            && long.TryParse(clearSeq.ToString(), out var value))
        {
            return value;
        }

        return 0;
    }

    private async Task UpdateSettingAsync(LoginSession session, int chatType, string targetId, object payload, string operationName, CancellationToken cancellationToken)
    {
        var id = NormalizeRequired(targetId, "会话无效");
        using var request = CreateRequest(session, HttpMethod.Put, $"/sessions/{chatType}/{Uri.EscapeDataString(id)}/setting");
        request.Content = JsonContent.Create(payload, payload.GetType(), options: RequestJsonOptions);
        await SendAsync<JsonElement>(request, operationName, cancellationToken);
    }

    private async Task<T?> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, RequestJsonOptions, operationName, cancellationToken);
            return envelope.Data;
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException($"网络连接失败：{exception.Message}");
        }
    }

    private static HttpRequestMessage CreateRequest(LoginSession session, HttpMethod method, string relativePath)
        => new(method, session.ApiBaseUrl + relativePath)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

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
