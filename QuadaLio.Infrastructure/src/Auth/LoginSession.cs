namespace QuadaLio.Infrastructure.Auth;

/// <summary>
/// The signed-in account with the service addresses it was issued for. AuthSessionStore keeps it
/// on disk with the Web JSON defaults, so property names are written in camelCase.
/// </summary>
public sealed record LoginSession
{
    public string ApiBaseUrl { get; init; } = string.Empty;
    public string StaticBaseUrl { get; init; } = string.Empty;
    public string TcpBaseUrl { get; init; } = string.Empty;
    public string WsBaseUrl { get; init; } = string.Empty;
    public string BootstrapEntryUrl { get; init; } = string.Empty;
    public string BootstrapApiBaseUrl { get; init; } = string.Empty;
    public string Token { get; init; } = string.Empty;
    public string UserId { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string PrettyNumber { get; init; } = string.Empty;
    public string Mobile { get; init; } = string.Empty;
    public string DisplayName { get; init; } = string.Empty;
    public string AvatarUrl { get; init; } = string.Empty;
    public int Gender { get; init; }
    public string DeviceId { get; init; } = string.Empty;

    /// <summary>
    /// Set for sessions served by a backend whose call list is read over HTTP only; false unless
    /// the stored session says otherwise.
    /// </summary>
    public bool UsesD1 { get; init; }
}
