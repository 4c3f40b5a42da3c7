/*
 * Integration tests for the Linux connection layer that run against a live phone session from
 * `Phone`. They bring a session up over LAN or USB, push real TLS traffic through the SOCKS proxy
 * the helper routes to, then check that stopping, losing the phone or ending the session budget
 * returns the machine to its normal network. The checks use on-disk markers: forward records under
 * the state directory and the protection file under /run. `PATH` is swapped temporarily to make
 * adb unreachable, and it is always restored in a finally block.
 */
using System.Net.Security;
using System.Text;
using BrariVio.Core;
using BrariVio.Linux;

namespace BrariVio.Tests;

public sealed class LinuxTests
{
    /// <summary>
    /// One file per adb forward is expected here while a USB session is up, so counting files tells
    /// whether Stop removed the forward.
    /// </summary>
    private static readonly string Forwards = Path.Combine(Phone.State, "forwards");

    /// <summary>
    /// Passes every call to the real LinuxNetwork and keeps the proxy's credentials, so the test
    /// can send traffic where the helper would route it.
    /// </summary>
    private sealed class Routed(LinuxNetwork network) : ILinuxNetwork
    {
        /// <summary>
        /// Zero until StartAsync runs; FetchAsync reads it, so it may only be called after a
        /// connect has gone through this wrapper.
        /// </summary>
        public int Port { get; private set; }
        public SocksCredentials? Credentials { get; private set; }
        public bool ProtectionActive => network.ProtectionActive;
        /// <summary>
        /// The port and credentials are captured before delegating, so they are recorded even if
        /// the real start throws.
        /// </summary>
        public Task StartAsync(string host, int socksPort, CancellationToken token, SocksCredentials credentials)
        {
            (Port, Credentials) = (socksPort, credentials);
            return network.StartAsync(host, socksPort, token, credentials);
        }
        public Task StopAsync() => network.StopAsync();
    }

    /// <summary>
    /// Each call logs to a fresh temp directory, so log files from one test never mix with
    /// another's.
    /// </summary>
    private static DiagnosticLog Log() => new(Directory.CreateTempSubdirectory().FullName);

    /// <summary>
    /// Proves that the proxy the helper was started with carries real traffic: a SOCKS CONNECT with
    /// the captured credentials, a TLS handshake, and an HTTP status line of 204.
    /// </summary>
    private static async Task FetchAsync(Routed routed)
    {
        await using var stream = (await Socks.ConnectAsync(routed.Port, routed.Credentials!.Username, routed.Credentials.Password, 1, "cp.cloudflare.com", 443)).Stream;
        await using var tls = new SslStream(stream);
        await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "cp.cloudflare.com" });
        await tls.WriteAsync(Encoding.ASCII.GetBytes("GET /generate_204 HTTP/1.1\r\nHost: cp.cloudflare.com\r\nConnection: close\r\n\r\n"));
        Assert.Equal("HTTP/1.1 204 No Content", await new StreamReader(tls).ReadLineAsync());
    }

    /// <summary>
    /// Polls every 100 ms and fails after seconds * 10 polls, so 5 seconds means 50 checks. The
    /// failure text is built on every poll, so `seen` runs each time and not only on timeout.
    /// </summary>
    private static async Task UntilAsync(Func<bool> condition, int seconds, Func<string>? seen = null)
    {
        for (var waited = 0; !condition(); waited++)
        {
            Assert.True(waited < seconds * 10, "timed out " + seen?.Invoke());
            await Task.Delay(100);
        }
    }

    [Fact]
    public async Task ConnectOverLanCarriesTrafficAndStopRestores()
    {
        using var phone = new Phone();
        var log = Log();
        var routed = new Routed(new LinuxNetwork(log));
        var connection = new LinuxConnection(log, routed);
        await connection.ConnectAsync(TunnelTests.Lan(phone), default);
        // Compares state, peer name, transport and protection together, so one failure shows all
        // four values.
        Assert.Equal(("Connected", "Stand-in Pixel", "Ortak ağ", true), (connection.Snapshot.State, connection.Snapshot.PeerName, connection.Snapshot.Transport, connection.ProtectionActive));
        await FetchAsync(routed);
        // Byte counters can lag behind the completed fetch, so they are polled instead of read
        // once.
        await UntilAsync(() => connection.Snapshot.DownloadedBytes > 0 && connection.Snapshot.UploadedBytes > 0, 5);
        await connection.StopAsync();
        Assert.Equal(("Disconnected", false), (connection.Snapshot.State, connection.ProtectionActive));
        // After Stop, the protection marker must be gone as well as the in-memory flag.
        Assert.False(File.Exists("/run/brarivio/protection.json"));
        // The phone side must also have seen the tunnel close.
        Assert.Equal("CLOSED ", phone.Next("CLOSED"));
    }

    [Fact]
    public async Task ConnectOverUsbPairsThroughAdbAndStopRemovesTheForward()
    {
        using var phone = new Phone();
        var log = Log();
        var connection = new LinuxConnection(log);
        // Exactly one adb device is expected, and it must match the expected serial, state and
        // model.
        var device = Assert.Single(await connection.DevicesAsync(default));
        Assert.Equal(new DeviceInfo("STANDIN0001", "device", "Pixel Stand in"), device);
        var usb = new ConnectionOptions { Transport = ConnectionTransport.Usb, UseFullTunnel = true };
        await connection.ConnectAsync(usb, default);
        Assert.Equal(("Connected", "Stand-in Pixel", "USB"), (connection.Snapshot.State, connection.Snapshot.PeerName, connection.Snapshot.Transport));
        // A USB connect leaves one forward record behind; Stop must delete it.
        Assert.Single(Directory.GetFiles(Forwards));
        await connection.StopAsync();
        Assert.Empty(Directory.GetFiles(Forwards));
        Assert.False(connection.ProtectionActive);

        // A forward that Stop could not remove (adb missing meanwhile) goes with the next connect.
        await connection.ConnectAsync(usb, default);
        var path = Environment.GetEnvironmentVariable("PATH");
        // With `PATH` pointing nowhere, adb cannot be found, so Stop cannot remove the forward and
        // its record stays on disk.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try { await connection.StopAsync(); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
        // The leftover record from the failed Stop is still there; the following connect and stop
        // must clear it.
        Assert.Single(Directory.GetFiles(Forwards));
        await connection.ConnectAsync(usb, default);
        await connection.StopAsync();
        Assert.Empty(Directory.GetFiles(Forwards));
    }

    [Fact]
    public async Task PhoneWithoutMobileDataFailsAndLeavesNothingActive()
    {
        // The phone reports a Wi-Fi uplink instead of mobile data, so connect must fail.
        using var phone = new Phone("--network", "wifi");
        var connection = new LinuxConnection(Log());
        var failure = await Assert.ThrowsAsync<IOException>(() => connection.ConnectAsync(TunnelTests.Lan(phone), default));
        Assert.Equal("Kaynak telefonda mobil veriyi ve AkışLink paylaşımını aç.", failure.Message);
        // The failure message is also published in the snapshot, and protection must stay off.
        Assert.Equal(("Error", failure.Message, false), (connection.Snapshot.State, connection.Snapshot.Message, connection.ProtectionActive));
    }

    [Fact]
    public async Task LostPhoneEndsInRecoveryAndTheNormalNetwork()
    {
        // Not in a using block, because disposing the phone partway through is what simulates
        // losing it.
        var phone = new Phone();
        var log = Log();
        var connection = new LinuxConnection(log);
        var states = new List<string>();
        // Changed and EntryReceived can fire on other threads, so the shared list is locked on
        // every add and read.
        connection.Changed += snapshot => { lock (states) states.Add(snapshot.State + ": " + snapshot.Message); };
        log.EntryReceived += entry => { if (entry.Level != "INFO") lock (states) states.Add(entry.Level + " " + entry.Event + ": " + entry.Message); };
        await connection.ConnectAsync(TunnelTests.Lan(phone), default);
        phone.Dispose();
        // Recovery can take long, so the wait is 90 seconds. On timeout it prints the distinct
        // states and non-INFO log lines seen so far.
        await UntilAsync(() => connection.Snapshot.Message == "Normal internet doğrulandı", 90, () => { lock (states) return string.Join(" | ", states.Distinct()); });
        Assert.Equal("Disconnected", connection.Snapshot.State);
        // The connection must pass through Recovering before ending Disconnected with the normal
        // internet verified.
        lock (states) Assert.Contains("Recovering: AkışLink kesildi · normal internet kontrol ediliyor", states);
        Assert.False(connection.ProtectionActive);
        await connection.StopAsync();
    }

    [Fact]
    public async Task SessionBudgetIsShownAndItsEndRestoresTheNormalNetwork()
    {
        // The budget is read as milliseconds: the assertion below expects the remaining time to be
        // between 0 and 7000.
        using var phone = new Phone("--budget", "7000");
        var connection = new LinuxConnection(Log());
        var seen = new List<ConnectionSnapshot>();
        connection.Changed += snapshot => { lock (seen) seen.Add(snapshot); };
        await connection.ConnectAsync(TunnelTests.Lan(phone), default);
        await UntilAsync(() => connection.Snapshot.Message == "Normal internet doğrulandı", 40);
        lock (seen)
        {
            // At least one Connected snapshot must show a limited, shrinking budget before expiry.
            Assert.Contains(seen, s => s.State == "Connected" && s.SupportsSessionBudget && !s.SessionUnlimited && s.SessionRemainingMs is > 0 and < 7000);
            // Expiry must be reported in its own snapshot, with the message telling the user to
            // continue on the sending phone.
            Assert.Contains(seen, s => s.SessionExpired && s.Message == "Süre tamamlandı. Gönderici telefonda devam et.");
        }
        await connection.StopAsync();
    }

    [Fact]
    public async Task ConnectIsRefusedWhileProtectionIsActiveAndStopRestoresIt()
    {
        using var phone = new Phone();
        Directory.CreateDirectory("/run/brarivio");
        // A protection marker left on disk is enough for connect to refuse, even though this
        // connection never started anything.
        File.WriteAllText("/run/brarivio/protection.json", "{}");
        var connection = new LinuxConnection(Log());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => connection.ConnectAsync(TunnelTests.Lan(phone), default));
        Assert.Equal("Önce Durdur ile mevcut bağlantıyı veya ağ korumasını kapat.", refused.Message);
        // Stop must also clear protection it did not set up itself.
        await connection.StopAsync();
        Assert.False(connection.ProtectionActive);
    }

    [Fact]
    public async Task HelperOutlivesTheThreadThatStartedIt()
    {
        // pkexec asks for SIGTERM when the thread that started it ends.
        var credentials = new SocksCredentials();
        await using var proxy = new ProxyServer(new TunnelClient(new ConnectionOptions(), null), new TrafficCounters(), Log(), 0, 0, false, credentials);
        proxy.Start();
        var network = new LinuxNetwork(Log());
        Task? start = null;
        // The starting thread is joined before the task is awaited, so the helper must keep
        // running after its parent thread has exited.
        var thread = new Thread(() => start = network.StartAsync("10.77.0.2", proxy.SocksPort, default, credentials));
        thread.Start();
        thread.Join();
        await start!;
        await network.StopAsync();
        Assert.False(network.ProtectionActive);
    }

    [Fact]
    public async Task HelperAndAdbFailuresBecomeTheirMessages()
    {
        var network = new LinuxNetwork(Log());
        // The helper's own error text is appended after the fixed setup-failure prefix.
        var setup = await Assert.ThrowsAsync<IOException>(() => network.StartAsync("127.0.0.1", 9, default, new SocksCredentials()));
        Assert.Equal("Ağ kurulumu tamamlanamadı: SOCKS proxy rejected the session credentials", setup.Message);
        Assert.False(network.ProtectionActive);

        var adb = new AdbClient(Log());
        // adb's stderr for an unknown serial is passed on verbatim as the exception message.
        Assert.Equal("adb: error: device 'NOPHONE' not found", (await Assert.ThrowsAsync<IOException>(() => adb.ForwardAsync("NOPHONE", default))).Message);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        // A missing adb binary becomes an install hint instead of a process-start error.
        try { Assert.Equal("Android USB için dağıtımının adb paketini kur.", (await Assert.ThrowsAsync<IOException>(() => adb.GetDevicesAsync(default))).Message); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }
}
