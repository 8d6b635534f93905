namespace QuadaLio.ViewModels;

/// <summary>
/// Realtime connection state as shown in the shell's top bar.
/// </summary>
public enum ShellTopConnectionState
{
    Connected,
    Connecting,
    Online,
    Retrying,
    Offline
}
