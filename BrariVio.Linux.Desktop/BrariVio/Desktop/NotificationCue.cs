namespace BrariVio.Desktop;

/// <summary>
/// The system notices a connection change can give; None gives no notice.
/// </summary>
public enum NotificationCue
{
    None,
    Connected,
    Recovering,
    NormalNetwork,
    Disconnected,
    Error
}
