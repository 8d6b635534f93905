/*
 * Immutable record summarising one conversation, with sequence numbers and the unread count held
 * as strings.
 */
using System.Text.Json.Serialization;

namespace QuadaLio.Infrastructure.Channels;

/// <summary>
/// System.Text.Json throws if IsMuted or IsPinned is missing from the JSON, while other missing
/// parameters get default values.
/// </summary>
public sealed record ChannelConversation(
    string SessionId,
    int ChatType,
    string TargetId,
    string ConversationId,
    string Name,
    string Avatar,
    string LatestContent,
    int LatestMsgType,
    string LatestTime,
    string LastSeq,
    string LastReadSeq,
    string UnreadCount,
    [property: JsonRequired] bool IsMuted,
    [property: JsonRequired] bool IsPinned);
