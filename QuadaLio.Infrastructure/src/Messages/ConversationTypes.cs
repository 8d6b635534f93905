namespace QuadaLio.Infrastructure.Messages;

/// <summary>The chat_type codes of the wire protocol.</summary>
public enum ConversationType
{
    Private = 1,
    Group = 2
}

/// <summary>Status codes of a call record message.</summary>
public enum CallStatus
{
    Calling = 1,
    Accepted = 2,
    Rejected = 3,
    Cancelled = 4,
    Ended = 5,
    Timeout = 6
}
