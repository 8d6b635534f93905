/*
 * Wraps the server's moments endpoints for a signed-in session: feeds, detail, comments,
 * interactions, likes, notifications, create and delete. Each public method trims and escapes its
 * ids and builds a URL under session.ApiBaseUrl. It then creates a Bearer-token request and passes
 * it to SendAsync, which reads the response envelope and returns its data. Most methods substitute
 * an empty page, an empty string or a default when the data is null. Blank required ids throw
 * ApiRequestException before anything is sent.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Moments;

public sealed class MomentService
{
    /// <summary>
    /// Web defaults mean camelCase property names and case-insensitive reads, used for both request
    /// bodies and responses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Created once per service instance and shared by every request it sends.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();

    public async Task<MomentFeedPage> GetFeedAsync(LoginSession session, string? cursor, int limit, CancellationToken cancellationToken)
    {
        // BuildPageUrl adds an escaped cursor, which is empty when null, and a limit clamped to
        // the range 1 to 50.
        var url = BuildPageUrl($"{session.ApiBaseUrl}/moments/feed", cursor, limit);
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, url);
        // A null data field yields an empty page instead of null.
        return await SendAsync<MomentFeedPage>(request, "获取朋友圈", cancellationToken) ?? new MomentFeedPage();
    }

    public async Task<MomentFeedPage> GetUserFeedAsync(LoginSession session, string userId, string? cursor, int limit, CancellationToken cancellationToken)
    {
        var normalizedUserId = NormalizeRequired(userId, "用户 ID 无效");
        var url = BuildPageUrl(
            $"{session.ApiBaseUrl}/moments/users/{Uri.EscapeDataString(normalizedUserId)}",
            cursor,
            limit);
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, url);
        return await SendAsync<MomentFeedPage>(request, "获取用户朋友圈", cancellationToken) ?? new MomentFeedPage();
    }

    public async Task<MomentDetailPayload> GetDetailAsync(LoginSession session, string momentId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Get,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}");
        return await SendAsync<MomentDetailPayload>(request, "获取朋友圈详情", cancellationToken) ?? new MomentDetailPayload();
    }

    public async Task<MomentCommentPage> GetCommentsAsync(LoginSession session, string momentId, string afterCommentId, int limit, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        // Builds its own query because paging here uses after_comment_id. The limit is still
        // clamped, so 0 becomes 1 and 200 becomes 50.
        var url = $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/comments?after_comment_id={Uri.EscapeDataString(afterCommentId ?? string.Empty)}&limit={Math.Clamp(limit, 1, 50)}";
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, url);
        return await SendAsync<MomentCommentPage>(request, "获取朋友圈评论", cancellationToken) ?? new MomentCommentPage();
    }

    public async Task<MomentInteractionPage> GetInteractionsAsync(LoginSession session, string momentId, string? cursor, int limit, int interactionType, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        // interactionType is sent unchecked as a number.
        var url = $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/interactions?cursor={Uri.EscapeDataString(cursor ?? string.Empty)}&limit={Math.Clamp(limit, 1, 50)}&interaction_type={interactionType}";
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, url);
        return await SendAsync<MomentInteractionPage>(request, "获取朋友圈互动", cancellationToken) ?? new MomentInteractionPage();
    }

    public async Task<string> CreateAsync(LoginSession session, CreateMomentRequest requestBody, CancellationToken cancellationToken)
    {
        using var request = CreateAuthorizedRequest(session, HttpMethod.Post, $"{session.ApiBaseUrl}/moments");
        // requestBody is sent as is, with no local checks.
        request.Content = JsonContent.Create(requestBody, options: JsonOptions);
        var result = await SendAsync<MomentCreateResult>(request, "发布朋友圈", cancellationToken);
        // An absent result or id gives an empty string.
        return result?.MomentId ?? string.Empty;
    }

    public async Task<bool> LikeAsync(LoginSession session, string momentId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Post,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/like");
        var result = await SendAsync<MomentLikeResult>(request, "点赞朋友圈", cancellationToken);
        // With no data, true is returned, which is the state a successful like would give.
        return result?.Liked ?? true;
    }

    public async Task<bool> UnlikeAsync(LoginSession session, string momentId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Delete,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/like");
        var result = await SendAsync<MomentLikeResult>(request, "取消点赞朋友圈", cancellationToken);
        // With no data, false is returned, meaning the moment is treated as not liked.
        return result?.Liked ?? false;
    }

    public async Task<string> CommentAsync(LoginSession session, string momentId, string content, string? replyUserId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        // Content is checked the same way as an id, so a blank comment throws before the request
        // is built.
        var normalizedContent = NormalizeRequired(content, "评论内容不能为空");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Post,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/comments");
        request.Content = JsonContent.Create(new CommentMomentRequest
        {
            Content = normalizedContent,
            ReplyUserId = string.IsNullOrWhiteSpace(replyUserId) ? "0" : replyUserId.Trim()
        }, options: JsonOptions);

        var result = await SendAsync<MomentCommentResult>(request, "发表评论", cancellationToken);
        return result?.CommentId ?? string.Empty;
    }

    public async Task DeleteCommentAsync(LoginSession session, string momentId, string commentId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        var normalizedCommentId = NormalizeRequired(commentId, "评论 ID 无效");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Delete,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}/comments/{Uri.EscapeDataString(normalizedCommentId)}");
        // The JsonElement data is discarded. Only exceptions from SendAsync reach the caller.
        await SendAsync<JsonElement>(request, "删除评论", cancellationToken);
    }

    public async Task DeleteAsync(LoginSession session, string momentId, CancellationToken cancellationToken)
    {
        var normalizedMomentId = NormalizeRequired(momentId, "朋友圈动态 ID 无效");
        using var request = CreateAuthorizedRequest(
            session,
            HttpMethod.Delete,
            $"{session.ApiBaseUrl}/moments/{Uri.EscapeDataString(normalizedMomentId)}");
        await SendAsync<JsonElement>(request, "删除朋友圈", cancellationToken);
    }

    public async Task<int> GetNotificationUnreadCountAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, $"{session.ApiBaseUrl}/moments/notifications/unread-count");
        var result = await SendAsync<MomentUnreadCountResult>(request, "获取朋友圈通知未读数", cancellationToken);
        // Missing data counts as 0 unread.
        return result?.UnreadCount ?? 0;
    }

    public async Task<MomentNotificationPage> GetNotificationsAsync(LoginSession session, string? cursor, int limit, CancellationToken cancellationToken)
    {
        // Notifications page by cursor and limit, the same way as the feeds.
        var url = BuildPageUrl($"{session.ApiBaseUrl}/moments/notifications", cursor, limit);
        using var request = CreateAuthorizedRequest(session, HttpMethod.Get, url);
        return await SendAsync<MomentNotificationPage>(request, "获取朋友圈通知", cancellationToken) ?? new MomentNotificationPage();
    }

    public async Task MarkNotificationsReadAsync(LoginSession session, CancellationToken cancellationToken)
    {
        using var request = CreateAuthorizedRequest(session, HttpMethod.Post, $"{session.ApiBaseUrl}/moments/notifications/read");
        // The request is sent with no body.
        await SendAsync<JsonElement>(request, "朋友圈通知已读", cancellationToken);
    }

    private async Task<T> SendAsync<T>(HttpRequestMessage request, string operationName, CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive. ApiResponseReader.ReadAsync
            // then reads the body while the response is still undisposed.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<T>(response, JsonOptions, operationName, cancellationToken);
            // Data can be null for reference types, which is why callers apply ?? defaults.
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

    /// <summary>
    /// The caller owns the returned message and disposes it with using after SendAsync completes.
    /// </summary>
    private static HttpRequestMessage CreateAuthorizedRequest(LoginSession session, HttpMethod method, string url)
        => new(method, url)
        {
            Headers = { Authorization = new AuthenticationHeaderValue("Bearer", session.Token) }
        };

    private static string BuildPageUrl(string baseUrl, string? cursor, int limit)
        => $"{baseUrl}?cursor={Uri.EscapeDataString(cursor ?? string.Empty)}&limit={Math.Clamp(limit, 1, 50)}";

    /// <summary>
    /// Trims the value and throws ApiRequestException with the given message when nothing remains.
    /// For example, "  42 " gives "42", while null or "   " throws.
    /// </summary>
    private static string NormalizeRequired(string? value, string message)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalized))
        {
            throw new ApiRequestException(message);
        }

        return normalized;
    }
}
