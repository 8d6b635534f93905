/*
 * Posts a conversation's acknowledged, read and delivered sequence positions to /sync/ack and
 * returns the positions the server reports. Sequences travel as invariant decimal strings, with
 * negative values sent as zero. For chat type 1, a deduplicated set of read message IDs and an
 * optional read mode are added. Timeouts and network errors are rethrown as ApiRequestException
 * with a user-facing message.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Auth;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Sync;

/// <summary>
/// Sequence fields arrive as strings and default to "0" when the reply omits them.
/// </summary>
public sealed class SyncAckResult
{
    [JsonPropertyName("ack_seq")] public string AckSeq { get; set; } = "0";
    [JsonPropertyName("read_seq")] public string ReadSeq { get; set; } = "0";
    [JsonPropertyName("delivered_seq")] public string DeliveredSeq { get; set; } = "0";
    [JsonPropertyName("receipt_version")] public int ReceiptVersion { get; set; }
    [JsonPropertyName("read_receipts_applied")] public int ReadReceiptsApplied { get; set; }
    [JsonPropertyName("message")] public string Message { get; set; } = string.Empty;
}

public sealed class SyncAckRequest
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("chat_type")] public int ChatType { get; set; }
    [JsonPropertyName("target_id")] public string TargetId { get; set; } = string.Empty;
    [JsonPropertyName("ack_seq")] public string AckSeq { get; set; } = "0";
    [JsonPropertyName("read_seq")] public string ReadSeq { get; set; } = "0";
    [JsonPropertyName("delivered_seq")] public string DeliveredSeq { get; set; } = "0";
    [JsonPropertyName("receipt_version")] public int ReceiptVersion { get; set; }
    [JsonPropertyName("read_msg_ids")] public string[] ReadMessageIds { get; set; } = Array.Empty<string>();
    [JsonPropertyName("read_mode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ReadMode { get; set; }
}

public sealed class SyncAckService
{
    /// <summary>
    /// One client per service instance; nothing in this class disposes it.
    /// </summary>
    private readonly HttpClient _httpClient = SecureHttpClientFactory.Create();
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public async Task<SyncAckResult> AckAsync(
        LoginSession session,
        int chatType,
        string targetId,
        long ackSeq,
        long readSeq,
        long deliveredSeq,
        CancellationToken cancellationToken,
        IReadOnlyCollection<string>? readMessageIds = null,
        string? readMode = null)
    {
        if (chatType <= 0 || string.IsNullOrWhiteSpace(targetId))
            throw new ApiRequestException("请选择有效会话后再同步已读状态");
        // Only chat type 1 sends read IDs, deduplicated before the 512 limit is checked; for
        // example, 600 IDs with 100 repeats pass as 500.
        string[] sanitized = chatType == 1
            ? readMessageIds?.Distinct().ToArray() ?? Array.Empty<string>()
            : Array.Empty<string>();
        if (sanitized.Length > 512)
            throw new ArgumentOutOfRangeException(nameof(readMessageIds));
        // ReceiptVersion is fixed at 1, and ReadMode is sent only with a non-empty ID list for
        // chat type 1.
        var body = new SyncAckRequest
        {
            DeviceId = session.DeviceId, ChatType = chatType, TargetId = targetId,
            AckSeq = ToSequenceText(ackSeq), ReadSeq = ToSequenceText(readSeq),
            DeliveredSeq = ToSequenceText(deliveredSeq), ReceiptVersion = 1,
            ReadMessageIds = sanitized,
            ReadMode = chatType == 1 && sanitized.Length != 0 ? readMode : null
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, session.ApiBaseUrl + "/sync/ack");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.Token);
        request.Content = JsonContent.Create(body, options: JsonOptions);
        try
        {
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var envelope = await ApiResponseReader.ReadAsync<SyncAckResult>(response, JsonOptions,
                "同步已读状态", cancellationToken);
            // A reply without data yields a result whose sequences are all "0".
            return envelope.Data ?? new SyncAckResult();
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached only for cancellations the caller did not request, such as the client
            // timeout; caller cancellation propagates unchanged.
            throw new ApiRequestException("同步已读状态超时，请稍后重试");
        }
        catch (HttpRequestException ex)
        {
            // Only the network error's message is kept; the original exception is not attached.
            throw new ApiRequestException("网络连接失败：" + ex.Message);
        }
    }

    /// <summary>
    /// Values below zero are clamped, so -5 becomes "0" and 42 becomes "42".
    /// </summary>
    private static string ToSequenceText(long value) => Math.Max(0, value)
        .ToString(CultureInfo.InvariantCulture);
}
