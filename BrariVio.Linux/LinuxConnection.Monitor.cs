/*
 * Keeps a live connection's published snapshot current while the tunnel runs. The loop reads
 * shared byte counters each second, adds ping and internet-check results when they fall due, and
 * publishes through Set. It ends quietly on cancellation, or by starting RecoverAfterLossAsync and
 * returning once a loss is detected.
 */
using System.Diagnostics;
using BrariVio.Core;

namespace BrariVio.Linux;

public sealed partial class LinuxConnection
{
    /// <summary>
    /// Every second the snapshot gets the traffic totals, rates and open streams. Every five
    /// seconds a ping feeds liveness, latency, analysis, security and the session budget; every
    /// thirty an internet check runs unless recent downloads vouch for it. When liveness says the
    /// link is lost, or the session has run out, recovery starts and the monitor ends.
    /// </summary>
    private async Task MonitorAsync(TunnelClient upstream, ConnectionOptions options, CancellationToken token)
    {
        var liveness = new ConnectionLiveness();
        var health = new InternetHealthEvidence();
        var clock = Stopwatch.StartNew();
        // _counters must already be set before the monitor starts; it is read once here and used
        // for the whole run.
        var counters = _counters!;
        // lastAt starts at 0, so the first rates span from the clock's start. The first ping falls
        // due at about 5 s and the first probe at about 30 s.
        var (lastUp, lastDown, lastAt, nextPing, nextProbe) = (0L, 0L, 0.0, 5.0, 30.0);
        try
        {
            while (true)
            {
                await Task.Delay(1000, token);
                var now = clock.Elapsed.TotalSeconds;
                var (up, down) = (counters.Uploaded, counters.Downloaded);
                liveness.ObserveDownload(now, down);
                health.ObserveDownload(now, down);
                // Rates divide by the real time since the last tick, not by one second, so a tick
                // delayed by a slow ping does not inflate them. Example: downloads growing from 1
                // 000 000 to 1 300 000 bytes over 1.5 s give 200 000 B/s.
                var snapshot = Snapshot with
                {
                    UploadedBytes = up, DownloadedBytes = down, ActiveConnections = counters.Active,
                    UploadBytesPerSecond = (up - lastUp) / (now - lastAt), DownloadBytesPerSecond = (down - lastDown) / (now - lastAt)
                };
                (lastUp, lastDown, lastAt) = (up, down, now);
                if (now >= nextPing)
                {
                    // The next ping is timed from this tick's reading, before the ping runs.
                    nextPing = now + 5;
                    Exception? lost = null;
                    try
                    {
                        var status = await upstream.PingAsync(token);
                        // The clock is read again because the ping itself took time.
                        liveness.Responded(clock.Elapsed.TotalSeconds);
                        snapshot = snapshot with
                        {
                            LatencyMs = status.Rtt, Network = status.Network, SupportsSessionBudget = status.SupportsBudget,
                            SessionRemainingMs = status.RemainingMs, SessionUnlimited = status.Unlimited, SessionPaused = status.Paused,
                            SessionExpired = status.SupportsBudget && !status.Unlimited && status.RemainingMs <= 0
                        };
                        if (snapshot.SessionExpired) lost = new SessionExpiredException();
                    }
                    catch (Exception error) when (error is IOException or System.Security.Authentication.AuthenticationException)
                    {
                        _log.Write("WARN", "linux.ping", error.Message);
                        if (error is SessionExpiredException) snapshot = snapshot with { SessionExpired = true };
                        // SessionExpiredException always counts as a loss. Any other failure
                        // counts only when liveness.Failed says so, which is told whether this is
                        // a USB link whose stream reached its end.
                        if (error is SessionExpiredException || liveness.Failed(clock.Elapsed.TotalSeconds,
                                options.Transport == ConnectionTransport.Usb && error.InnerException is EndOfStreamException))
                            lost = error;
                    }
                    // Analysis and source security are copied even after a failed ping.
                    snapshot = snapshot with { Analysis = upstream.Analysis, SourceSecurity = upstream.SourceSecurity! };
                    if (lost is not null)
                    {
                        Set(snapshot with { InternetAvailable = false, Message = lost is SessionExpiredException ? "Süre tamamlandı. Gönderici telefonda devam et." : "Telefon yanıtı kesildi." });
                        // Not awaited: recovery takes the gate, which StopAsync holds while it
                        // awaits this monitor.
                        _ = RecoverAfterLossAsync(options, lost, token);
                        return;
                    }
                }
                if (now >= nextProbe)
                {
                    nextProbe = now + 30;
                    // CanDefer can skip the probe, and the 30 s deadline moves on either way.
                    if (!health.CanDefer(now, snapshot.InternetAvailable))
                    {
                        try
                        {
                            await InternetProbe.VerifyAsync(upstream, token);
                            snapshot = snapshot with { InternetAvailable = true, Message = "Mobil internet bağlı" };
                        }
                        catch (InternetProbeException error)
                        {
                            snapshot = snapshot with { InternetAvailable = false, Message = error.Result.CapacityLimited
                                ? "Bağlantı yoğun · internet doğrulaması bekleniyor" : "Telefon bağlı; internet doğrulanamıyor" };
                        }
                    }
                }
                // Checked before Set, so a monitor cancelled during a ping or probe publishes
                // nothing more.
                token.ThrowIfCancellationRequested();
                Set(snapshot);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
