namespace QuadaLio.Windows;

/// <summary>
/// Phase a private call window opens in.
/// </summary>
public enum PrivateCallWindowState
{
    IncomingRinging,
    OutgoingRinging,
    Connecting
}
