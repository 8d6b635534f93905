/*
 * Describes one locally held outgoing message: its target, content, creation time, attempt count
 * and last error. All properties are init-only, and the strings default to empty.
 */
namespace QuadaLio.Infrastructure.Messages;

public sealed class LocalMessageOutboxItem
{
    public string ClientMessageId { get; init; } = string.Empty;
    public int ChatType { get; init; }
    public string TargetId { get; init; } = string.Empty;
    public string ConversationId { get; init; } = string.Empty;
    public int MessageType { get; init; }
    public string ContentText { get; init; } = string.Empty;
    public string RawContent { get; init; } = string.Empty;
    public long CreatedAt { get; init; }
    public int AttemptCount { get; init; }
    public string LastError { get; init; } = string.Empty;
}
