/*
 * Tests the desktop window on Avalonia's headless platform and the notification classes with
 * fakes. Window tests poll with UntilAsync because startup work finishes asynchronously and must
 * be waited for. The notification tests drive ConnectionSystemNotifications through Observe, and
 * drive NotifySendTransport with FakeProcess in place of a real process.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using BrariVio.Core;
using BrariVio.Desktop;
using BrariVio.Linux.Desktop;

[assembly: AvaloniaTestApplication(typeof(BrariVio.Tests.DesktopTests))]

namespace BrariVio.Tests;

public sealed class DesktopTests
{
    /// <summary>
    /// The assembly attribute names this class, so the headless test runner calls this method to
    /// build the app.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    private static T Control<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Polls every 100 ms and fails after 300 tries, which is about 30 seconds.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited++)
        {
            Assert.True(waited < 300, "timed out");
            await Task.Delay(100);
        }
    }

    private static async Task CloseAsync(Window window)
    {
        window.Close();
        // Waiting for IsVisible to drop lets the window's close handling finish before the next
        // step.
        await UntilAsync(() => !window.IsVisible);
    }

    [AvaloniaFact]
    public void PreviewOpensWithDisabledControlsAndShowsOnePageAtATime()
    {
        // Passing true opens the preview, where the connect, transport and refresh controls start
        // disabled.
        var window = new MainWindow(true);
        window.Show();
        Assert.False(Control<Button>(window, "ConnectButton").IsEnabled);
        Assert.False(Control<ComboBox>(window, "Transport").IsEnabled);
        Assert.False(Control<Button>(window, "RefreshButton").IsEnabled);
        Assert.Equal(UiText.Preview, Control<TextBlock>(window, "PlatformLabel").Text);
        // The connection page comes last so the window ends where it started. Each click must
        // leave exactly its own page visible.
        foreach (var (nav, page) in new[] { ("LogsNav", "LogsPage"), ("SettingsNav", "SettingsPage"), ("ConnectionNav", "ConnectionPage") })
        {
            Control<Button>(window, nav).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal([page], new[] { "ConnectionPage", "LogsPage", "SettingsPage" }.Where(name => Control<Control>(window, name).IsVisible));
        }
        window.Close();
    }

    [AvaloniaFact]
    public async Task RealWindowGetsReadyListsTrustedDevicesAndASecondInstanceFailsOnTheLock()
    {
        // The parameterless store uses the app's default location, which the window reads, so the
        // saved phone must appear in TrustList.
        using (var store = new NearbyTrustStore())
            store.Save(new PeerTrust(new string('7', 32), "Kitchen phone", "Android", "10.77.0.2", new string('A', 64), new string('b', 64), "phone"));
        var window = new MainWindow(false);
        window.Show();
        var trust = Control<ListBox>(window, "TrustList");
        await UntilAsync(() => trust.ItemCount > 0);
        // A PeerTrust displays as its name, a middle dot and its platform.
        Assert.Equal("Kitchen phone · Android", Assert.Single(trust.ItemsSource!.Cast<PeerTrust>()).ToString());
        var log = Path.Combine(AppPaths.DataDirectory, "logs", "brarivio.jsonl");
        await UntilAsync(() => File.ReadAllText(log).Contains("\"linux.app.ready\""));

        // A second window shares the data directory. While the first still runs, its startup must
        // fail and name instance.lock.
        var second = new MainWindow(false);
        second.Show();
        await UntilAsync(() => Control<TextBlock>(second, "StateTitle").Text == UiText.Failed);
        Assert.Contains("instance.lock", Control<TextBlock>(second, "StateDetail").Text);
        await CloseAsync(second);
        await CloseAsync(window);
    }

    [Fact]
    public async Task NotificationsGiveOneNoticePerTransitionAndOnlyTheNewestOfABurst()
    {
        var delivered = new List<NotificationCue>();
        // Deliveries arrive off the test thread, so they are collected under a lock. The burst
        // check below relies on the 500 ms interval.
        await using var notifications = new ConnectionSystemNotifications((notice, _) => { lock (delivered) delivered.Add(notice.Cue); return Task.CompletedTask; },
            _ => { }, TimeSpan.FromMilliseconds(500));
        Assert.Equal(NotificationCue.None, notifications.Observe("Connecting", false));
        Assert.Equal(NotificationCue.Connected, notifications.Observe("Connected", false));
        // Observe returns the cue for a transition at once, and repeating the same state gives
        // None.
        Assert.Equal(NotificationCue.None, notifications.Observe("Connected", false));
        await UntilAsync(() => { lock (delivered) return delivered.Count == 1; });
        Assert.Equal(NotificationCue.Recovering, notifications.Observe("Recovering", false));
        Assert.Equal(NotificationCue.NormalNetwork, notifications.Observe("Disconnected", true));
        // Recovering and Disconnected come close together. After the wait, only NormalNetwork has
        // followed Connected.
        await Task.Delay(1500);
        lock (delivered) Assert.Equal([NotificationCue.Connected, NotificationCue.NormalNetwork], delivered);
    }

    /// <summary>
    /// When hangs is set, WaitForExitAsync completes only through its token, and HasExited stays
    /// false until Kill is called.
    /// </summary>
    private sealed class FakeProcess(int exitCode, bool hangs) : INotificationProcess
    {
        public bool Killed { get; private set; }
        public bool HasExited => !hangs || Killed;
        public int ExitCode => exitCode;
        public Task WaitForExitAsync(CancellationToken token) => hangs && !Killed ? Task.Delay(Timeout.Infinite, token) : Task.CompletedTask;
        public void Kill() => Killed = true;
        public void Dispose() { }
    }

    [Fact]
    public async Task NotifySendFailuresBecomeErrorsAndAHungProcessIsKilled()
    {
        var notice = new ConnectionNotice(NotificationCue.Connected, "FensaTix", "ok");
        var failed = new NotifySendTransport(_ => new FakeProcess(1, false));
        Assert.Equal("Sistem bildirimi teslim edilemedi (kod 1).", (await Assert.ThrowsAsync<IOException>(() => failed.SendAsync(notice, default))).Message);
        var hung = new FakeProcess(0, true);
        var slow = new NotifySendTransport(_ => hung, TimeSpan.FromMilliseconds(200));
        // With a 200 ms limit, the hung process makes SendAsync throw a cancellation and kill the
        // process.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => slow.SendAsync(notice, default));
        Assert.True(hung.Killed);
        // The filter keeps --app-name, the -- separator and the plain arguments, so the title and
        // body must follow --, where notify-send reads them as text and not as options.
        Assert.Equal(["--app-name=FensaTix", "--", "FensaTix", "ok"], NotifySendTransport.CreateStartInfo(notice).ArgumentList.Where(a => a.StartsWith("--app") || a == "--" || !a.StartsWith("--")));
    }
}
