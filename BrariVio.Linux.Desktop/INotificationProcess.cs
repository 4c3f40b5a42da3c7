namespace BrariVio.Linux.Desktop;

/// <summary>
/// The running notify-send process as NotifySendTransport sees it, so a test can stand in for it.
/// </summary>
internal interface INotificationProcess : IDisposable
{
    bool HasExited { get; }
    int ExitCode { get; }
    Task WaitForExitAsync(CancellationToken token);
    void Kill();
}
