using System.Text.Json;

namespace QuadaLio.Infrastructure.Realtime;

/// <summary>A group call event; the payload shape depends on EventName.</summary>
public sealed class GroupCallEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string SessionId { get; init; } = string.Empty;
  public string GroupId { get; init; } = string.Empty;
  public JsonElement Payload { get; init; }
}

/// <summary>A Gomoku game change; Payload holds the game, Content the invitation message content.</summary>
public sealed class GomokuGameEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string GameId { get; init; } = string.Empty;
  public string MessageId { get; init; } = string.Empty;
  public string Content { get; init; } = string.Empty;
  public JsonElement Payload { get; init; }
}

public sealed class GroupMemberRoleUpdatedNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string UserId { get; init; } = string.Empty;
  public string OperatorUserId { get; init; } = string.Empty;
  /// <summary>1 member, 2 admin, 3 owner.</summary>
  public int Role { get; init; }
  public string RoleLabel { get; init; } = string.Empty;
  public long Timestamp { get; init; }
}

public sealed class GroupMemberNicknameUpdatedNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string UserId { get; init; } = string.Empty;
  public string Nickname { get; init; } = string.Empty;
  /// <summary>The name shown in the group: the group nickname, else the user's nickname.</summary>
  public string DisplayNickname { get; init; } = string.Empty;
  public long Timestamp { get; init; }
}
