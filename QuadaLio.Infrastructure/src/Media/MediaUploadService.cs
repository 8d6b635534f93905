/*
 * Uploads images, stickers, avatars, videos, voice clips and other files to the API, and lists and
 * deletes the user's own stickers. Each upload first asks MediaCompressionService for a
 * PreparedUploadFile and reports a small starting progress. It then posts the file as multipart
 * form data with the session's bearer token. Most uploads share UploadMultipartAsync, while the
 * two avatar uploads build the same request inline because they return a different payload type.
 * Each request maps a timeout that the caller did not cause, and any network failure, to
 * ApiRequestException. Cancellation by the caller's own token propagates unchanged.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;
using QuadaLio.Infrastructure.Users;
using System.Net.Http;

namespace QuadaLio.Infrastructure.Media;

public sealed class MediaUploadService
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching, which the JSON envelopes
    /// and sticker lists below are read with.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly MediaCompressionService _compressionService;
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create(TimeSpan.FromSeconds(Math.Max(10, 60)));

    public MediaUploadService(MediaCompressionService compressionService)
    {
        _compressionService = compressionService;
    }

    public async Task<UploadedMediaResult> UploadMyStickerAsync(
        LoginSession session,
        string filePath,
        string title,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The await inside the using keeps the prepared file alive until the upload finishes.
        // Disposal then deletes it if compression produced a temporary copy.
        using var preparedFile = await _compressionService.PrepareImageForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.08);
        // A blank title falls back to the prepared file name without its extension, so "cat.png"
        // becomes "cat". Otherwise the title is trimmed.
        return await UploadMultipartAsync(session, "/stickers/mine/upload", preparedFile, "上传表情", new Dictionary<string, string>
        {
            ["title"] = string.IsNullOrWhiteSpace(title) ? System.IO.Path.GetFileNameWithoutExtension(preparedFile.FileName) : title.Trim()
        }, progress, cancellationToken);
    }

    public Task<UploadedMediaResult> UploadImageAsync(
        LoginSession session,
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string scene = "chat")
        => UploadPreparedImageAsync(session, filePath, "/files/images", "上传图片", progress, cancellationToken, scene);

    public async Task<QuadaLio.Infrastructure.Groups.GroupListItem> UploadGroupAvatarAsync(
        LoginSession session,
        string groupId,
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // The group ID is validated before any compression work, and a null ID is treated as
        // empty.
        var normalizedGroupId = (groupId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedGroupId))
        {
            throw new ApiRequestException("群 ID 无效");
        }

        using var preparedFile = await _compressionService.PrepareImageForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.08);

        using var content = new MultipartFormDataContent();
        using var fileContent = new ProgressStreamContent(preparedFile, progress);
        content.Add(fileContent, "file", preparedFile.FileName);

        // The ID is escaped so that characters such as "/" or "?" stay inside one path segment.
        using var request = new HttpRequestMessage(HttpMethod.Post, session.ApiBaseUrl + "/groups/" + Uri.EscapeDataString(normalizedGroupId) + "/avatar");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = content;
        try
        {
            // Reading only the headers here lets ApiResponseReader stream the body.
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var raw = await ApiResponseReader.ReadAsync<QuadaLio.Infrastructure.Groups.GroupListItem>(response, JsonOptions, "上传群头像", cancellationToken);
            progress?.Report(1);
            // Unlike the generic upload, a missing payload here is an error, because the caller
            // needs the updated group record.
            return raw.Data ?? throw new ApiRequestException("上传群头像失败，服务器未返回群资料");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // This clause runs only when the caller's token was not cancelled, so the cancellation
            // came from the client timeout.
            throw new ApiRequestException("上传群头像超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    public async Task<CurrentUserProfile> UploadUserAvatarAsync(
        LoginSession session,
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var preparedFile = await _compressionService.PrepareImageForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.08);

        using var content = new MultipartFormDataContent();
        using var fileContent = new ProgressStreamContent(preparedFile, progress);
        content.Add(fileContent, "file", preparedFile.FileName);

        using var request = new HttpRequestMessage(HttpMethod.Post, session.ApiBaseUrl + "/users/avatar");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = content;
        try
        {
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var raw = await ApiResponseReader.ReadAsync<CurrentUserProfile>(response, JsonOptions, "上传头像", cancellationToken);
            progress?.Report(1);
            // A missing profile throws instead of returning an empty object.
            return raw.Data ?? throw new ApiRequestException("上传头像失败，服务器未返回个人资料");
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("上传头像超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    public async Task<UploadedMediaResult> UploadVideoAsync(
        LoginSession session,
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string scene = "chat")
    {
        // Video and common files report 0.05 after preparation, and images and voice report 0.08.
        // Those values are only the starting point before the stream reports its own fraction.
        using var preparedFile = await _compressionService.PrepareVideoForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.05);
        return await UploadMultipartAsync(session, "/files/videos", preparedFile, "上传视频", null, progress, cancellationToken, scene);
    }

    public async Task<UploadedMediaResult> UploadCommonFileAsync(
        LoginSession session,
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string scene = "chat")
    {
        using var preparedFile = await _compressionService.PrepareCommonFileForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.05);
        return await UploadMultipartAsync(session, "/files/common", preparedFile, "上传文件", null, progress, cancellationToken, scene);
    }

    public async Task<UploadedMediaResult> UploadVoiceAsync(
        LoginSession session,
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default,
        string scene = "chat")
    {
        using var preparedFile = await _compressionService.PrepareVoiceForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.08);
        return await UploadMultipartAsync(session, "/files/voices", preparedFile, "上传语音", null, progress, cancellationToken, scene);
    }

    /// <summary>
    /// These three helpers pass straight through to the compression service and need no session.
    /// </summary>
    public Task<ImageMetadata> ReadImageMetadataAsync(string filePath, CancellationToken cancellationToken)
        => _compressionService.ReadImageMetadataAsync(filePath, cancellationToken);

    public Task<int> TryReadVideoDurationAsync(string filePath, CancellationToken cancellationToken)
        => _compressionService.TryReadVideoDurationAsync(filePath, cancellationToken);

    public Task<string?> TryCreateVideoThumbnailAsync(string filePath, CancellationToken cancellationToken)
        => _compressionService.TryCreateVideoThumbnailAsync(filePath, cancellationToken);

    public async Task<PagedResult<UploadedMediaResult>> ListMyStickersAsync(
        LoginSession session,
        int page,
        int pageSize,
        CancellationToken cancellationToken)
    {
        // The page is raised to at least 1 and the size is clamped to 1–200. For example, page 0
        // with size 500 requests page=1&page_size=200.
        var normalizedPage = Math.Max(1, page);
        var normalizedPageSize = Math.Clamp(pageSize, 1, 200);
        var url = $"{session.ApiBaseUrl}/stickers/mine?page={normalizedPage}&page_size={normalizedPageSize}";
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The payload is taken as a raw JsonElement because ParseStickerPage reads it
            // leniently.
            var envelope = await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "获取我的表情", cancellationToken);
            return ParseStickerPage(envelope.Data, normalizedPage, normalizedPageSize);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("获取我的表情超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    public async Task DeleteMyStickerAsync(
        LoginSession session,
        string stickerId,
        CancellationToken cancellationToken)
    {
        // The sticker ID is trimmed and escaped in the same way as the group ID above.
        var normalizedStickerId = (stickerId ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedStickerId))
        {
            throw new ApiRequestException("表情无效");
        }

        var url = session.ApiBaseUrl + "/stickers/mine/" + Uri.EscapeDataString(normalizedStickerId);
        using var request = new HttpRequestMessage(HttpMethod.Delete, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            // The envelope is read and its data discarded, since a delete has nothing to return.
            await ApiResponseReader.ReadAsync<JsonElement>(response, JsonOptions, "删除表情", cancellationToken);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiRequestException("删除表情超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }

    private static PagedResult<UploadedMediaResult> ParseStickerPage(JsonElement data, int requestedPage, int requestedPageSize)
    {
        // When data is not an object or has no "list" array, the page has no items instead of
        // failing.
        var items = Array.Empty<UploadedMediaResult>();
        if (data.ValueKind == JsonValueKind.Object &&
            data.TryGetProperty("list", out var listRaw) &&
            listRaw.ValueKind == JsonValueKind.Array)
        {
            items = JsonSerializer.Deserialize<UploadedMediaResult[]>(listRaw.GetRawText(), JsonOptions) ?? Array.Empty<UploadedMediaResult>();
        }

        return new PagedResult<UploadedMediaResult>
        {
            Items = items,
            PageInfo = new PaginationInfo
            {
                Page = ReadInt32(data, "page") ?? requestedPage,
                PageSize = ReadInt32(data, "page_size") ?? requestedPageSize,
                Total = ReadInt32(data, "total") ?? 0
            }
        };
    }

    private static int? ReadInt32(JsonElement data, string propertyName)
    {
        if (data.ValueKind != JsonValueKind.Object || !data.TryGetProperty(propertyName, out var raw))
        {
            return null;
        }

        // Both numbers and numeric strings are accepted, so "page": "3" and "page": 3 both give 3.
        // Values outside the int range, fractions and other kinds give null.
        return raw.ValueKind switch
        {
            JsonValueKind.Number when raw.TryGetInt32(out var value) => value,
            JsonValueKind.String when int.TryParse(raw.GetString(), out var value) => value,
            _ => null
        };
    }

    /// <summary>
    /// The scene passed to UploadImageAsync arrives here as purpose and becomes the multipart
    /// "purpose" field.
    /// </summary>
    private async Task<UploadedMediaResult> UploadPreparedImageAsync(
        LoginSession session,
        string filePath,
        string path,
        string operationName,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        string purpose)
    {
        using var preparedFile = await _compressionService.PrepareImageForUploadAsync(filePath, cancellationToken);
        progress?.Report(0.08);
        return await UploadMultipartAsync(session, path, preparedFile, operationName, null, progress, cancellationToken, purpose);
    }

    private async Task<UploadedMediaResult> UploadMultipartAsync(
        LoginSession session,
        string path,
        PreparedUploadFile file,
        string operationName,
        IReadOnlyDictionary<string, string>? fields,
        IProgress<double>? progress,
        CancellationToken cancellationToken,
        string purpose = "chat")
    {
        using var content = new MultipartFormDataContent();
        using var fileContent = new ProgressStreamContent(file, progress);
        content.Add(fileContent, "file", file.FileName);
        // Only endpoints under /files/ get a purpose field. The sticker upload path does not send
        // one, even with the default value.
        if (path.StartsWith("/files/", StringComparison.Ordinal))
        {
            content.Add(new StringContent(purpose), "purpose");
        }

        if (fields is not null)
        {
            foreach (var field in fields)
            {
                // Extra fields are added after the file part. Sticker uploads use this for the
                // title.
                content.Add(new StringContent(field.Value), field.Key);
            }
        }

        using var request = new HttpRequestMessage(HttpMethod.Post, session.ApiBaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = content;
        try
        {
            using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            var raw = await ApiResponseReader.ReadAsync<UploadedMediaResult>(response, JsonOptions, operationName, cancellationToken);
            progress?.Report(1);
            // A reply without data yields an empty result instead of null, so callers never get
            // null here.
            return raw.Data ?? new UploadedMediaResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The operation name is reused in the message, so each upload type reports its own
            // timeout text.
            throw new ApiRequestException(operationName + "超时，请稍后重试");
        }
        catch (HttpRequestException exception)
        {
            throw new ApiRequestException("网络连接失败：" + exception.Message);
        }
    }
}
