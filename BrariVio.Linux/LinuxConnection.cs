/*
 * Runs one phone-backed tunnel connection on Linux. ConnectAsync either pairs a USB phone through
 * adb and forwards a port, or uses a private-network host. It then opens a TunnelClient session,
 * checks the phone's internet, starts a local SOCKS proxy, points the system network at it, checks
 * HTTPS and starts a monitor. Connect, stop and recovery all take the one-slot _gate before
 * touching the shared fields. RecoverAfterLossAsync tears down the transport and reconnects
 * through NetworkRecovery. Every state change goes through Set, which stores the snapshot and
 * raises Changed.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Authentication;
using System.Text.RegularExpressions;
using BrariVio.Core;

namespace BrariVio.Linux;

public sealed partial class LinuxConnection : IAsyncDisposable
{
    private readonly DiagnosticLog _log;
    private readonly ILinuxNetwork _network;
    private readonly AdbClient _adb;
    private readonly SemaphoreSlim _gate = new(1);
    private readonly ConnectionStopSignal _stopSignal = new();
    private readonly Func<ConnectionOptions, int?, TunnelClient> _createClient;
    private readonly Func<TunnelClient, CancellationToken, Task> _verifyPhone;
    private readonly Func<CancellationToken, Task> _verifyRoute;
    /// <summary>
    /// Non-null from setup until cleanup; its token identifies the current connection, so recovery
    /// can tell whether a loss belongs to it.
    /// </summary>
    private CancellationTokenSource? _lifetime;
    private TunnelClient? _upstream;
    private ProxyServer? _proxy;
    private TrafficCounters? _counters;
    private Task? _monitor;
    /// <summary>
    /// While set, ConnectAsync refuses to start unless the caller's token equals this source's
    /// token.
    /// </summary>
    private CancellationTokenSource? _recovery;
    private ConnectionSnapshot _snapshot = ConnectionSnapshot.Initial;
    /// <summary>
    /// These record the adb forward still to be removed; a _forward of 0 means there is none.
    /// </summary>
    private string? _serial;
    private int _forward;
    /// <summary>
    /// A volatile read lets callers outside the gate see the latest snapshot that Set published.
    /// </summary>
    public ConnectionSnapshot Snapshot => Volatile.Read(ref _snapshot);
    public bool ProtectionActive => _network.ProtectionActive;
    public event Action<ConnectionSnapshot>? Changed;
    public LinuxConnection(DiagnosticLog log, ILinuxNetwork? network = null)
        : this(log, network ?? new LinuxNetwork(log), static (options, port) => new TunnelClient(options, port),
            static async (client, token) => await InternetProbe.VerifyAsync(client, token),
            VerifySystemRouteAsync) { }
    /// <summary>
    /// Lets the client factory and both verification steps be replaced; the public constructor
    /// supplies the real ones.
    /// </summary>
    internal LinuxConnection(DiagnosticLog log, ILinuxNetwork network, Func<ConnectionOptions, int?, TunnelClient> createClient,
        Func<TunnelClient, CancellationToken, Task> verifyPhone, Func<CancellationToken, Task> verifyRoute)
    {
        _log = log;
        _network = network;
        _adb = new AdbClient(log);
        _createClient = createClient;
        _verifyPhone = verifyPhone;
        _verifyRoute = verifyRoute;
    }
    public Task<IReadOnlyList<DeviceInfo>> DevicesAsync(CancellationToken token) => _adb.GetDevicesAsync(token);
    public async Task ConnectAsync(ConnectionOptions options, CancellationToken token)
    {
        // The caller's token is kept because token is replaced below, and the recovery check
        // compares against the original.
        var requested = token;
        using var stop = _stopSignal.Link(token);
        token = stop.Token;
        await _gate.WaitAsync(token);
        // Stays false until the busy check passes, so a rejected call never tears down the
        // connection that is already running.
        var tearDownOnFailure = false;
        try
        {
            token.ThrowIfCancellationRequested();
            if (_lifetime != null || ProtectionActive || _recovery is { } recovery && recovery.Token != requested)
                throw new InvalidOperationException("Önce Durdur ile mevcut bağlantıyı veya ağ korumasını kapat.");
            // The monitor receives these original options rather than the USB options with the
            // paired token.
            var interrupted = options;
            tearDownOnFailure = true;
            Validate(options);
            _lifetime = new CancellationTokenSource();
            using var setup = CancellationTokenSource.CreateLinkedTokenSource(token, _lifetime.Token);
            // Setup as a whole is capped at three minutes, on top of caller cancellation and the
            // lifetime.
            setup.CancelAfter(TimeSpan.FromMinutes(3));
            var setupToken = setup.Token;
            Set(ConnectionSnapshot.Initial with { State = "Connecting", Transport = options.Transport == ConnectionTransport.Usb ? "USB" : "Ortak ağ", Message = "Telefon bağlantısı hazırlanıyor" });
            string? serial = null;
            if (options.Transport == ConnectionTransport.Usb)
            {
                var devices = (await _adb.GetDevicesAsync(setupToken)).Where(d => d.State == "device").ToArray();
                serial = options.DeviceSerial;
                // An empty serial is filled in only when exactly one authorised device is present;
                // with two devices it stays empty, matches none and throws.
                if (serial.Length == 0 && devices.Length == 1) serial = devices[0].Serial;
                if (!devices.Any(d => d.Serial == serial)) throw new IOException("Yetkilendirilmiş Android telefonu seç. Telefonda USB hata ayıklama iznini onayla.");
                // A forward whose removal failed earlier is removed now, before its values are
                // replaced.
                await RemoveForwardAsync();
                _serial = serial;
                options = options with { Token = await _adb.PairAsync(serial, setupToken) };
                _forward = await _adb.ForwardAsync(serial, setupToken);
            }
            // USB reaches the phone through the forwarded local port; the network transport passes
            // null and uses the host from options.
            _upstream = _createClient(options, options.Transport == ConnectionTransport.Usb ? _forward : null);
            var status = await _upstream.PingAsync(setupToken);
            // The phone must report a cellular network, otherwise setup fails before any proxy or
            // routing change is made.
            if (status.Network != "cellular") throw new IOException("Kaynak telefonda mobil veriyi ve AkışLink paylaşımını aç.");
            await _upstream.OpenSessionAsync(setupToken);
            Set(Snapshot with { State = "Verifying", Message = "Telefonun interneti doğrulanıyor", Network = status.Network, PeerName = _upstream.DeviceName });
            await _verifyPhone(_upstream, setupToken);
            _counters = new TrafficCounters();
            // Fresh credentials on each connect are shared by the proxy and the network
            // configuration, so only this connection's route can use the proxy.
            var credentials = new SocksCredentials();
            _proxy = new ProxyServer(_upstream, _counters, _log, 0, 0, false, credentials);
            _proxy.Start();
            Set(Snapshot with { Message = "Linux ağ bağlantısı hazırlanıyor" });
            // Under USB the phone is reached through the adb forward on loopback, so the route
            // target is 127.0.0.1.
            await _network.StartAsync(options.Transport == ConnectionTransport.Usb ? "127.0.0.1" : options.Host, _proxy.SocksPort, setupToken, credentials);
            await _verifyRoute(setupToken);
            _stopSignal.PublishConnected(setupToken, () => Set(Snapshot with
            {
                State = "Connected", Message = "Mobil internet bağlı", InternetAvailable = true, ConnectedAt = DateTimeOffset.Now,
                LatencyMs = status.Rtt, Analysis = _upstream.Analysis, SourceSecurity = _upstream.SourceSecurity
            }));
            _monitor = MonitorAsync(_upstream, interrupted with { DeviceSerial = _serial ?? interrupted.DeviceSerial }, _lifetime.Token);
        }
        catch (Exception error)
        {
            // A failure after the busy check releases any adb forward, session and network route,
            // then shows Error; cancellation gets its own message.
            if (tearDownOnFailure)
            {
                try { await CleanupTransportAsync(); }
                catch (Exception cleanupError) { _log.Write("ERROR", "linux.setup_cleanup", cleanupError.Message); }
                _log.Write("ERROR", "linux.connect", error.Message);
                Set(Snapshot with { State = "Error", InternetAvailable = false,
                    Message = error is OperationCanceledException ? "Bağlantı iptal edildi. Durdur ile ağı geri al." : error.Message });
            }
            // Rethrows with the original stack trace kept.
            ExceptionDispatchInfo.Capture(error).Throw();
        }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// USB needs no checks here. The network transport needs a literal IP accepted by IsPrivate,
    /// plus a token and fingerprint of exactly 64 hex characters. With \A and \z, a 63-character
    /// value or one with a trailing newline fails.
    /// </summary>
    internal static void Validate(ConnectionOptions options)
    {
        if (options.Transport == ConnectionTransport.Usb) return;
        if (!IPAddress.TryParse(options.Host, out var address) || !TrustedPhone.IsPrivate(address) ||
            !Regex.IsMatch(options.Token, @"\A[a-fA-F0-9]{64}\z") ||
            !Regex.IsMatch(options.CertificateFingerprint, @"\A[a-fA-F0-9]{64}\z"))
            throw new ArgumentException("Telefonun güven kaydı geçersiz; cihazı yeniden eşleştir.");
    }
    /// <summary>
    /// With the proxy disabled, this checks the system route itself. There is a 25-second overall
    /// limit and an 8-second connect limit. The first URL that answers 204 ends the check; a
    /// different status, an HTTP error or a cancellation moves on to the next URL, and if no URL
    /// answers 204 an IOException wraps the last failure.
    /// </summary>
    internal static async Task VerifySystemRouteAsync(CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        using var handler = new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(8) };
        using var http = new HttpClient(handler);
        Exception? last = null;
        foreach (var url in new[] { "https://www.gstatic.com/generate_204", "https://cp.cloudflare.com/generate_204" })
        {
            try
            {
                using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                if (response.StatusCode == HttpStatusCode.NoContent) return;
                last = new IOException("HTTPS erişim kontrolü beklenen yanıtı vermedi.");
            }
            catch (Exception error) when (error is HttpRequestException or OperationCanceledException) { last = error; }
        }
        throw new IOException("Linux tünelinde DNS/HTTPS erişimi doğrulanamadı. Durdur ile normal ağı geri al.", last);
    }
    private async Task RecoverAfterLossAsync(ConnectionOptions options, Exception failure, CancellationToken interrupted)
    {
        CancellationTokenSource? recovery = null;
        try
        {
            try
            {
                await _gate.WaitAsync(interrupted);
                try
                {
                    // A stale loss is ignored. After a newer connect or a stop, _lifetime no
                    // longer carries this token.
                    if (_lifetime?.Token != interrupted || interrupted.IsCancellationRequested) return;
                    Set(Snapshot with { State = "Recovering", InternetAvailable = false,
                        Message = "AkışLink kesildi · normal internet kontrol ediliyor" });
                    // Cleanup disposes and clears _lifetime, which the busy check in ConnectAsync
                    // needs before the reconnect can start.
                    await CleanupTransportAsync(recovery: true);
                    _monitor = null;
                    _recovery?.Cancel();
                    // This source is linked only to the stop signal, so a stop that is already
                    // requested ends recovery here.
                    recovery = _stopSignal.Link(default);
                    if (recovery.IsCancellationRequested) return;
                    _recovery = recovery;
                    Set(ConnectionSnapshot.Initial with { State = "Recovering", Message = "AkışLink kesildi · normal internet kontrol ediliyor" });
                }
                finally { _gate.Release(); }
                // The gate is released first, because ConnectAsync, called from inside this wait,
                // takes the same gate.
                await NetworkRecovery.WaitAsync(
                    token => ConnectAsync(options, token),
                    (message, normal) =>
                    {
                        // Progress messages arriving after the recovery was cancelled are dropped,
                        // so they cannot overwrite a stop's snapshot.
                        if (!recovery.IsCancellationRequested)
                            Set(ConnectionSnapshot.Initial with { State = normal ? "Disconnected" : "Recovering", Message = message });
                    },
                    _log, recovery.Token,
                    failure is not SessionExpiredException and not AuthenticationException and
                        not TunnelRequestException { Code: "AUTH_FAILED" or "INVALID_RESPONSE" });
            }
            catch (OperationCanceledException) when (recovery?.IsCancellationRequested ?? interrupted.IsCancellationRequested) { }
            catch (Exception error)
            {
                _log.Write("ERROR", "linux.network_recovery", error.Message);
                Set(ConnectionSnapshot.Initial with { State = "Error", Message = "Ağ temizliği tamamlanamadı. Durdur'u yeniden dene." });
            }
        }
        finally
        {
            if (recovery != null)
            {
                // This waits without a token so the bookkeeping always runs. Only the recovery
                // that is still current clears _recovery and turns a leftover Recovering into
                // Error.
                await _gate.WaitAsync();
                try
                {
                    if (ReferenceEquals(_recovery, recovery))
                    {
                        _recovery = null;
                        if (Snapshot.State == "Recovering") Set(Snapshot with { State = "Error" });
                    }
                    recovery.Dispose();
                }
                finally { _gate.Release(); }
            }
        }
    }
    public async Task StopAsync()
    {
        // Signalling stop and cancelling the lifetime before taking the gate lets a connect or
        // recovery holding the gate finish quickly.
        _stopSignal.RequestStop();
        // A failing connect or a recovery may be disposing the lifetime meanwhile; it is then
        // already cancelled.
        try { _lifetime?.Cancel(); }
        catch (ObjectDisposedException) { }
        await _gate.WaitAsync();
        try
        {
            _recovery?.Cancel();
            _recovery = null;
            if (_monitor != null)
            {
                // The monitor is awaited before cleanup, so it is no longer using the transport
                // being torn down.
                await _monitor;
                _monitor = null;
            }
            await CleanupTransportAsync();
            Set(ConnectionSnapshot.Initial);
        }
        catch (Exception ex)
        {
            _log.Write("ERROR", "linux.stop", ex.Message);
            Set(Snapshot with { State = "Error", InternetAvailable = false, Message = "Ağ temizliği tamamlanamadı. Durdur'u yeniden dene." });
            // A failed stop leaves Error state and rethrows, so a later Stop can retry; FinishStop
            // and the gate release run either way.
            throw;
        }
        finally { _stopSignal.FinishStop(); _gate.Release(); }
    }
    /// <summary>
    /// Steps run in order: cancel, stop the proxy, restore the network then close the session,
    /// dispose the proxy, remove the forward, drop the lifetime. The first network or proxy error
    /// is kept and thrown only at the end, so the later steps still run. Session-close errors are
    /// only logged, by type name.
    /// </summary>
    private async Task CleanupTransportAsync(bool recovery = false)
    {
        _lifetime?.Cancel();
        _proxy?.BeginStop();
        Exception? networkError = null;
        await NetworkRecovery.RestoreThenCloseAsync(
            async () => { try { await _network.StopAsync(); } catch (Exception error) { networkError = error; } },
            token => _upstream?.CloseSessionAsync(token, recovery ? "recovery" : null) ?? Task.CompletedTask,
            error => _log.Write("WARN", "linux.session.close", error.GetType().Name));
        _upstream = null;
        try { if (_proxy is not null) await _proxy.DisposeAsync(); }
        catch (Exception error) { networkError ??= error; }
        finally { _proxy = null; }
        await RemoveForwardAsync();
        _lifetime?.Dispose();
        _lifetime = null;
        if (networkError is not null) throw new IOException("Linux ağ temizliği tamamlanamadı.", networkError);
    }
    private async Task RemoveForwardAsync()
    {
        if (_serial != null && _forward > 0)
        {
            try
            {
                await _adb.RemoveForwardAsync(_serial, _forward);
                // These are cleared only on success, so a later Stop or USB connect retries
                // removing the forward.
                _serial = null;
                _forward = 0;
            }
            catch (Exception error) { _log.Write("WARN", "linux.usb.cleanup", error.Message); }
        }
    }
    /// <summary>
    /// Outside Connected and Paused, analysis, source security and latency are cleared, so stale
    /// figures from a live connection never show in other states.
    /// </summary>
    private void Set(ConnectionSnapshot snapshot)
    {
        if (snapshot.State is not "Connected" and not "Paused")
            snapshot = snapshot with { Analysis = ConnectionAnalysisSnapshot.Empty, SourceSecurity = null, LatencyMs = 0 };
        Volatile.Write(ref _snapshot, snapshot);
        // A throwing listener is only logged, so it cannot break the connect, stop or recovery
        // that called Set.
        try { Changed?.Invoke(snapshot); }
        catch (Exception ex) { _log.Write("ERROR", "linux.snapshot.listener", ex.Message); }
    }
    /// <summary>
    /// Disposal is a full stop, including network restore and forward removal, and it throws if
    /// cleanup fails.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopAsync();
}
