namespace QuadaLio.Windows;

public enum PrivateCallWindowState
{
    OutgoingRinging,
    IncomingRinging,
    Connecting,
    Connected,
    Ended
}
