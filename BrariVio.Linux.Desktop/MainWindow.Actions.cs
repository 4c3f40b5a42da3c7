/*
 * Action handlers for the main window: connecting to a selected Wi-Fi peer or USB device,
 * confirming a pairing code, forgetting a trusted peer, stopping, drawing each connection snapshot
 * into the controls, and an ordered shutdown when the window closes. `_operation` is a
 * cancellation source linked to `_life`; `ConnectAsync` replaces it, while `StopAsync` and
 * `OnClosing` cancel it. `RenderState` stores each snapshot in `_last`, and `ForgetAsync` and
 * `UpdateButtons` read that field. `UpdateButtons` sets which controls are shown and enabled from
 * `_last`, `_ready`, `_busy`, `_closing` and the live `ProtectionActive` flag.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using BrariVio.Core;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVio.Linux.Desktop;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds connection options from the selected list item and then connects. A Wi-Fi choice is
    /// paired first to get its token and certificate pin, a USB choice is used only when its device
    /// state is "device", and any other selection throws to the caller.
    /// </summary>
    private async Task ConnectAsync()
    {
        if (!_ready) return;
        // The selection is read once, before any await, so changing the list during pairing does
        // not change which device is used.
        object? selectedItem = DeviceList.SelectedItem;
        // Any earlier source is disposed and replaced. Linking the new one to `_life` means
        // closing the window also cancels a pairing or connect in progress.
        _operation?.Dispose();
        _operation = CancellationTokenSource.CreateLinkedTokenSource(_life.Token);
        CancellationToken token = _operation.Token;
        ConnectionOptions options;
        if (selectedItem is LanChoice lan)
        {
            NearbyDevice peer = lan.Peer;
            StateDetail.Text = UiText.Pairing;
            // The token goes to both `Task.Run` and `PairAsync`, so a cancel surfaces as
            // `OperationCanceledException` whether or not pairing has started.
            PeerTrust trust = await Task.Run(() => _nearby.PairAsync(peer, token), token);
            options = new ConnectionOptions
            {
                Transport = ConnectionTransport.Wifi,
                Host = peer.Host,
                Token = trust.Token,
                CertificateFingerprint = trust.Pin,
                UseFullTunnel = true,
                UseSystemProxy = false
            };
        }
        else if (selectedItem is UsbChoice usb && usb.Device.State == "device")
        {
            // A USB entry in any state other than "device" falls through to the exception below.
            options = new ConnectionOptions
            {
                Transport = ConnectionTransport.Usb,
                DeviceSerial = usb.Device.Serial,
                UseFullTunnel = true,
                UseSystemProxy = false
            };
        }
        else
        {
            throw new InvalidOperationException("Paylaşımı açık bir telefon seç.");
        }
        // The trust list is reloaded after connecting, since pairing may have stored a new peer.
        await Task.Run(() => _connection.ConnectAsync(options, token), token);
        TrustList.ItemsSource = await Task.Run(() => _trust.Peers());
    }

    /// <summary>
    /// Returns false without showing anything when the peer cannot share mobile data. Otherwise it
    /// shows a modal dialog on the UI thread with the peer name and code, and resolves to true only
    /// when the confirm button closes it.
    /// </summary>
    private async Task<bool> ConfirmAsync(NearbyDevice peer, string code)
    {
        if (!peer.CanShareMobile) return false;
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            // Each button's `Tag` holds its bool result and becomes the dialog result. The cast
            // chain below relies on the button row being the last child of the outer panel, so
            // reordering the children would break it.
            var confirmed = new Window
            {
                Width = 360,
                Height = 280,
                Title = UiText.Confirm,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Content = new StackPanel
                {
                    Margin = new Thickness(24), Spacing = 12,
                    Children =
                    {
                        new TextBlock { Text = UiText.Confirm,
                            FontSize = 20, FontWeight = FontWeight.SemiBold },
                        new TextBlock { Text = UiText.Format(UiText.TrustDevice, peer.Name),
                            TextWrapping = TextWrapping.WrapWithOverflow },
                        new TextBlock { Text = UiText.Format(UiText.Code, code),
                            FontSize = 20, FontWeight = FontWeight.SemiBold,
                            Foreground = Brush.Parse("#F8FAFC") },
                        new StackPanel
                        {
                            Orientation = Avalonia.Layout.Orientation.Horizontal,
                            Spacing = 8,
                            Children =
                            {
                                new Button { Content = UiText.Reject, Tag = false,
                                    Width = 126, Height = 38 },
                                new Button { Content = UiText.Confirm, Tag = true,
                                    Width = 126, Height = 38 }
                            }
                        }
                    }
                }
            };
            ((StackPanel)((StackPanel)confirmed.Content!).Children[^1])
                .Children.OfType<Button>()
                .ToList()
                .ForEach(button => button.Click += (_, _) => confirmed.Close(button.Tag));
            // Closing the dialog from the window frame yields null, and `is true` treats that as a
            // rejection.
            return await confirmed.ShowDialog<object?>(this) is true;
        });
    }

    /// <summary>
    /// Does nothing when no trusted peer is selected. Removal is refused with an exception unless
    /// the last state is Disconnected or Error and protection is off.
    /// </summary>
    private async Task ForgetAsync()
    {
        if (TrustList.SelectedItem is not PeerTrust trust) return;
        string state = _last.State;
        if ((state is not ("Disconnected" or "Error")) ||
            (_connection?.ProtectionActive ?? false))
        {
            throw new InvalidOperationException("Önce bağlantıyı durdur.");
        }
        // The peer is removed before the list is reloaded, so the reloaded list no longer shows
        // it.
        await Task.Run(() => _trust.Remove(trust.Id));
        TrustList.ItemsSource = await Task.Run(() => _trust.Peers());
        _log.Write("INFO", "trust.removed", "Seçili cihazın güveni kaldırıldı.");
    }

    /// <summary>
    /// Runs one user action at a time. A new request is ignored while one is busy, in preview or
    /// during closing. A cancel shows the canceled text, any other exception goes to `ShowError`,
    /// and the busy flag is always cleared afterwards.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        if (_busy || _preview || _closing) return;
        _busy = true;
        UpdateButtons();
        try { await action(); }
        catch (OperationCanceledException) { StateDetail.Text = UiText.Canceled; }
        catch (Exception error) { ShowError(error); }
        finally
        {
            _busy = false;
            UpdateButtons();
        }
    }

    /// <summary>
    /// Cancels any running connect or pairing first, then stops the connection. When there is no
    /// connection object on Linux, a fresh `LinuxNetwork` stop is run instead. The stop button is
    /// disabled until the work and any pending `_action` finish.
    /// </summary>
    private async Task StopAsync()
    {
        if (_preview) return;
        _operation?.Cancel();
        StopButton.IsEnabled = false;
        try
        {
            if (_connection != null)
                await Task.Run(() => _connection.StopAsync());
            else if (OperatingSystem.IsLinux())
                await Task.Run(() => new LinuxNetwork(_log ?? new DiagnosticLog()).StopAsync());
            if (_action != null) await _action;
        }
        catch (Exception error) { ShowError(error); }
        finally
        {
            StopButton.IsEnabled = true;
            UpdateButtons();
        }
    }

    /// <summary>
    /// `_last` is set first so that `UpdateButtons` at the end sees the new state. "Normal" means
    /// disconnected with internet available, or with that exact status message, so rewording the
    /// message elsewhere stops the match.
    /// </summary>
    private void RenderState(ConnectionSnapshot snapshot)
    {
        _last = snapshot;
        bool normal = snapshot.State == "Disconnected" &&
                      (snapshot.InternetAvailable ||
                       snapshot.Message == "Normal internet doğrulandı");
        // Notifications are skipped once closing has begun.
        if (!_closing)
            _notifications?.Observe(snapshot.State, normal,
                snapshot.InternetAvailable);
        // Byte totals are divided by 1048576 to give MiB, so 5242880 bytes shows as 5.
        SettingsUsage.Text = UiText.Format(UiText.Usage,
            snapshot.DownloadedBytes / 1048576.0, snapshot.UploadedBytes / 1048576.0);
        StateTitle.Text = normal ? UiText.NormalInternetActive : snapshot.State switch
        {
            "Connected" => snapshot.InternetAvailable ? UiText.InternetReady : UiText.Checking,
            "Recovering" => UiText.Recovering,
            "Connecting" => UiText.Connecting,
            "Verifying" => UiText.Verifying,
            "Paused" => UiText.Paused,
            "Error" => UiText.ConnectionStopped,
            _ => UiText.ReadyForConnection
        };
        string statusText = LinuxStatusText.Localize(snapshot.Message);
        StateDetail.Text = snapshot.State == "Connected" && snapshot.PeerName.Length > 0
            ? snapshot.PeerName + " · " + statusText
            : statusText;
        Download.Text = Rate(snapshot.DownloadBytesPerSecond);
        DownloadTotal.Text = UiText.Format(UiText.TotalMiB,
            snapshot.DownloadedBytes / 1048576.0);
        UploadTotal.Text = UiText.Format(UiText.TotalMiB,
            snapshot.UploadedBytes / 1048576.0);
        // Analysis figures are used only while Connected or Paused. In any other state they are
        // replaced with the empty snapshot, so old figures are not shown.
        ConnectionAnalysisSnapshot analysis = snapshot.State is "Connected" or "Paused"
            ? snapshot.Analysis : ConnectionAnalysisSnapshot.Empty;
        // Shows latency only when it is finite and non-negative, for example 42.4 as "42". Null,
        // NaN or negative values show a dash.
        Latency.Text = analysis.LastMs is { } latency &&
                       double.IsFinite(latency) && latency >= 0 ? latency.ToString("F0")
                       : "—";
        RenderAnalysis(analysis,
            snapshot.State is "Connected" or "Paused" ? snapshot.SourceSecurity : null);
        ActiveFlows.Text = snapshot.ActiveConnections.ToString();
        NetworkText.Text = normal ? UiText.DefaultNetwork
            : snapshot.Network == "cellular" ? UiText.Cellular : UiText.WaitingNetwork;
        ConnectedPeer.Text = snapshot.PeerName;
        // USB gets its own label, the one compared transport string is swapped for the
        // local-network text, and any other transport name is shown as it is.
        ConnectedTransport.Text = snapshot.Transport == "USB"
            ? UiText.UsbVerified
            : UiText.Format(UiText.VerifiedTransport,
                snapshot.Transport == "Ortak ağ" ? UiText.LocalNetwork : snapshot.Transport);
        // Elapsed time is worked out from the current clock on each render, so it only moves
        // forward when snapshots arrive.
        SessionTime.Text = snapshot.ConnectedAt is { } started
            ? UiText.Format(UiText.ConnectedDuration, (DateTimeOffset.Now - started).ToString(@"hh\:mm\:ss"))
            : UiText.Disconnected;
        bool connected = snapshot.State is "Connected" or "Paused";
        ConnectedSummary.IsVisible = connected;
        SourcePanel.IsVisible = !connected;
        PlatformLabel.Text = "●  " + (normal ? UiText.NormalInternet
            : snapshot.InternetAvailable ? UiText.InternetReady
            : connected ? UiText.WaitingInternet : UiText.NotConnected);
        ConnectionBadge.Text = normal ? UiText.NormalInternet
            : snapshot.InternetAvailable ? UiText.MobileInternetActive
            : connected ? UiText.WaitingInternetBadge : UiText.OfflineBadge;
        // Slow means connected with no internet or with a last latency of at least 300 ms. For
        // example, 320 ms is slow and 299 ms is not.
        Signal.Slow = snapshot.State == "Connected" &&
                      (!snapshot.InternetAvailable ||
                       analysis.LastMs is { } latencyMs && latencyMs >= 300);
        // The first color is used when normal or connected and not slow, the second when slow or
        // still connecting or verifying, and the third otherwise.
        PlatformLabel.Foreground = new SolidColorBrush(Color.Parse(
            normal || (connected && !Signal.Slow) ? "#4ADE80" :
            Signal.Slow ||
            snapshot.State is "Connecting" or "Verifying" ? "#FACC15" : "#F87171"));
        Upload.Text = Rate(snapshot.UploadBytesPerSecond);
        TrafficTotal.Text = UiText.Format(UiText.TotalMiB,
            (snapshot.DownloadedBytes + snapshot.UploadedBytes) / 1048576.0);
        // The remaining budget is shown as minutes and seconds, so 90000 ms shows as "01:30" and
        // ninety minutes as "90:00".
        Budget.Text = snapshot.SessionUnlimited ? "∞"
            : snapshot.SessionRemainingMs is { } remaining
            ? $"{remaining / 60_000:00}:{TimeSpan.FromMilliseconds(remaining):ss}" : "—";
        // Reads the live connection's protection flag rather than the snapshot.
        Protection.Text = _connection?.ProtectionActive ?? false
            ? UiText.EgressActive : UiText.NormalNetwork;
        Graph.Add(snapshot.DownloadBytesPerSecond, snapshot.UploadBytesPerSecond);
        Signal.State = normal ? "NormalNetwork" : snapshot.State;
        // Traffic counts as flowing only when connected, online, not paused or expired, and with
        // at least one finite rate above zero. NaN rates never count.
        Signal.Flowing = snapshot.State == "Connected" &&
                         snapshot.InternetAvailable &&
                         !snapshot.SessionPaused && !snapshot.SessionExpired &&
                         ((double.IsFinite(snapshot.DownloadBytesPerSecond) &&
                           snapshot.DownloadBytesPerSecond > 0) ||
                          (double.IsFinite(snapshot.UploadBytesPerSecond) &&
                           snapshot.UploadBytesPerSecond > 0));
        Signal.InvalidateVisual();
        UpdateButtons();
    }

    /// <summary>
    /// Fills in the analysis and security text. A null security snapshot shows the unavailable
    /// message, and success is shown only for percentages from 0 to 100.
    /// </summary>
    private void RenderAnalysis(ConnectionAnalysisSnapshot analysis, SourceSecuritySnapshot? security)
    {
        AnalysisMetrics.Text = UiText.Format(UiText.AnalysisSummary,
            Milliseconds(analysis.LastMs), Milliseconds(analysis.MedianMs),
            Milliseconds(analysis.JitterMs), Milliseconds(analysis.P95Ms));
        string trend = analysis.Trend switch
        {
            "stable" => UiText.Stable, "improving" => UiText.Improving,
            "slowing" => UiText.Slowing, _ => UiText.WaitingTrend
        };
        string age = analysis.AgeMs is { } value and >= 0
            ? UiText.Format(UiText.Age, value / 1000) : UiText.NoRecentResponse;
        string success = analysis.SuccessPercent is { } percent and >= 0 and <= 100
            ? UiText.Format(UiText.Percent, percent) : "—";
        AnalysisHealth.Text = UiText.Format(UiText.CheckHealth, success, trend, age);
        // Advice appears only after failures. Auth failures are checked before session failures,
        // and the source hint is the fallback.
        AnalysisAdvice.IsVisible = analysis.Failures > 0;
        AnalysisAdvice.Text = analysis.AuthFailures > 0 ? UiText.CheckTrust
            : analysis.SessionFailures > 0 ? UiText.CheckSession
            : UiText.CheckSource;
        SecuritySummary.Text = security is null
            ? UiText.SecurityUnavailable
            : UiText.Format(UiText.SecurityCounts, security.InvalidAuthAttempts,
                security.BlockedAttempts, security.ActiveBlocks, security.AgeMs / 1000);
    }

    /// <summary>
    /// Formats 12.6 as "13 ms". Null, NaN and negative values give a dash.
    /// </summary>
    internal static string Milliseconds(double? value) => value is { } v && double.IsFinite(v) && v >= 0
        ? $"{v:F0} ms" : "—";

    /// <summary>
    /// Converts bytes per second to megabits per second: 1,250,000 B/s times 8, divided by
    /// 1,000,000, gives "10.00" in the current culture's number format.
    /// </summary>
    private static string Rate(double value) => (value * 8 / 1_000_000).ToString(
        "F2", System.Globalization.CultureInfo.CurrentCulture);

    /// <summary>
    /// Counts as running during any active state or while protection is on, even if the state reads
    /// Disconnected. Stop and Connect are never visible together. Connect also needs a selection
    /// and protection off.
    /// </summary>
    private void UpdateButtons()
    {
        bool running = _last.State is "Connected" or "Paused" or "Connecting" or "Verifying" or "Recovering" ||
                       _connection?.ProtectionActive == true;
        StopButton.IsVisible = running;
        ConnectButton.IsVisible = !running;
        bool ready = _ready && !_busy && !_closing &&
                     _last.State is "Disconnected" or "Error";
        WifiTab.IsEnabled = UsbTab.IsEnabled =
            DeviceList.IsEnabled = ready;
        ConnectButton.IsEnabled = ready &&
                                  DeviceList.SelectedItem != null &&
                                  _connection?.ProtectionActive != true;
        Transport.IsEnabled = ForgetButton.IsEnabled = RefreshButton.IsEnabled =
            ready;
    }

    /// <summary>
    /// Expects page 0, 1 or 2. Any other value hides all three pages, and the title array index
    /// then throws `IndexOutOfRangeException`.
    /// </summary>
    private void Navigate(int page)
    {
        ConnectionPage.IsVisible = page == 0;
        LogsPage.IsVisible = page == 1;
        SettingsPage.IsVisible = page == 2;
        PageTitle.Text = new[] { UiText.Connection, UiText.Activity, UiText.Settings }[page];
        ConnectionNav.Classes.Set("selected", page == 0);
        LogsNav.Classes.Set("selected", page == 1);
        SettingsNav.Classes.Set("selected", page == 2);
    }

    /// <summary>
    /// An empty search matches every line. Filter index 0 keeps all levels, index 1 keeps ERROR and
    /// WARN lines, and any other index keeps only ERROR lines, because `&amp;&amp;` binds tighter
    /// than `||`.
    /// </summary>
    private void FilterLogs()
    {
        string search = LogSearch.Text ?? "";
        LogList.ItemsSource = _logs.Where(line =>
            line.Contains(search, StringComparison.CurrentCultureIgnoreCase) &&
            (LevelFilter.SelectedIndex == 0 || line.Contains("  ERROR  ") ||
             LevelFilter.SelectedIndex == 1 && line.Contains("  WARN  ")))
            .ToArray();
    }

    /// <summary>
    /// The raw message goes to the log, and the screen shows a redacted, localized copy. The
    /// restore hint is shown while protection is still active.
    /// </summary>
    private void ShowError(Exception error)
    {
        _log?.Write("ERROR", "linux.ui", error.Message);
        StateTitle.Text = UiText.Failed;
        StateDetail.Text = LinuxStatusText.Localize(DiagnosticLog.Redact(error.Message));
        Protection.Text = _connection?.ProtectionActive == true
            ? UiText.RestoreHint : UiText.NormalNetwork;
    }

    /// <summary>
    /// The first close request is cancelled and cleanup runs in order: cancel the work, stop the
    /// timers, await the pending action, dispose the async resources, then the sync ones. After
    /// that `_canClose` is set and `Close()` runs again, and this time the early return lets the
    /// window close.
    /// </summary>
    private async void OnClosing(object? sender, WindowClosingEventArgs args)
    {
        if (_canClose) return;
        args.Cancel = true;
        // A second close request during cleanup is cancelled and ignored, so cleanup never runs
        // twice at once.
        if (_closing) return;
        _closing = true;
        _operation?.Cancel();
        _life.Cancel();
        _refresh.Stop();
        _animation.Stop();
        try
        {
            if (_action != null) await _action;
            if (_connection != null)
                await Task.Run(() => _connection.DisposeAsync().AsTask());
            if (_nearby != null)
                await Task.Run(() => _nearby.DisposeAsync().AsTask());
            if (_notifications != null) await _notifications.DisposeAsync();
            _trust?.Dispose();
            _instance?.Dispose();
            _operation?.Dispose();
            _life.Dispose();
            _canClose = true;
            Close();
        }
        catch (Exception error)
        {
            // On failure `_closing` is reset so that a later close attempt can retry. The window
            // stays open and shows the error.
            _closing = false;
            ShowError(error);
        }
    }
}
