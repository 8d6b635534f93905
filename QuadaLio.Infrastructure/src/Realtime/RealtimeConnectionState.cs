/*
 * Defines the states a realtime connection moves through and the event argument types that report
 * state changes, connection failures, forced sign-outs and token renewals to listeners. Each
 * argument class is immutable: its values are set once in the constructor and exposed only through
 * get-only properties.
 */
namespace QuadaLio.Infrastructure.Realtime;

/// <summary>
/// 实时连接状态。
/// </summary>
public enum RealtimeConnectionState
{
    /// <summary>
    /// Members are numbered from zero in order, so Idle and its alias Offline are both 0 and are
    /// also the enum's default value.
    /// </summary>
    Idle,
    Connecting,
    Connected,
    Reconnecting,
    AuthKicked,
    Disposed,

    // Names the program's views use: ready for requests once connected, offline when idle.
    Ready = Connected,
    Offline = Idle
}

/// <summary>状态变化事件参数。</summary>
public sealed class RealtimeConnectionStateChangedEventArgs : EventArgs
{
    public RealtimeConnectionStateChangedEventArgs(
        RealtimeConnectionState state,
        string message,
        TimeSpan? nextRetryDelay = null)
    {
        State = state;
        Message = message;
        NextRetryDelay = nextRetryDelay;
    }

    public RealtimeConnectionState State { get; }
    public string Message { get; }
    /// <summary>
    /// Null when a state change has no retry scheduled, whereas the failure arguments below always
    /// require a delay.
    /// </summary>
    public TimeSpan? NextRetryDelay { get; }
}

/// <summary>连接失败事件参数。</summary>
public sealed class RealtimeConnectionFailureEventArgs : EventArgs
{
    public RealtimeConnectionFailureEventArgs(string reason, TimeSpan nextRetryDelay)
    {
        Reason = reason;
        NextRetryDelay = nextRetryDelay;
    }

    public string Reason { get; }
    public TimeSpan NextRetryDelay { get; }
}

/// <summary>被踢下线事件参数。</summary>
public sealed class AuthKickedEventArgs : EventArgs
{
    public AuthKickedEventArgs(string reason, string message)
    {
        Reason = reason;
        Message = message;
    }

    public string Reason { get; }
    public string Message { get; }
    /// <summary>
    /// The match ignores case, so "PASSWORD_CHANGED" also counts, and a null Reason yields false.
    /// </summary>
    public bool IsPasswordChanged =>
        string.Equals(Reason, "password_changed", StringComparison.OrdinalIgnoreCase);
}

/// <summary>会话令牌换发后发布的事件参数。</summary>
public sealed class SessionTokenRefreshedEventArgs : EventArgs
{
    public SessionTokenRefreshedEventArgs(Auth.LoginSession session, string previousToken = "")
    {
        Session = session;
        PreviousToken = previousToken;
    }

    public Auth.LoginSession Session { get; }
    public string PreviousToken { get; }
}
