/*
 * Plain data carriers for events pushed over the realtime connection, each set once through
 * init-only properties and then handed to consumers. String properties default to empty strings
 * and array or list properties to empty arrays, so an unset field reads as empty rather than null.
 * Event bodies that are not mapped to fields are kept as raw JsonElement in Payload. Status, type
 * and count fields are plain ints and longs, and no meaning is assigned to their values here.
 */
using System.Text.Json;

namespace QuadaLio.Infrastructure.Realtime;

public sealed class PrivateCallEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string SessionId { get; init; } = string.Empty;
  /// <summary>
  /// When left unset, this is default(JsonElement), whose ValueKind is Undefined, so check
  /// ValueKind before reading it.
  /// </summary>
  public JsonElement Payload { get; init; }
}

public sealed class AIAssistantEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string RequestId { get; init; } = string.Empty;
  public JsonElement Payload { get; init; }
}

public sealed class ClientFeaturesUpdatedNotification
{
  /// <summary>
  /// The whole update is kept as raw JSON, and none of its fields are pulled out here.
  /// </summary>
  public JsonElement Payload { get; init; }
}

public sealed class EndpointConfigurationChangedNotification
{
  public string Revision { get; init; } = string.Empty;
  public string NodeId { get; init; } = string.Empty;
  /// <summary>
  /// Both lists default to empty arrays, so current and previous candidates can be compared without
  /// null checks.
  /// </summary>
  public string[] ApiCandidates { get; init; } = Array.Empty<string>();
  public string[] PreviousApiCandidates { get; init; } = Array.Empty<string>();
}

public sealed class WalletOrderUpdatedNotification
{
  public string OrderType { get; init; } = string.Empty;
  public string OrderId { get; init; } = string.Empty;
  public string OrderNo { get; init; } = string.Empty;
  /// <summary>
  /// Status, payment status and payout status are separate integers, and each stays 0 when not set.
  /// </summary>
  public int Status { get; init; }
  public int PaymentStatus { get; init; }
  public int PayoutStatus { get; init; }
  public string Reason { get; init; } = string.Empty;
}

public sealed class GroupMessageNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string ConversationId { get; init; } = string.Empty;
  public string ConversationSeq { get; init; } = string.Empty;
  public string MessageId { get; init; } = string.Empty;
  public string FromUserId { get; init; } = string.Empty;
  public string FromNickname { get; init; } = string.Empty;
  public int MessageType { get; init; }
  public string Preview { get; init; } = string.Empty;
  /// <summary>
  /// SendTimestamp and SendTimeText are independent values, and nothing here derives one from the
  /// other.
  /// </summary>
  public long SendTimestamp { get; init; }
  public string SendTimeText { get; init; } = string.Empty;
}

public sealed class WalletRedPacketNotification
{
  public string EventName { get; init; } = string.Empty;
  public string StateVersion { get; init; } = string.Empty;
  public long Timestamp { get; init; }
  public string PacketId { get; init; } = string.Empty;
  public string MessageId { get; init; } = string.Empty;
  public string ConversationId { get; init; } = string.Empty;
  public int SceneType { get; init; }
  public string TargetId { get; init; } = string.Empty;
  public string SenderUserId { get; init; } = string.Empty;
  public string ClaimerUserId { get; init; } = string.Empty;
  public int Status { get; init; }
  public int TotalCount { get; init; }
  public int RemainingCount { get; init; }
  /// <summary>
  /// The remaining amount is held as text, while the counts are ints.
  /// </summary>
  public string RemainingAmount { get; init; } = string.Empty;
}

public sealed class FriendApplicationNotification
{
  public string EventName { get; init; } = string.Empty;
  public string ApplicationId { get; init; } = string.Empty;
  public string FromUserId { get; init; } = string.Empty;
  public string FromNickname { get; init; } = string.Empty;
  public string FromAvatarUrl { get; init; } = string.Empty;
  /// <summary>
  /// This is nullable so that a missing unread count stays distinct from a count of zero.
  /// </summary>
  public int? UnreadCount { get; init; }
  public long Timestamp { get; init; }
}

public sealed class MomentNotification
{
  public string EventName { get; init; } = string.Empty;
  public string MomentId { get; init; } = string.Empty;
  public string CommentId { get; init; } = string.Empty;
  public string FromUserId { get; init; } = string.Empty;
  public string FromNickname { get; init; } = string.Empty;
  public string FromAvatarUrl { get; init; } = string.Empty;
  public string Content { get; init; } = string.Empty;
  public long Timestamp { get; init; }
}

public sealed class GroupMemberSendMuteUpdatedNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string UserId { get; init; } = string.Empty;
  public string OperatorUserId { get; init; } = string.Empty;
  /// <summary>
  /// This stays null when no mute end time is given.
  /// </summary>
  public DateTimeOffset? SendMutedUntil { get; init; }
  public string SendMuteReason { get; init; } = string.Empty;
  public long Timestamp { get; init; }
}

public sealed class ReadReceiptNotification
{
  public string FromUserId { get; init; } = string.Empty;
  public string ToId { get; init; } = string.Empty;
  public int ChatType { get; init; }
  public string ConversationId { get; init; } = string.Empty;
  public string LastReadMessageId { get; init; } = string.Empty;
  public long LastReadSeq { get; init; }
  /// <summary>
  /// This defaults to an empty array and is exposed only as a read-only list.
  /// </summary>
  public IReadOnlyList<string> MessageIds { get; init; } = Array.Empty<string>();
}

public sealed class SessionUnreadSyncNotification
{
  public string TargetId { get; init; } = string.Empty;
  public string ConversationId { get; init; } = string.Empty;
  public int ChatType { get; init; }
  public int UnreadCount { get; init; }
  public long ReadSeq { get; init; }
  public long AckSeq { get; init; }
  public long DeliveredSeq { get; init; }
  public long Timestamp { get; init; }
}

/// <summary>
/// Unlike the other notifications, this type derives from EventArgs, so it can serve directly as
/// the argument type of a standard EventHandler&lt;T&gt; event.
/// </summary>
public sealed class UserPresenceNotification : EventArgs
{
  public string EventName { get; init; } = string.Empty;
  public string RequestId { get; init; } = string.Empty;
  public string SubscriptionId { get; init; } = string.Empty;
  public string TargetUserId { get; init; } = string.Empty;
  public bool Online { get; init; }
  public long Version { get; init; }
  public DateTimeOffset? LastSeenAt { get; init; }
  /// <summary>
  /// IsError and ErrorMessage let an error reply travel in the same type as a presence update.
  /// </summary>
  public bool IsError { get; init; }
  public string ErrorMessage { get; init; } = string.Empty;
}
