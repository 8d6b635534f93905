/*
 * Wraps the messaging HTTP API for one signed-in session. It covers history, search, sync, context
 * lookup, pins, forwarding, batch sending, reactions, edits and reports. Each public method builds
 * a URL from session.ApiBaseUrl, attaches the session's bearer token and sends it through the one
 * shared HttpClient. It then lets ApiResponseReader unwrap the response envelope and passes the
 * envelope's data to the static parsers lower down. The parsers are lenient: they accept several
 * alias names per field, and absent or mistyped values become empty strings, zeros, nulls or empty
 * lists rather than errors. Transport timeouts and network failures become ApiRequestException,
 * while a cancellation the caller requested passes through unchanged.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net;
using System.Text;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Media;
using QuadaLio.Infrastructure.Realtime;
using QuadaLio.Shared;
using CallType = QuadaLio.Infrastructure.Calls.PrivateCallTypes;

namespace QuadaLio.Infrastructure.Messages;

/// <summary>
/// The only per-instance state is the HttpClient. Everything from ParseConversationSyncPayload
/// downward is static and works only on the JsonElement and session it is given, except that
/// ParseMessagesPage also updates ConversationClearStore.
/// </summary>
public sealed class MessageService
{
    /// <summary>
    /// One client is created per service instance and reused for every request.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();
    /// <summary>
    /// Web defaults give case-insensitive property matching when reading. When writing, the
    /// camel-case policy leaves the snake_case anonymous property names unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Loads the page of messages older than beforeSeq. Unlike the direction and sync methods,
    /// withGroupInfo defaults to true here. No fallback chat type or target is passed to the
    /// parser, so items lacking their own chat_type or target take the page-level values, or 0 and
    /// empty.
    /// </summary>
    public async Task<HistoryMessagesPage> GetHistoryAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string beforeSeq,
        int limit,
        CancellationToken cancellationToken,
        bool withGroupInfo = true)
    {
        // with_group_info is sent only for group chats (chat type 2). Private history requests
        // leave it out entirely.
        var groupInfoQuery = chatType == 2
            ? $"&with_group_info={withGroupInfo.ToString().ToLowerInvariant()}"
            : string.Empty;
        // Only the string arguments are escaped. chatType and limit are inserted as numbers
        // without any range check, so the server decides what an out-of-range limit means.
        var requestUri = $"{session.ApiBaseUrl}/messages/history?chat_type={chatType}&target_id={Uri.EscapeDataString(targetId)}&before_seq={Uri.EscapeDataString(beforeSeq)}&limit={limit}{groupInfoQuery}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        // The token is set on each request rather than on the shared client's default headers, so
        // the client is never tied to one session's credentials.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            // The response is disposed when the try block ends, after ApiResponseReader has
            // finished reading its body.
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The data is read as a raw JsonElement so that the tolerant hand-written parsers
            // below, not model binding, decide how each field is interpreted.
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取消息记录", cancellationToken);
            return ParseMessagesPage(envelope.Data, session, limit);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The exception filter separates the two kinds of cancellation. If the caller's token
            // fired, the TaskCanceledException propagates unchanged. Any other one, such as the
            // HttpClient timeout, is reported as a timeout ApiRequestException. Every request
            // method in this class uses the same pattern.
            throw new ApiRequestException("获取消息记录超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            // Only the message text of the HttpRequestException is kept. The original exception is
            // not attached as an inner exception.
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Searches the user's text messages in every conversation (GET /search), newest first, one
    /// page at a time.
    /// </summary>
    public async Task<HistoryMessagesPage> SearchMessagesAsync(
        LoginSession session,
        string keyword,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // For example, page 0 or -3 is sent as page 1.
        page = Math.Max(1, page);
        // For example, a page size of 500 is sent as 100, and 0 is sent as 1.
        pageSize = Math.Clamp(pageSize, 1, 100);
        // A null keyword is treated as blank and surrounding spaces are trimmed. There is no local
        // check for a blank keyword, so the server decides how to answer one.
        var requestUri = $"{session.ApiBaseUrl}/search?keyword={Uri.EscapeDataString((keyword ?? string.Empty).Trim())}&type=message&page={page}&page_size={pageSize}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "搜索聊天记录", cancellationToken);
            // The clamped page size, not the caller's raw value, becomes the fallback PageSize
            // when the response omits page_size and limit.
            return ParseMessagesPage(envelope.Data, session, pageSize);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("搜索聊天记录超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Loads messages on one side of anchorSeq. The direction string is only escaped and passed
    /// through, so the server defines which values are accepted. withGroupInfo defaults to false
    /// here, unlike GetHistoryAsync.
    /// </summary>
    public async Task<HistoryMessagesPage> GetHistoryByDirectionAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string anchorSeq,
        string direction,
        int limit,
        CancellationToken cancellationToken,
        bool withGroupInfo = false)
    {
        // Same rule as in GetHistoryAsync: the group-info flag is added only when the chat type is
        // 2.
        var groupInfoQuery = chatType == 2
            ? $"&with_group_info={withGroupInfo.ToString().ToLowerInvariant()}"
            : string.Empty;
        var requestUri = $"{session.ApiBaseUrl}/messages/history-by-direction?chat_type={chatType}&target_id={Uri.EscapeDataString(targetId)}&anchor_seq={Uri.EscapeDataString(anchorSeq)}&direction={Uri.EscapeDataString(direction)}&limit={limit}{groupInfoQuery}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取历史消息", cancellationToken);
            // As in GetHistoryAsync, no fallback chat type or target is given, so per-item or
            // page-level values decide them.
            return ParseMessagesPage(envelope.Data, session, limit);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取历史消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Fetches group messages after afterSeq for this device. The group chat type and groupId are
    /// passed to the parser as fallbacks, so items that omit chat_type or a target id are still
    /// attributed to this group.
    /// </summary>
    public async Task<HistoryMessagesPage> GetGroupSyncAsync(
        LoginSession session,
        string groupId,
        string afterSeq,
        int limit,
        CancellationToken cancellationToken,
        bool withGroupInfo = false,
        bool background = false)
    {
        // Foreground is the default. Only an explicit background call sends the background
        // priority.
        var priority = background ? "background" : "foreground";
        // device_id and priority let the server tell foreground syncs from background ones for
        // this device. background only switches the priority value.
        var requestUri = $"{session.ApiBaseUrl}/sync/group?group_id={Uri.EscapeDataString(groupId)}&after_seq={Uri.EscapeDataString(afterSeq)}&limit={limit}&device_id={Uri.EscapeDataString(session.DeviceId)}&with_group_info={withGroupInfo.ToString().ToLowerInvariant()}&priority={priority}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "同步群聊消息", cancellationToken);
            // with_group_info is always present in this query, as true or false, unlike the
            // history endpoints where it depends on the chat type.
            return ParseMessagesPage(envelope.Data, session, limit, (int)ConversationType.Group, groupId);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("同步群聊消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Private-chat counterpart of GetGroupSyncAsync. It has no group-info option and uses the
    /// private chat type and peerId as parser fallbacks.
    /// </summary>
    public async Task<HistoryMessagesPage> GetPrivateSyncAsync(
        LoginSession session,
        string peerId,
        string afterSeq,
        int limit,
        CancellationToken cancellationToken,
        bool background = false)
    {
        var priority = background ? "background" : "foreground";
        // Carries the same device_id and priority pair as the group sync, so both sync kinds are
        // told apart by device in the same way.
        var requestUri = $"{session.ApiBaseUrl}/sync/private?peer_id={Uri.EscapeDataString(peerId)}&after_seq={Uri.EscapeDataString(afterSeq)}&limit={limit}&device_id={Uri.EscapeDataString(session.DeviceId)}&priority={priority}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "同步单聊消息", cancellationToken);
            return ParseMessagesPage(envelope.Data, session, limit, (int)ConversationType.Private, peerId);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("同步单聊消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Convenience overload that always requests a foreground sync.
    /// </summary>
    public Task<HistoryMessagesPage> GetConversationSyncAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string afterSeq,
        int limit,
        CancellationToken cancellationToken)
    {
        return GetConversationSyncAsync(session, chatType, targetId, afterSeq, limit, false, cancellationToken);
    }

    /// <summary>
    /// When this routes to GetGroupSyncAsync, withGroupInfo is left at its default of false, so a
    /// sync started here never asks for group info.
    /// </summary>
    public Task<HistoryMessagesPage> GetConversationSyncAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string afterSeq,
        int limit,
        bool background,
        CancellationToken cancellationToken)
    {
        // Any chat type other than group is routed to the private sync endpoint.
        return chatType == (int)ConversationType.Group
            ? GetGroupSyncAsync(session, targetId, afterSeq, limit, cancellationToken, background: background)
            : GetPrivateSyncAsync(session, targetId, afterSeq, limit, cancellationToken, background);
    }

    /// <summary>
    /// Returns at most the first page of pinned messages. Page and size are fixed in the URL and no
    /// paging information is returned to the caller.
    /// </summary>
    public async Task<IReadOnlyList<PinnedMessageItem>> GetPinnedMessagesAsync(
        LoginSession session,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        // The fixed page=1 and page_size=20 mean that pins beyond the first 20 are never requested
        // by this method.
        var requestUri = $"{session.ApiBaseUrl}/messages/pins?chat_type={chatType}&target_id={Uri.EscapeDataString(targetId)}&page=1&page_size=20";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取置顶消息", cancellationToken);
            // Pinned items are deserialized straight into PinnedMessageItem. They skip
            // ParseMessageItem, so no avatar resolution, content text formatting or clear-store
            // filtering is applied to them.
            return ParsePinnedMessages(envelope.Data);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取置顶消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Loads messages around a given message id. The counts before and after the anchor are passed
    /// to the server unchecked.
    /// </summary>
    public async Task<MessageContextPage> GetMessageContextAsync(
        LoginSession session,
        int chatType,
        string targetId,
        string messageId,
        int beforeLimit,
        int afterLimit,
        CancellationToken cancellationToken)
    {
        // The anchor is identified by msg_id, not by a sequence number. The server reports the
        // anchor's sequence and index back in the response.
        var requestUri = $"{session.ApiBaseUrl}/messages/context?chat_type={chatType}&target_id={Uri.EscapeDataString(targetId)}&msg_id={Uri.EscapeDataString(messageId)}&before_limit={beforeLimit}&after_limit={afterLimit}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "定位消息", cancellationToken);
            // The page size covers both sides plus the anchor itself. For example, 10 before and
            // 10 after gives 21.
            return ParseMessageContextPage(envelope.Data, session, beforeLimit + afterLimit + 1, chatType, targetId);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("定位消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Forwards the selected messages as one bundle into the target conversation and returns the
    /// resulting message. The target chat type and id are the parser fallbacks, because the
    /// returned message belongs to the target, not the source. The result is either a parsed item
    /// or an exception, since ParseSingleMessagePayload throws on a non-object payload.
    /// </summary>
    public async Task<HistoryMessageItem?> ForwardBundleAsync(
        LoginSession session,
        int sourceChatType,
        string sourceTargetId,
        int targetChatType,
        string targetId,
        IReadOnlyList<string> messageIds,
        string clientMessageId,
        CancellationToken cancellationToken)
    {
        // An empty selection is rejected before any request is built.
        if (messageIds.Count == 0)
        {
            throw new ApiRequestException("请选择要转发的消息");
        }

        const string requestPath = "/messages/forward-bundle";
        // The fixed path begins with a slash and is appended directly, so ApiBaseUrl is expected
        // to have no trailing slash.
        var requestUri = session.ApiBaseUrl + requestPath;
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        // TryAddWithoutValidation adds the value without header format checks and without throwing
        // on an odd value.
        request.Headers.TryAddWithoutValidation("X-Device-Id", session.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Device-Type", "desktop");
        request.Headers.TryAddWithoutValidation("X-Platform", "pc");
        // Forward and batch send also carry device headers, which the read endpoints here do not
        // send.
        request.Content = JsonContent.Create(new
        {
            source_chat_type = sourceChatType,
            source_target_id = sourceTargetId,
            target_chat_type = targetChatType,
            target_id = targetId,
            msg_ids = messageIds,
            client_msg_id = clientMessageId
        }, options: JsonOptions);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "转发消息", cancellationToken);
            // The parser accepts either a bare message object or one wrapped in "message".
            return ParseSingleMessagePayload(envelope.Data, session, targetChatType, targetId);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("转发消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Sends the same text to several private or group targets. It validates and trims the text,
    /// deduplicates the targets, then hands off to SendBatchMessageAsync, which checks the content
    /// and targets once more.
    /// </summary>
    public async Task<BatchSendResult> SendBatchTextAsync(
        LoginSession session,
        IReadOnlyList<BatchSendTargetRequest> targets,
        string text,
        CancellationToken cancellationToken)
    {
        // Length and content validation runs on the untrimmed text, and the blank check runs on
        // the trimmed text. Only the trimmed text is sent.
        TextMessagePolicy.ValidateText(text);
        // A null text is treated as blank here, so it fails the blank check below unless
        // ValidateText has already thrown.
        var trimmedText = (text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(trimmedText))
        {
            throw new ApiRequestException("请输入群发内容");
        }

        // Targets are deduplicated by chat type plus trimmed id, with ordinal, case-sensitive
        // comparison, and the first occurrence wins. For example, (2, "g1 ") and (2, "g1")
        // collapse into one target, while (1, "g1") stays separate. Blank ids and chat types other
        // than private or group are dropped before grouping.
        var uniqueTargets = (targets ?? Array.Empty<BatchSendTargetRequest>())
            .Where(target => !string.IsNullOrWhiteSpace(target.ToId) && target.ChatType is (int)ConversationType.Private or (int)ConversationType.Group)
            .GroupBy(target => $"{target.ChatType}:{target.ToId.Trim()}", StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        // This check is reached when every target was filtered out, for example when all ids were
        // blank.
        if (uniqueTargets.Length == 0)
        {
            throw new ApiRequestException("请选择群发对象");
        }

        // Batch text is sent as message type 1.
        return await SendBatchMessageAsync(session, uniqueTargets, 1, trimmedText, cancellationToken);
    }

    /// <summary>
    /// Validates the type, content and targets, then posts one batch request whose targets each
    /// carry their own client message id. Content is sent exactly as given, without trimming. The
    /// typed BatchSendResult is returned only if the server supplies data.
    /// </summary>
    public async Task<BatchSendResult> SendBatchMessageAsync(
        LoginSession session,
        IReadOnlyList<BatchSendTargetRequest> targets,
        int messageType,
        string content,
        CancellationToken cancellationToken)
    {
        // Only message types 1, 3 and 5 may be batch sent. Blank content is rejected before
        // type-specific validation runs.
        if (messageType is not (1 or 3 or 5))
        {
            throw new ApiRequestException("当前群发类型暂不支持");
        }
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new ApiRequestException("群发内容无效");
        }
        // Type-specific content validation is delegated to TextMessagePolicy and runs only after
        // the type and blank checks have passed.
        TextMessagePolicy.ValidateMessageContent(messageType, content);

        // The same dedup runs again here because this method is also public and can be called
        // directly, not only through SendBatchTextAsync.
        var uniqueTargets = (targets ?? Array.Empty<BatchSendTargetRequest>())
            .Where(target => !string.IsNullOrWhiteSpace(target.ToId) && target.ChatType is (int)ConversationType.Private or (int)ConversationType.Group)
            .GroupBy(target => $"{target.ChatType}:{target.ToId.Trim()}", StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
        if (uniqueTargets.Length == 0)
        {
            throw new ApiRequestException("请选择群发对象");
        }

        // One fresh id fills both batch_id and client_batch_id. Because it is generated per call,
        // a repeated call creates a new batch rather than reusing the previous one.
        var batchId = $"batch-{Guid.NewGuid():N}";
        // Like the forward path, this relative path starts with a slash and is appended to
        // ApiBaseUrl directly.
        const string requestPath = "/messages/batch-send";
        var requestUri = session.ApiBaseUrl + requestPath;
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Headers.TryAddWithoutValidation("X-Device-Id", session.DeviceId);
        request.Headers.TryAddWithoutValidation("X-Device-Type", "desktop");
        request.Headers.TryAddWithoutValidation("X-Platform", "pc");
        // Each target whose client id is blank gets its own fresh id, so two targets never share a
        // generated id. A caller-supplied id is trimmed and kept, which lets the caller reuse it
        // when it sends again.
        request.Content = JsonContent.Create(new
        {
            client_event_id = "message.send",
            batch_id = batchId,
            client_batch_id = batchId,
            message_type = messageType,
            content,
            targets = uniqueTargets.Select(target => new
            {
                target_id = target.ToId.Trim(),
                chat_type = target.ChatType,
                client_message_id = string.IsNullOrWhiteSpace(target.ClientMessageId)
                    ? $"batch-{Guid.NewGuid():N}"
                    : target.ClientMessageId.Trim()
            }).ToArray()
        }, options: JsonOptions);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // This endpoint is read straight into BatchSendResult rather than a JsonElement, so
            // its data shape comes from that model's properties under the web JSON defaults.
            var envelope = await ApiResponseReader.ReadAsync<BatchSendResult>(response, JsonOptions, "群发消息", cancellationToken);
            // A successful response with no data is still treated as a failure.
            return envelope.Data ?? throw new ApiRequestException("群发失败，服务器未返回结果");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("群发消息超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    public async Task<BatchSendTaskPage> GetBatchSendTasksPageAsync(
        LoginSession session,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // Page is floored at 1 and page size is held to the range 1 to 100, and the parser
        // receives these same normalized values as its fallbacks.
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        // These normalized page values are also what ParseBatchSendTaskPage falls back to.
        var requestUri = $"{session.ApiBaseUrl}/messages/batch-send/tasks?page={page}&page_size={pageSize}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取群发任务", cancellationToken);
            // The request's page and page size become fallbacks for a response that omits them.
            return ParseBatchSendTaskPage(envelope.Data, page, pageSize);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取群发任务超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Fetches one batch task and a page of its per-target items, optionally filtered by a status
    /// string that the server interprets.
    /// </summary>
    public async Task<BatchSendTaskDetailPage> GetBatchSendTaskDetailAsync(
        LoginSession session,
        string taskId,
        int page,
        int pageSize,
        string? status,
        CancellationToken cancellationToken)
    {
        // A null task id becomes blank and is rejected by the check below, so no request is made
        // for it.
        var normalizedTaskId = (taskId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedTaskId))
        {
            throw new ApiRequestException("群发任务 ID 无效");
        }

        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 100);
        // The status filter is trimmed and escaped, and it is left out when blank.
        var statusQuery = string.IsNullOrWhiteSpace(status)
            ? string.Empty
            : "&status=" + Uri.EscapeDataString(status.Trim());
        // The task id is escaped as a path segment, so characters such as '/' cannot change which
        // resource is addressed.
        var requestUri = $"{session.ApiBaseUrl}/messages/batch-send/tasks/{Uri.EscapeDataString(normalizedTaskId)}?page={page}&page_size={pageSize}{statusQuery}";
        using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取群发详情", cancellationToken);
            // A response missing the task, the items or the paging fields still produces a page,
            // filled in by the fallbacks in ParseBatchSendTaskDetailPage.
            return ParseBatchSendTaskDetailPage(envelope.Data, page, pageSize);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取群发详情超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Sets the current user's reaction on a message with a PUT. The server's updated reaction
    /// state is parsed into a notification, which is null when the data is not an object.
    /// </summary>
    public Task<MessageReactionNotification?> SetReactionAsync(
        LoginSession session,
        string messageId,
        int chatType,
        string targetId,
        string reaction,
        CancellationToken cancellationToken)
    {
        // A blank reaction is rejected locally. The reaction removal request has no reaction field
        // at all.
        if (string.IsNullOrWhiteSpace(reaction))
        {
            throw new ApiRequestException("请选择有效的表情回应");
        }

        const string operationName = "设置表情回应";
        // Set and delete use the same path and differ only by HTTP method and body.
        var relativePath = "messages/" + Uri.EscapeDataString(messageId) + "/reaction";
        return SendMessageActionWithResponseAsync(session, HttpMethod.Put, relativePath, new
        {
            chat_type = chatType,
            target_id = targetId,
            reaction
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// Removes the user's reaction with a DELETE that still carries a JSON body naming the
    /// conversation, because the server needs the chat type and target.
    /// </summary>
    public Task<MessageReactionNotification?> DeleteReactionAsync(
        LoginSession session,
        string messageId,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        const string operationName = "取消表情回应";
        var relativePath = "messages/" + Uri.EscapeDataString(messageId) + "/reaction";
        return SendMessageActionWithResponseAsync(session, HttpMethod.Delete, relativePath, new
        {
            chat_type = chatType,
            target_id = targetId
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// Fetches reaction summaries for many messages of one conversation in a single POST.
    /// </summary>
    public async Task<IReadOnlyList<MessageReactionSummaryItem>> GetReactionBatchAsync(
        LoginSession session,
        int chatType,
        string targetId,
        IReadOnlyList<string> messageIds,
        CancellationToken cancellationToken)
    {
        // Ids starting with "pending_" are skipped from the query. Trimming, dropping blanks and
        // deduplication all happen before the cap, so up to 100 distinct ids are requested. If
        // nothing remains, no request is made and the result is an empty list.
        var normalizedIds = messageIds
            .Select(id => (id ?? string.Empty).Trim())
            .Where(id => !string.IsNullOrWhiteSpace(id) && !id.StartsWith("pending_", StringComparison.Ordinal))
            .Distinct(StringComparer.Ordinal)
            .Take(100)
            .ToArray();
        // An empty result here needs no network call at all.
        if (normalizedIds.Length == 0)
        {
            return Array.Empty<MessageReactionSummaryItem>();
        }

        const string requestPath = "/messages/reactions/batch";
        var requestUri = session.ApiBaseUrl + requestPath;
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        // The cleaned, distinct ids are sent in their original order, first occurrence first.
        request.Content = JsonContent.Create(new
        {
            chat_type = chatType,
            target_id = targetId,
            msg_ids = normalizedIds
        }, options: JsonOptions);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取表情回应", cancellationToken);
            // Only array data is accepted. Entries that are not objects, or that lack a msg_id,
            // are dropped from the list.
            return ParseReactionSummaryList(envelope.Data, session.ApiBaseUrl);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取表情回应超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Replaces the text of an existing message. It passes no data back, so the caller must update
    /// its own copy of the message.
    /// </summary>
    public Task EditMessageAsync(
        LoginSession session,
        string messageId,
        int chatType,
        string targetId,
        string text,
        CancellationToken cancellationToken)
    {
        TextMessagePolicy.ValidateText(text);
        // Validation runs before the blank check, and the text is sent untrimmed.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ApiRequestException("编辑内容不能为空");
        }

        const string operationName = "编辑消息";
        // The message id is escaped into the path, and chat type and target go in the body.
        var relativePath = "messages/" + Uri.EscapeDataString(messageId) + "/edit";
        return SendMessageActionAsync(session, HttpMethod.Put, relativePath, new
        {
            chat_type = chatType,
            target_id = targetId,
            text
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// Pin and unpin share one path and differ only by PUT versus DELETE, matching the reaction
    /// pair.
    /// </summary>
    public Task PinMessageAsync(
        LoginSession session,
        string messageId,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        const string operationName = "置顶消息";
        var relativePath = "messages/" + Uri.EscapeDataString(messageId) + "/pin";
        return SendMessageActionAsync(session, HttpMethod.Put, relativePath, new
        {
            chat_type = chatType,
            target_id = targetId
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// The body repeats the conversation, just as the pin request does.
    /// </summary>
    public Task UnpinMessageAsync(
        LoginSession session,
        string messageId,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        const string operationName = "取消置顶消息";
        var relativePath = "messages/" + Uri.EscapeDataString(messageId) + "/pin";
        return SendMessageActionAsync(session, HttpMethod.Delete, relativePath, new
        {
            chat_type = chatType,
            target_id = targetId
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// Files a report against one message. The owner id comes from the caller, while the reason
    /// code, title and description are fixed values, so the user cannot add a reason of their own.
    /// </summary>
    public Task ReportMessageAsync(
        LoginSession session,
        string messageId,
        string ownerUserId,
        int chatType,
        string targetId,
        CancellationToken cancellationToken)
    {
        const string operationName = "提交举报";
        const string relativePath = "reports";
        // The report body uses its own camelCase keys. The nested context keeps the snake_case
        // keys that other message endpoints use.
        return SendMessageActionAsync(session, HttpMethod.Post, relativePath, new
        {
            targetType = "message",
            targetId = messageId,
            ownerUserId,
            reasonCode = "message_report",
            reasonTitle = "举报消息",
            description = "客户端提交的消息举报",
            evidenceMessageIds = new[] { messageId },
            targetContext = new
            {
                chat_type = chatType,
                target_id = targetId
            }
        }, operationName, cancellationToken);
    }

    /// <summary>
    /// Shared sender for the edit, pin, unpin and report actions. It joins the relative path to the
    /// base URL, posts the body as JSON and waits only for success or failure.
    /// </summary>
    private async Task SendMessageActionAsync(
        LoginSession session,
        HttpMethod method,
        string relativePath,
        object body,
        string operationName,
        CancellationToken cancellationToken)
    {
        // Every caller in this class passes a non-blank path, so this guard only matters if a new
        // caller passes an empty one.
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ApiRequestException("接口路径无效");
        }

        // Leading slashes are stripped so that exactly one slash joins the base URL and the path.
        var requestUri = session.ApiBaseUrl + "/" + relativePath.TrimStart('/');
        // The method is supplied by the caller, so the same helper serves POST, PUT and DELETE
        // requests.
        using var request = new HttpRequestMessage(method, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The body is read only so ApiResponseReader can turn server errors into exceptions.
            // The data itself is discarded.
            _ = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, operationName, cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The operation name doubles as the timeout message prefix, so a new caller's label
            // shows up directly in user-facing errors.
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Same request flow as SendMessageActionAsync, but it parses the response data as a reaction
    /// notification, for the two reaction endpoints.
    /// </summary>
    private async Task<MessageReactionNotification?> SendMessageActionWithResponseAsync(
        LoginSession session,
        HttpMethod method,
        string relativePath,
        object body,
        string operationName,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            throw new ApiRequestException("接口路径无效");
        }

        var requestUri = session.ApiBaseUrl + "/" + relativePath.TrimStart('/');
        using var request = new HttpRequestMessage(method, requestUri);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = JsonContent.Create(body, options: JsonOptions);

        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, operationName, cancellationToken);
            // The base URL is passed along so that relative avatar paths in the response can be
            // resolved.
            return ParseReactionNotification(envelope.Data, session.ApiBaseUrl);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException($"{operationName}超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    /// <summary>
    /// Gives other code in the assembly the same parsing and clear-store handling that the sync
    /// endpoints here use, so sync data obtained elsewhere is treated alike.
    /// </summary>
    internal static HistoryMessagesPage ParseConversationSyncPayload(
        JsonElement data,
        LoginSession session,
        int requestedLimit,
        int fallbackChatType,
        string fallbackTargetId)
    {
        return ParseMessagesPage(data, session, requestedLimit, fallbackChatType, fallbackTargetId);
    }

    /// <summary>
    /// Parsing here is not pure: it updates ConversationClearStore for the session before
    /// filtering, so the store's state after the call depends on this payload.
    /// </summary>
    private static HistoryMessagesPage ParseMessagesPage(
        JsonElement data,
        LoginSession session,
        int requestedLimit,
        int fallbackChatType = 0,
        string fallbackTargetId = "")
    {
        // A chat type or target id in the payload overrides the values the caller passed in.
        var chatType = ReadInt32(data, "chat_type") ?? fallbackChatType;
        // group_id serves as an alias for target_id. For example, a payload with only group_id
        // "g1" gives the target "g1", and only with neither does the caller's fallback apply.
        var targetId = FirstNonEmpty(
            ReadString(data, "target_id"),
            ReadString(data, "group_id"),
            fallbackTargetId);
        // The resolved page-level chat type and target become fallbacks for each item, while
        // values on the item itself still win.
        var rawItems = ParseMessages(data, session, chatType, targetId);
        // The clear store takes the page-level payload first, then each message's tip, and only
        // then filters. That order lets a clear marker carried in this same page hide older
        // messages in this page. Filtering before ApplyTip would let those messages through on the
        // first load.
        ConversationClearStore.ApplyPayload(session, data, chatType, targetId);
        foreach (var rawItem in rawItems)
        {
            ConversationClearStore.ApplyTip(session, rawItem);
        }

        // Items are filtered after sorting, so the page keeps ParseMessages' sequence order.
        var items = rawItems
            .Where(item => ConversationClearStore.Allows(session, item))
            .ToArray();
        // Sequence fields are floored at 0. Page and Total default to 0 when absent. PageSize
        // prefers page_size, then limit, then the requested limit. ExplicitHasMore is null when
        // the server says nothing, so callers can tell "unknown" from "no more".
        return new HistoryMessagesPage
        {
            Items = items,
            GroupInfo = ParseGroupInfo(data),
            PeerLastReadSeq = Math.Max(0L, ReadInt64(data, "peer_last_read_seq") ?? 0),
            NextSequence = Math.Max(0L, ReadInt64(data, "next_seq") ?? 0),
            PageInfo = new PaginationInfo
            {
                Page = ReadInt32(data, "page") ?? 0,
                PageSize = ReadInt32(data, "page_size") ?? ReadInt32(data, "limit") ?? requestedLimit,
                Total = ReadInt32(data, "total") ?? 0,
                ExplicitHasMore = ReadBool(data, "response_truncated")
                    ? true
                    : ReadOptionalBool(data, "has_more") ?? ReadOptionalBool(data, "hasMore")
            }
        };
    }

    /// <summary>
    /// Unlike ParseMessagesPage, this neither consults ConversationClearStore nor reads group_id as
    /// a target alias, so context results are not filtered by clear markers.
    /// </summary>
    private static MessageContextPage ParseMessageContextPage(
        JsonElement data,
        LoginSession session,
        int requestedLimit,
        int fallbackChatType,
        string fallbackTargetId)
    {
        var chatType = ReadInt32(data, "chat_type") ?? fallbackChatType;
        var targetId = FirstNonEmpty(ReadString(data, "target_id"), fallbackTargetId);
        var items = ParseMessages(data, session, chatType, targetId);
        // Whether more messages exist before the anchor also drives ExplicitHasMore, so generic
        // paging treats backward loading as the "more" direction.
        var hasMoreBefore = ReadBool(data, "has_more_before");
        // Anchor strings are empty and AnchorIndex is 0 when the server omits them. Index 0 is
        // therefore also what an absent value looks like.
        return new MessageContextPage
        {
            Items = items,
            AnchorMessageId = ReadString(data, "anchor_msg_id"),
            AnchorSeq = ReadString(data, "anchor_seq"),
            AnchorIndex = ReadInt32(data, "anchor_index") ?? 0,
            HasMoreBefore = hasMoreBefore,
            HasMoreAfter = ReadBool(data, "has_more_after"),
            PageInfo = new PaginationInfo
            {
                PageSize = requestedLimit,
                ExplicitHasMore = hasMoreBefore
            }
        };
    }

    private static IReadOnlyList<PinnedMessageItem> ParsePinnedMessages(JsonElement data)
    {
        // The list may be wrapped in a "list" object or sent as a bare array. Any other shape, or
        // a deserialization error, yields an empty list.
        var element = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var listElement)
            ? listElement
            : data;

        if (element.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<PinnedMessageItem>();
        }

        try
        {
            // A JSON null array deserializes to null, which is replaced by an empty list.
            return JsonSerializer.Deserialize<List<PinnedMessageItem>>(element.GetRawText(), JsonOptions) ?? new List<PinnedMessageItem>();
        }
        catch (JsonException)
        {
            return Array.Empty<PinnedMessageItem>();
        }
    }

    /// <summary>
    /// Only a "list" property inside an object is read, so a bare top-level array gives an empty
    /// item list here, unlike the pinned-message parser. Page and page size are at least 1, and
    /// Total is never below the number of items received. For example, total 3 with 5 items gives
    /// 5.
    /// </summary>
    private static BatchSendTaskPage ParseBatchSendTaskPage(JsonElement data, int fallbackPage, int fallbackPageSize)
    {
        // The default JsonElement has kind Undefined, which DeserializeArray turns into an empty
        // list.
        var items = DeserializeArray<BatchSendTaskSummary>(
            data.ValueKind == JsonValueKind.Object && data.TryGetProperty("list", out var listElement)
                ? listElement
                : default);
        return new BatchSendTaskPage
        {
            Items = items,
            PageInfo = new PaginationInfo
            {
                Page = Math.Max(1, ReadInt32(data, "page") ?? fallbackPage),
                PageSize = Math.Max(1, ReadInt32(data, "page_size") ?? fallbackPageSize),
                Total = Math.Max(items.Count, ReadInt32(data, "total") ?? items.Count),
                ExplicitHasMore = ReadOptionalBool(data, "has_more")
            }
        };
    }

    private static BatchSendTaskDetailPage ParseBatchSendTaskDetailPage(JsonElement data, int fallbackPage, int fallbackPageSize)
    {
        // A missing or unreadable task becomes an empty summary rather than null.
        var task = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("task", out var taskElement)
            ? DeserializeElement<BatchSendTaskSummary>(taskElement) ?? new BatchSendTaskSummary()
            : new BatchSendTaskSummary();
        // Items come from "items", not "list". As with the task summary, any other shape yields an
        // empty list instead of an error.
        var items = DeserializeArray<BatchSendTaskDetailItem>(
            data.ValueKind == JsonValueKind.Object && data.TryGetProperty("items", out var itemsElement)
                ? itemsElement
                : default);
        // Paging uses the same floors as the task list. For example, a reported total of 0 with 4
        // items becomes 4.
        return new BatchSendTaskDetailPage
        {
            Task = task,
            Items = items,
            StatusFilter = ReadString(data, "status_filter"),
            PageInfo = new PaginationInfo
            {
                Page = Math.Max(1, ReadInt32(data, "page") ?? fallbackPage),
                PageSize = Math.Max(1, ReadInt32(data, "page_size") ?? fallbackPageSize),
                Total = Math.Max(items.Count, ReadInt32(data, "total") ?? items.Count),
                ExplicitHasMore = ReadOptionalBool(data, "has_more")
            }
        };
    }

    private static IReadOnlyList<T> DeserializeArray<T>(JsonElement data)
    {
        // Anything that is not an array, including an absent element, gives an empty list.
        // Malformed items make the whole list empty.
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<T>();
        }

        try
        {
            // With the web defaults, property names match case-insensitively. A JSON null array
            // becomes an empty list.
            return JsonSerializer.Deserialize<List<T>>(data.GetRawText(), JsonOptions) ?? new List<T>();
        }
        catch (JsonException)
        {
            return Array.Empty<T>();
        }
    }

    private static T? DeserializeElement<T>(JsonElement data)
    {
        // Absent or null elements give the type's default without attempting to deserialize.
        if (data.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return default;
        }

        try
        {
            // Reading goes through the raw text, so one error in any nested value returns default
            // for the whole element.
            return JsonSerializer.Deserialize<T>(data.GetRawText(), JsonOptions);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static GroupListItem? ParseGroupInfo(JsonElement data)
    {
        // group_info is used only when it is an object. Anything else, or bad JSON, gives null.
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty("group_info", out var element) || element.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        try
        {
            // Called on page data and on every message item, so each message may carry its own
            // group info object.
            return JsonSerializer.Deserialize<GroupListItem>(element.GetRawText(), JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static MessageReactionSummaryItem? ParseReactionSummaryFromMessage(JsonElement data, string apiBaseUrl)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // "reactions" takes precedence over "reaction_summary". If "reactions" is present but
        // unparseable, "reaction_summary" is not tried.
        if (data.TryGetProperty("reactions", out var reactionsElement))
        {
            // An absent summary returns null, which callers treat as "no reaction data" rather
            // than as zero reactions.
            return ParseReactionSummary(reactionsElement, apiBaseUrl);
        }

        if (data.TryGetProperty("reaction_summary", out var summaryElement))
        {
            return ParseReactionSummary(summaryElement, apiBaseUrl);
        }

        return null;
    }

    internal static MessageReactionNotification? ParseReactionNotification(JsonElement data, string apiBaseUrl)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // ReadString returns empty for a missing or non-scalar msg_id, which the blank check below
        // catches.
        var messageId = ReadString(data, "msg_id");
        var summary = ParseFirstReactionSummary(data, apiBaseUrl);
        // When the top-level msg_id is blank, the id is taken from the parsed summary. If that is
        // missing too, the id becomes empty.
        if (string.IsNullOrWhiteSpace(messageId))
        {
            messageId = summary?.MessageId ?? string.Empty;
        }

        // Missing fields default to empty strings and chat type 0, so a partly filled notification
        // is still returned, not null.
        return new MessageReactionNotification
        {
            EventName = ReadString(data, "event"),
            MessageId = messageId,
            ChatType = ReadInt32(data, "chat_type") ?? 0,
            TargetId = ReadString(data, "target_id"),
            UserId = ReadString(data, "user_id"),
            UserAvatarUrl = ReadReactionAvatarUrl(data, apiBaseUrl),
            Reaction = ReadString(data, "reaction"),
            Summary = summary
        };
    }

    private static MessageReactionSummaryItem? ParseFirstReactionSummary(JsonElement data, string apiBaseUrl)
    {
        // A "summary" array yields its first entry that parses. A "summary" object is parsed
        // directly. When there is no "summary" at all, the whole payload is read as the summary.
        if (data.ValueKind == JsonValueKind.Object && data.TryGetProperty("summary", out var summaryElement))
        {
            // If no entry in the array parses, control falls through to the call below, which
            // returns null for an array.
            if (summaryElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in summaryElement.EnumerateArray())
                {
                    var parsed = ParseReactionSummary(item, apiBaseUrl);
                    if (parsed is not null)
                    {
                        return parsed;
                    }
                }
            }

            return ParseReactionSummary(summaryElement, apiBaseUrl);
        }

        // This lets a reaction response whose fields sit directly at the top level, with msg_id
        // and counts, be read as the summary.
        return ParseReactionSummary(data, apiBaseUrl);
    }

    private static IReadOnlyList<MessageReactionSummaryItem> ParseReactionSummaryList(JsonElement data, string apiBaseUrl)
    {
        if (data.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<MessageReactionSummaryItem>();
        }

        // The input order is kept. Entries that do not parse are dropped rather than turned into
        // placeholders.
        var result = new List<MessageReactionSummaryItem>();
        foreach (var item in data.EnumerateArray())
        {
            var parsed = ParseReactionSummary(item, apiBaseUrl);
            if (parsed is not null)
            {
                result.Add(parsed);
            }
        }

        return result;
    }

    private static MessageReactionSummaryItem? ParseReactionSummary(JsonElement data, string apiBaseUrl)
    {
        if (data.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A summary without a message id is dropped, since it cannot be matched to a message.
        var messageId = ReadString(data, "msg_id");
        if (string.IsNullOrWhiteSpace(messageId))
        {
            return null;
        }

        // A missing or non-array "counts" gives an empty list, not null, so consumers can always
        // iterate it.
        var counts = new List<MessageReactionCountItem>();
        if (data.TryGetProperty("counts", out var countsElement) && countsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in countsElement.EnumerateArray())
            {
                // ReadString turns a numeric count into its JSON text, so a count of 3 sent as a
                // number or as "3" both read as "3".
                var reaction = ReadString(item, "reaction").Trim();
                var count = ReadString(item, "count").Trim();
                // A count is kept only when it parses as a positive integer. "3" stays, while "0",
                // "-1" or "abc" drop the entry, as does a blank reaction.
                if (string.IsNullOrWhiteSpace(reaction) || ParseSequence(count) <= 0)
                {
                    continue;
                }

                // The count stays a trimmed string rather than a number. Each entry may carry its
                // own avatar, which is resolved the same way as the top-level one.
                counts.Add(new MessageReactionCountItem
                {
                    Reaction = reaction,
                    Count = string.IsNullOrWhiteSpace(count) ? "0" : count,
                    UserAvatarUrl = ReadReactionAvatarUrl(item, apiBaseUrl)
                });
            }
        }

        // MyReaction is empty when the user has not reacted or the field is missing.
        return new MessageReactionSummaryItem
        {
            MessageId = messageId,
            Counts = counts,
            MyReaction = ReadString(data, "my_reaction").Trim()
        };
    }

    private static string ReadReactionAvatarUrl(JsonElement item, string apiBaseUrl)
    {
        // The four avatar aliases are tried in this order. Only the first non-blank one, trimmed,
        // is resolved against the API base URL.
        return MediaUrlResolver.ResolveAvatarUrl(
            FirstNonEmpty(
                ReadString(item, "user_avatar"),
                ReadString(item, "user_avatar_url"),
                ReadString(item, "avatar_url"),
                ReadString(item, "avatar")),
            apiBaseUrl);
    }

    private static HistoryMessageItem ParseSingleMessagePayload(
        JsonElement data,
        LoginSession session,
        int fallbackChatType,
        string fallbackTargetId)
    {
        // A "message" property is only unwrapped when the data is an object. Otherwise the data
        // itself is checked below.
        var item = data.ValueKind == JsonValueKind.Object &&
                   data.TryGetProperty("message", out var messageElement)
            ? messageElement
            : data;
        // A forward response is required to contain a message object, whether it is wrapped in
        // "message" or sent bare. Otherwise the forward is reported as a format error.
        if (item.ValueKind != JsonValueKind.Object)
        {
            throw new ApiRequestException("转发消息返回格式错误");
        }

        // The result goes through ParseMessageItem directly, without the clear-store handling that
        // ParseMessagesPage applies.
        return ParseMessageItem(item, session, fallbackChatType, fallbackTargetId);
    }

    private static IReadOnlyList<HistoryMessageItem> ParseMessages(
        JsonElement data,
        LoginSession session,
        int fallbackChatType,
        string fallbackTargetId)
    {
        // The array may be the data itself or sit under one of several container names.
        var array = ResolveMessageArray(data);
        if (array.ValueKind != JsonValueKind.Array)
        {
            return Array.Empty<HistoryMessageItem>();
        }

        var items = new List<HistoryMessageItem>();
        foreach (var item in array.EnumerateArray())
        {
            // Non-object array entries are skipped silently.
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // Each item is parsed on its own, so an odd field on one message affects only that
            // message.
            items.Add(ParseMessageItem(item, session, fallbackChatType, fallbackTargetId));
        }

        // Messages sort by numeric sequence. An empty or non-numeric sequence parses as 0 and
        // sorts first. Ties fall back to an ordinal comparison of the formatted time label, not
        // the raw timestamp.
        return items
            .OrderBy(message => ParseSequence(message.ConversationSeq))
            .ThenBy(message => message.SendTimeText)
            .ToArray();
    }

    /// <summary>
    /// Maps one message object into a HistoryMessageItem. It fills gaps from the session and the
    /// fallbacks and builds the display text from the type and content.
    /// </summary>
    internal static HistoryMessageItem ParseMessageItem(
        JsonElement item,
        LoginSession session,
        int fallbackChatType,
        string fallbackTargetId)
    {
        // A missing msg_type becomes 0, which has no case in ResolveContentText and so falls to
        // the default branch.
        var messageType = ReadInt32(item, "msg_type") ?? 0;
        // Strings such as "true" and non-zero integers also count as revoked, as ReadOptionalBool
        // allows.
        var isRevoked = ReadBool(item, "is_revoke");
        // Content is kept as a string. JSON-shaped content is parsed later, field by field, by
        // ReadContentString.
        var content = ReadString(item, "content");
        // Only red packet messages (type 8) in group chats get the message version merged into
        // their content. The chat type comes from the item, or from the fallback when the item has
        // none.
        if (messageType == 8 &&
            (ReadInt32(item, "chat_type") ?? fallbackChatType) == (int)ConversationType.Group)
        {
            content = RedPacketStateUpdatePolicy.WithMessageVersion(content, ReadString(item, "version"));
        }
        // A missing or unparseable send_time is replaced by the current time, so such a message
        // shows as sent now.
        var sendTimeUnix = ReadInt64(item, "send_time") ?? DateTimeOffset.Now.ToUnixTimeSeconds();
        var fromUserId = ReadString(item, "from_uid");
        // The avatar is resolved before the own-message check, so the session avatar is used only
        // when resolution produced nothing.
        var avatar = MediaUrlResolver.ResolveAvatarUrl(ReadString(item, "from_avatar"), session.ApiBaseUrl);
        // When the server gives no avatar for one of our own messages, the session's avatar is
        // used instead.
        if (string.IsNullOrWhiteSpace(avatar) &&
            string.Equals(fromUserId, session.UserId, StringComparison.Ordinal))
        {
            avatar = session.AvatarUrl;
        }

        // Each field's aliases are tried in the order listed, and every value picked by
        // FirstNonEmpty comes back trimmed. The target order is to_id, group_id, target_id, then
        // the fallback. The display text of a revoked message is a fixed label, but RawContent
        // keeps the original content.
        return new HistoryMessageItem
        {
            MessageId = FirstNonEmpty(
                ReadString(item, "msg_id"),
                ReadString(item, "id")),
            ConversationId = ReadString(item, "conversation_id"),
            ConversationSeq = FirstNonEmpty(
                ReadString(item, "conversation_seq"),
                ReadString(item, "sequence"),
                ReadString(item, "seq")),
            ChatType = ReadInt32(item, "chat_type") ?? fallbackChatType,
            ToId = FirstNonEmpty(
                ReadString(item, "to_id"),
                ReadString(item, "group_id"),
                ReadString(item, "target_id"),
                fallbackTargetId),
            MessageType = messageType,
            FromUserId = fromUserId,
            FromNickname = FirstNonEmpty(
                ReadString(item, "from_nickname"),
                string.Equals(fromUserId, session.UserId, StringComparison.Ordinal) ? "我" : "对方"),
            FromAvatarUrl = avatar,
            FromSystemType = ReadString(item, "from_system_type"),
            FromRole = ReadInt32(item, "from_role") ?? 0,
            FromRoleLabel = ReadString(item, "from_role_label"),
            OperatorUserId = ReadString(item, "operator_uid"),
            OperatorNickname = ReadString(item, "operator_nickname"),
            ContentText = isRevoked ? "该消息已撤回" : ResolveContentText(messageType, content),
            RawContent = content,
            ApiBaseUrl = session.ApiBaseUrl,
            SendTimeText = TimeLabelFormatter.FormatChatTime(sendTimeUnix),
            SendTimestamp = sendTimeUnix,
            IsRead = ReadBool(item, "is_read"),
            IsRevoked = isRevoked,
            GroupInfo = ParseGroupInfo(item),
            Reactions = ParseReactionSummaryFromMessage(item, session.ApiBaseUrl)
        };
    }

    private static JsonElement ResolveMessageArray(JsonElement data)
    {
        if (data.ValueKind == JsonValueKind.Array)
        {
            return data;
        }

        if (data.ValueKind != JsonValueKind.Object)
        {
            // default(JsonElement) has kind Undefined, which ParseMessages reads as "no array" and
            // answers with an empty list.
            return default;
        }

        // Container names are probed in this order, and the first one that holds an array wins. A
        // name whose value is not an array is skipped.
        foreach (var propertyName in new[] { "messages", "list", "items", "records", "rows", "data" })
        {
            if (data.TryGetProperty(propertyName, out var candidate) && candidate.ValueKind == JsonValueKind.Array)
            {
                return candidate;
            }
        }

        return default;
    }

    /// <summary>
    /// Builds a one-line display text from the message type. Each type reads its own fields from
    /// the JSON content and ends in a fixed bracketed label when those fields are blank.
    /// </summary>
    private static string ResolveContentText(int messageType, string content)
    {
        // Types 1 and 7 first unwrap the "text" field of the JSON content. If that is empty, they
        // unwrap the raw content itself, so plain non-JSON text still displays.
        if (messageType is 1 or 7)
        {
            // UnwrapTextPayload is given an empty string when the content has no "text" field, so
            // the check below falls back to the raw content.
            var text = MessageContentNormalizer.UnwrapTextPayload(ReadContentString(content, "text"));
            if (!string.IsNullOrWhiteSpace(text))
            {
                return text;
            }

            return MessageContentNormalizer.UnwrapTextPayload(content);
        }

        if (messageType == 2)
        {
            // For type 2, the raw content itself sits near the end of the chain, so a non-JSON tip
            // still shows as it is before the fixed label.
            return FirstNonEmpty(
                ReadContentString(content, "content"),
                ReadContentString(content, "text"),
                ReadContentString(content, "message"),
                ReadContentString(content, "title"),
                content,
                "提示消息");
        }

        // For types 13 and 14, the content is ignored and the label is fixed. Unknown types show
        // the raw content, or a generic label when it is blank.
        return messageType switch
        {
            3 => FirstNonEmpty(ReadContentString(content, "title"), "[图片]"),
            4 => FormatVoiceContent(content),
            5 => FormatVideoContent(content),
            6 => FirstNonEmpty(ReadContentString(content, "name"), "[文件]"),
            8 => FirstNonEmpty(FormatRedPacketContent(content), ReadContentString(content, "remark"), ReadContentString(content, "greeting"), ReadContentString(content, "title"), "[红包]"),
            9 => FirstNonEmpty(ReadContentString(content, "remark"), ReadContentString(content, "title"), "[转账]"),
            10 => FormatCardContent(content),
            11 => FirstNonEmpty(ReadContentString(content, "title"), "[表情]"),
            12 => FormatCallContent(content),
            13 => "[骰子]",
            14 => "[石头剪刀布]",
            15 => FirstNonEmpty(ReadContentString(content, "text"), ReadContentString(content, "preview"), "[引用消息]"),
            16 => FirstNonEmpty(ReadContentString(content, "title"), "[转发]"),
            _ => string.IsNullOrWhiteSpace(content) ? "[消息]" : content
        };
    }

    private static string FormatVoiceContent(string content)
    {
        // The duration is shown as sent, without unit conversion. A numeric JSON value keeps its
        // JSON text form.
        var duration = ReadContentString(content, "duration");
        // The duration is shown with a trailing double quote. For example, a duration of 12 gives
        // 12".
        return string.IsNullOrWhiteSpace(duration) ? "[语音]" : duration + "\"";
    }

    private static string FormatRedPacketContent(string content)
    {
        // Statuses 3 and 4 share one label. Every other status, including a missing one read as 0,
        // gives empty so that the caller's chain continues.
        return ReadContentInt(content, "status") switch
        {
            2 => "[红包] 已领完",
            3 or 4 => "[红包] 已过期",
            _ => string.Empty
        };
    }

    private static string FormatVideoContent(string content)
    {
        // As for voice, a duration sent as a number or a string is shown unchanged.
        var duration = ReadContentString(content, "duration");
        // For example, a duration of 30 gives "视频 30s".
        return string.IsNullOrWhiteSpace(duration) ? "[视频]" : "视频 " + duration + "s";
    }

    private static string FormatCardContent(string content)
    {
        // A missing or non-integer card_type reads as 0.
        var cardType = ReadContentInt(content, "card_type");
        // The first non-blank of these names becomes the title. For example, a card with only
        // nickname "Ann" gets "Ann" after the prefix.
        var title = FirstNonEmpty(
            ReadContentString(content, "title"),
            ReadContentString(content, "group_name"),
            ReadContentString(content, "nickname"),
            ReadContentString(content, "name"));
        // A card counts as a group card when card_type equals the group conversation type or a
        // group_id is present, whatever the card_type says.
        var prefix = cardType == (int)ConversationType.Group || !string.IsNullOrWhiteSpace(ReadContentString(content, "group_id"))
            ? "[群名片]"
            : "[个人名片]";
        // The prefix appears alone when no title field has a value.
        return string.IsNullOrWhiteSpace(title) ? prefix : prefix + " " + title;
    }

    private static string FormatCallContent(string content)
    {
        // Server-provided status text takes precedence. The label is built locally only when both
        // text fields are empty.
        return FirstNonEmpty(
            ReadContentString(content, "status_text"),
            ReadContentString(content, "text"),
            BuildCallContent(
                ReadContentInt(content, "call_type"),
                ReadContentInt(content, "status"),
                ReadContentInt(content, "duration_seconds")));
    }

    private static string BuildCallContent(int callType, int status, int duration)
    {
        // Any call type other than video, including a missing one read as 0, is labelled as a
        // voice call.
        var typeText = callType == (int)CallType.Video ? "视频通话" : "语音通话";
        // Ended splits on duration. For example, an ended call with duration_seconds 45 shows the
        // type label and "45s", while 0 gives the plain ended label. Unknown statuses fall back to
        // the bracketed type label.
        return status switch
        {
            (int)CallStatus.Calling => "[" + typeText + "]",
            (int)CallStatus.Accepted => typeText + "已接通",
            (int)CallStatus.Rejected => typeText + "已拒绝",
            (int)CallStatus.Cancelled => typeText + "已取消",
            (int)CallStatus.Ended when duration > 0 => $"{typeText} {duration}s",
            (int)CallStatus.Ended => typeText + "已结束",
            (int)CallStatus.Timeout => typeText + "未接听",
            _ => "[" + typeText + "]"
        };
    }

    private static string ReadContentString(string content, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            return string.Empty;
        }

        try
        {
            // Content is parsed again on every field read. A value that is not a JSON object, or
            // is malformed, yields an empty string rather than an exception.
            using var document = JsonDocument.Parse(content);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty(propertyName, out var element))
            {
                return string.Empty;
            }

            // Nested objects, arrays and JSON null read as empty, so only scalar fields can supply
            // display text.
            return element.ValueKind switch
            {
                JsonValueKind.String => element.GetString() ?? string.Empty,
                JsonValueKind.Number => element.ToString(),
                JsonValueKind.True => "true",
                JsonValueKind.False => "false",
                _ => string.Empty
            };
        }
        catch (JsonException)
        {
            return string.Empty;
        }
    }

    private static int ReadContentInt(string content, string propertyName)
    {
        // A missing or non-integer field reads as 0, so 0 also means "unknown" to callers.
        return int.TryParse(ReadContentString(content, propertyName), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : 0;
    }

    private static string ReadString(JsonElement item, string propertyName)
    {
        // A data element that is not an object, such as a bare array or the default element,
        // always reads as empty rather than throwing.
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var element))
        {
            return string.Empty;
        }

        // Booleans, objects and arrays read as empty here. Numbers come back as their raw JSON
        // text.
        return element.ValueKind switch
        {
            JsonValueKind.String => element.GetString() ?? string.Empty,
            JsonValueKind.Number => element.ToString(),
            _ => string.Empty
        };
    }

    private static int? ReadInt32(JsonElement item, string propertyName)
    {
        var value = ReadInt64(item, propertyName);
        // Negative values clamp to 0 and values above int range clamp to int.MaxValue. For
        // example, -5 becomes 0 and 5000000000 becomes 2147483647. Callers therefore never see a
        // negative chat type, page or role.
        return value is null ? null : (int)Math.Clamp(value.Value, 0, int.MaxValue);
    }

    /// <summary>
    /// Accepts an integer given as a JSON number or as a numeric string. For example, 42 and "42"
    /// both give 42, while 4.2 or "4.2" give null.
    /// </summary>
    private static long? ReadInt64(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        // TryGetInt64 fails for fractional numbers and for values beyond the long range, which
        // then fall through to the string check and end as null.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var value))
        {
            return value;
        }

        return element.ValueKind == JsonValueKind.String &&
               long.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
            ? value
            : null;
    }

    private static bool ReadBool(JsonElement item, string propertyName)
    {
        // Collapses "absent or unreadable" into false for fields where the unknown case needs no
        // separate handling.
        return ReadOptionalBool(item, propertyName) ?? false;
    }

    private static bool? ReadOptionalBool(JsonElement item, string propertyName)
    {
        if (item.ValueKind != JsonValueKind.Object || !item.TryGetProperty(propertyName, out var element))
        {
            return null;
        }

        // An unparseable string reads as false, not null. For example, "True" gives true, "yes"
        // gives false, 2 gives true and 0.5 gives false. Only absent keys and other kinds give
        // null.
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(element.GetString(), out var value) && value,
            JsonValueKind.Number => element.TryGetInt32(out var value) && value != 0,
            _ => null
        };
    }

    private static long ParseSequence(string? value)
    {
        // Null or non-numeric input yields 0.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sequence)
            ? sequence
            : 0;
    }

    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                // The value returned is trimmed, and whitespace-only values are skipped.
                return value.Trim();
            }
        }

        // When every value is blank or whitespace, the result is empty rather than null, so
        // callers never need a null check.
        return string.Empty;
    }
}
