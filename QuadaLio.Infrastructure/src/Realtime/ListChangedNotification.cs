namespace QuadaLio.Infrastructure.Realtime;

/// <summary>LIST_CHANGED 领域通知。UserId 作用域键 + 领域名。</summary>
public sealed record ListChangedNotification(string UserId, string Domain);
