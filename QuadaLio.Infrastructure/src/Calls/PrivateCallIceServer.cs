namespace QuadaLio.Infrastructure.Calls;

/// <summary>A STUN/TURN server handed out with a call; TURN servers carry credentials.</summary>
public sealed class PrivateCallIceServer
{
    public List<string> Urls { get; } = [];
    public string Username { get; set; } = string.Empty;
    public string Credential { get; set; } = string.Empty;
}
