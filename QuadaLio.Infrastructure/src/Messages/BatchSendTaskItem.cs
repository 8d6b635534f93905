/*
 * Data shapes for batch sending, read from and written to the server's JSON. A caller builds one
 * BatchSendTargetRequest per recipient. The response types carry the per-message result, a task
 * summary with progress counters and pacing settings, and a detail page with one outcome row per
 * target. The two page types derive from PagedResult and expose its Items under their own name.
 * Most string fields are read through FlexibleStringJsonConverter, while counters and type codes
 * bind as plain ints.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using QuadaLio.Infrastructure.Groups;
using QuadaLio.Infrastructure.Http;

namespace QuadaLio.Infrastructure.Messages;

/// <summary>
/// Outgoing target description; unlike the response types below it has no JsonPropertyName
/// attributes, and its init-only properties fix each value once the object is built.
/// </summary>
public sealed class BatchSendTargetRequest
{
    public int ChatType { get; init; }
    public string ToId { get; init; } = "";
    public string ClientMessageId { get; init; } = "";
}

/// <summary>
/// One message created for a target. Absent string keys stay at the empty-string default, so
/// callers test for "" rather than null.
/// </summary>
public sealed class BatchSendMessageItem
{
    [JsonPropertyName("event")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Event { get; set; } = "";

    [JsonPropertyName("chat_type")]
    public int ChatType { get; set; }

    [JsonPropertyName("client_msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ClientMessageId { get; set; } = "";

    [JsonPropertyName("msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; set; } = "";

    [JsonPropertyName("from_uid")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string FromUserId { get; set; } = "";

    [JsonPropertyName("to_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ToId { get; set; } = "";

    [JsonPropertyName("msg_type")]
    public int MessageType { get; set; }

    [JsonPropertyName("content")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Content { get; set; } = "";

    [JsonPropertyName("conversation_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationId { get; set; } = "";

    [JsonPropertyName("conversation_seq")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ConversationSeq { get; set; } = "";
}

/// <summary>
/// Tasks returns the same list as Items, so both names always show the same entries.
/// </summary>
public sealed class BatchSendTaskPage : PagedResult<BatchSendTaskSummary>
{
    public IReadOnlyList<BatchSendTaskSummary> Tasks => Items;
}

/// <summary>
/// Progress and settings of one batch task as the server reports them.
/// </summary>
public sealed class BatchSendTaskSummary
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = "";

    [JsonPropertyName("status")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Status { get; set; } = "";

    [JsonPropertyName("user_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string UserId { get; set; } = "";

    [JsonPropertyName("event")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Event { get; set; } = "";

    [JsonPropertyName("request_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("msg_type")]
    public int MessageType { get; set; }

    /// <summary>
    /// TotalTargets sizes the job, and the processed, success, skipped and failure counts are plain
    /// ints taken from the server as sent; nothing here relates them to one another.
    /// </summary>
    [JsonPropertyName("total_targets")]
    public int TotalTargets { get; set; }

    [JsonPropertyName("processed_targets")]
    public int ProcessedTargets { get; set; }

    [JsonPropertyName("success_count")]
    public int SuccessCount { get; set; }

    [JsonPropertyName("skipped_count")]
    public int SkippedCount { get; set; }

    [JsonPropertyName("failure_count")]
    public int FailureCount { get; set; }

    [JsonPropertyName("client_msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ClientMessageId { get; set; } = "";

    [JsonPropertyName("content")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Content { get; set; } = "";

    [JsonPropertyName("content_preview")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ContentPreview { get; set; } = "";

    [JsonPropertyName("chunk_size")]
    public int ChunkSize { get; set; }

    /// <summary>
    /// Unlike the converted string fields, these ints get no converter attribute and bind as plain
    /// JSON numbers.
    /// </summary>
    [JsonPropertyName("interval_ms")]
    public int IntervalMs { get; set; }

    [JsonPropertyName("worker_count")]
    public int WorkerCount { get; set; }

    /// <summary>
    /// Nullable, so a missing or null timestamp stays null instead of becoming a default date.
    /// </summary>
    [JsonPropertyName("created_at")]
    public DateTimeOffset? CreatedAt { get; set; }

    [JsonPropertyName("finished_at")]
    public DateTimeOffset? FinishedAt { get; set; }
}

/// <summary>
/// Task starts as a new empty summary, so it is not null unless explicitly set to null.
/// StatusFilter holds the status the rows were filtered by.
/// </summary>
public sealed class BatchSendTaskDetailPage : PagedResult<BatchSendTaskDetailItem>
{
    public BatchSendTaskSummary Task { get; init; } = new();
    public string StatusFilter { get; init; } = "";
    public IReadOnlyList<BatchSendTaskDetailItem> DetailItems => Items;
}

/// <summary>
/// Outcome of one target within a task. Index orders it in the task, and Error and MessageId stay
/// empty when the server omits them.
/// </summary>
public sealed class BatchSendTaskDetailItem
{
    [JsonPropertyName("id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Id { get; set; } = "";

    [JsonPropertyName("task_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string TaskId { get; set; } = "";

    [JsonPropertyName("index")]
    public int Index { get; set; }

    [JsonPropertyName("chat_type")]
    public int ChatType { get; set; }

    [JsonPropertyName("to_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ToId { get; set; } = "";

    [JsonPropertyName("request_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string RequestId { get; set; } = "";

    [JsonPropertyName("client_msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string ClientMessageId { get; set; } = "";

    [JsonPropertyName("status")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Status { get; set; } = "";

    [JsonPropertyName("error")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string Error { get; set; } = "";

    [JsonPropertyName("msg_id")]
    [JsonConverter(typeof(FlexibleStringJsonConverter))]
    public string MessageId { get; set; } = "";
}
