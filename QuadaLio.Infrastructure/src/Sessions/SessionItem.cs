namespace QuadaLio.Infrastructure.Sessions;

/// <summary>
/// One conversation of the session list, parsed from a session row by SessionService. Strings
/// default to empty; times are Unix seconds.
/// </summary>
public sealed class SessionItem
{
    /// <summary>1 for a private chat, 2 for a group chat.</summary>
    public int ChatType { get; init; }
    public string TargetId { get; init; } = string.Empty;
    public string ConversationId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string AvatarText { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public int UnreadCount { get; init; }
    public bool IsPinned { get; init; }
    public bool IsMuted { get; init; }
    public bool IsSystemNotice { get; init; }
    public string SessionGroupId { get; init; } = string.Empty;
    public long LastSeq { get; init; }
    public string LatestMessageId { get; init; } = string.Empty;
    public int LatestMessageType { get; init; }
    public string LatestContent { get; init; } = string.Empty;
    public string LatestRawContent { get; init; } = string.Empty;
    public string LatestSenderId { get; init; } = string.Empty;
    public string LatestSenderNickname { get; init; } = string.Empty;
    public long LatestTimestamp { get; init; }
    public string LatestTimeText { get; init; } = string.Empty;
}
