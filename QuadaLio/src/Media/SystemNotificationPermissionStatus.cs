namespace QuadaLio.Media;

/// <summary>
/// Whether the operating system lets the app show notifications.
/// </summary>
public enum SystemNotificationPermissionStatus
{
    Unknown,
    NotDetermined,
    Denied,
    Granted,
    Unsupported
}
