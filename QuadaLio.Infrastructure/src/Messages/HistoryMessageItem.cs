/*
 * View model of one history message. It has no JSON attributes and init-only properties. It keeps
 * both a display text and the raw content, a numeric timestamp beside a preformatted time text,
 * sender and operator details, and read, revoked and preview-suppression flags. GroupInfo and
 * Reactions are nullable for messages without them.
 */
namespace QuadaLio.Infrastructure.Messages;

public sealed class HistoryMessageItem
{
    public string MessageId { get; init; } = "";
    public string ConversationId { get; init; } = "";
    public string ConversationSeq { get; init; } = "";
    public int ChatType { get; init; }
    public string ToId { get; init; } = "";
    public string FromUserId { get; init; } = "";
    public string FromNickname { get; init; } = "";
    public string FromAvatarUrl { get; init; } = "";
    public string FromSystemType { get; init; } = "";
    public int FromRole { get; init; }
    public string FromRoleLabel { get; init; } = "";
    public string OperatorUserId { get; init; } = "";
    public string OperatorNickname { get; init; } = "";
    public int MessageType { get; init; }
    public string ContentText { get; init; } = "";
    public string RawContent { get; init; } = "";
    public string ApiBaseUrl { get; init; } = "";
    public long SendTimestamp { get; init; }
    public string SendTimeText { get; init; } = "";
    public bool IsRead { get; init; }
    public bool IsRevoked { get; init; }
    public bool SuppressSessionPreview { get; init; }
    public Groups.GroupListItem? GroupInfo { get; init; }
    public MessageReactionSummaryItem? Reactions { get; init; }
}
