using System.Text.Json;

namespace QuadaLio.Infrastructure.Realtime;

/// <summary>
/// Group call event (call.group.*); the payload shape depends on EventName.
/// </summary>
public sealed class GroupCallEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string SessionId { get; init; } = string.Empty;
  public string GroupId { get; init; } = string.Empty;
  public JsonElement Payload { get; init; }
}

/// <summary>
/// A Gomoku game changed: the game payload plus the game message's id and its new content.
/// </summary>
public sealed class GomokuGameEventNotification
{
  public string EventName { get; init; } = string.Empty;
  public string GameId { get; init; } = string.Empty;
  public string MessageId { get; init; } = string.Empty;
  public string Content { get; init; } = string.Empty;
  public JsonElement Payload { get; init; }
}

/// <summary>
/// Role 1 is member, 2 admin, 3 owner; RoleLabel is the server's text for it.
/// </summary>
public sealed class GroupMemberRoleUpdatedNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string UserId { get; init; } = string.Empty;
  public int Role { get; init; }
  public string RoleLabel { get; init; } = string.Empty;
}

/// <summary>
/// Nickname is the member's own group nickname (may be empty); DisplayNickname is the name to
/// show, falling back to the user's nickname.
/// </summary>
public sealed class GroupMemberNicknameUpdatedNotification
{
  public string GroupId { get; init; } = string.Empty;
  public string UserId { get; init; } = string.Empty;
  public string Nickname { get; init; } = string.Empty;
  public string? DisplayNickname { get; init; }
}
