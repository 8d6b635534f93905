using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Groups;

namespace QuadaLio.Infrastructure.Messages;

/// <summary>
/// Data of POST /messages/batch-send: the batch's task and one message per target.
/// </summary>
public sealed class BatchSendResult
{
    [JsonPropertyName("batch_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string BatchId { get; set; } = "";

    [JsonPropertyName("task")]
    public BatchSendTaskSummary? Task { get; set; }

    [JsonPropertyName("messages")]
    public List<BatchSendMessageItem> Messages { get; set; } = new();
}
