/*
 * Tests the tunnel client and the local SOCKS proxy against a live phone session. `Lan` builds the
 * Wi-Fi options that the Linux tests also use. `ProxyAsync` opens a session and puts a proxy with
 * fresh counters, credentials and log in front of it, then hands every part back so each test can
 * inspect counters, warnings or the upstream client. The tests cover TCP and UDP relaying, proxy
 * authentication and stream limits, the internet probe, and how the phone's token and certificate
 * pin are enforced.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using BrariVio.Core;

namespace BrariVio.Tests;

public sealed class TunnelTests
{
    /// <summary>
    /// The phone's own pin is used as the expected certificate fingerprint; the token defaults to
    /// the phone's valid one and is overridden only to test refusal.
    /// </summary>
    internal static ConnectionOptions Lan(Phone phone, string token = Phone.Token) => new()
    {
        Transport = ConnectionTransport.Wifi, Host = "10.77.0.2", Token = token, CertificateFingerprint = phone.Pin, UseFullTunnel = true
    };

    /// <summary>
    /// The session is opened before the proxy starts, so the first SOCKS request already has a live
    /// upstream. Callers own the returned proxy and dispose it.
    /// </summary>
    private static async Task<(TunnelClient, ProxyServer, TrafficCounters, SocksCredentials, DiagnosticLog)> ProxyAsync(Phone phone)
    {
        var upstream = new TunnelClient(Lan(phone), null);
        await upstream.OpenSessionAsync(default);
        var (counters, credentials, log) = (new TrafficCounters(), new SocksCredentials(), new DiagnosticLog(Directory.CreateTempSubdirectory().FullName));
        var proxy = new ProxyServer(upstream, counters, log, 0, 0, false, credentials);
        proxy.Start();
        return (upstream, proxy, counters, credentials, log);
    }

    [Fact]
    public async Task SocksClientFetchesFromTheInternetHostThroughThePhone()
    {
        using var phone = new Phone();
        var (_, proxy, counters, credentials, _) = await ProxyAsync(phone);
        await using var __ = proxy;
        // Command 1 is a SOCKS5 CONNECT to a hostname, so name resolution happens on the phone
        // side.
        await using (var stream = (await Socks.ConnectAsync(proxy.SocksPort, credentials.Username, credentials.Password, 1, "www.gstatic.com", 443)).Stream)
        await using (var tls = new SslStream(stream))
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "www.gstatic.com" });
            await tls.WriteAsync(Encoding.ASCII.GetBytes("GET /generate_204 HTTP/1.1\r\nHost: www.gstatic.com\r\nConnection: close\r\n\r\n"));
            var reply = await new StreamReader(tls).ReadLineAsync();
            Assert.Equal("HTTP/1.1 204 No Content", reply);
            // The stream counts as active only while it is still open inside this block.
            Assert.Equal(1, counters.Active);
        }
        // A TLS handshake plus request and response exceeds 100 bytes each way, so both totals
        // must be above that after the stream closes.
        Assert.True(counters.Uploaded > 100 && counters.Downloaded > 100, $"{counters.Uploaded} {counters.Downloaded}");
        // The phone must have logged the connect request with the same host and port.
        Assert.Equal("REQUEST connect www.gstatic.com:443", phone.Next("REQUEST"));
    }

    [Fact]
    public async Task ProxyRefusesWrongPasswordsAndStreamsBeyondItsLimit()
    {
        using var phone = new Phone();
        var (upstream, proxy, _, credentials, log) = await ProxyAsync(phone);
        await using var __ = proxy;
        // A wrong password must fail during SOCKS authentication, before any upstream request.
        var refused = await Assert.ThrowsAsync<IOException>(() => Socks.ConnectAsync(proxy.SocksPort, credentials.Username, "wrong", 1, "www.gstatic.com", 443));
        Assert.Equal("SOCKS reply 1 1", refused.Message);

        var warnings = new List<string>();
        log.EntryReceived += entry => warnings.Add(entry.Message);
        // This proxy differs from the others only in passing 1 instead of 0. While the first
        // stream stays open, a second connect waits, gets reply 5 and logs the wait-timeout
        // warning.
        await using var limited = new ProxyServer(upstream, new TrafficCounters(), log, 0, 1, false, credentials);
        limited.Start();
        await using var first = (await Socks.ConnectAsync(limited.SocksPort, credentials.Username, credentials.Password, 1, "www.gstatic.com", 443)).Stream;
        var waited = await Assert.ThrowsAsync<IOException>(() => Socks.ConnectAsync(limited.SocksPort, credentials.Username, credentials.Password, 1, "cp.cloudflare.com", 443));
        Assert.Equal("SOCKS reply 5 1", waited.Message);
        Assert.Contains("Bağlantı yoğunluğu nedeniyle yeni akışın bekleme süresi doldu.", warnings);
    }

    [Fact]
    public async Task InternetProbePassesThroughThePhoneAndFailsWhenThePhoneIsCutOff()
    {
        using var phone = new Phone();
        var upstream = new TunnelClient(Lan(phone), null);
        await upstream.OpenSessionAsync(default);
        var result = await InternetProbe.VerifyAsync(upstream, default);
        // A healthy probe must record exactly two attempts that reached TLS and got HTTP 204.
        Assert.Equal(2, result.Attempts.Count(a => a.Success && a.TlsAuthenticated && a.HttpStatusCode == 204));
        // Taking the link down in the phone namespace cuts its internet while the tunnel to the
        // phone stays reachable.
        Phone.Run("ip", "-n", "phone", "link", "set", "vup", "down");
        try
        {
            var failure = await Assert.ThrowsAsync<InternetProbeException>(() => InternetProbe.VerifyAsync(upstream, default));
            // No attempt may even reach DNS and TCP, and the message must report that the phone
            // itself still answers.
            Assert.All(failure.Result.Attempts, a => Assert.False(a.DnsAndTcpConnected));
            Assert.StartsWith("Telefonla iletişim var", failure.Message);
        }
        finally { Phone.Run("ip", "-n", "phone", "link", "set", "vup", "up"); }
    }

    [Fact]
    public async Task WrongTokenFailsAndRaisesThePhonesInvalidKeyCount()
    {
        using var phone = new Phone();
        var good = new TunnelClient(Lan(phone), null);
        await good.PingAsync(default);
        // The baseline is taken from the phone before the bad attempt, because the count lives on
        // the phone and persists across sessions.
        var before = good.SourceSecurity!.InvalidAuthAttempts;
        var bad = new TunnelClient(Lan(phone, new string('e', 64)), null);
        var refused = await Assert.ThrowsAsync<TunnelRequestException>(() => bad.PingAsync(default));
        Assert.Equal(("AUTH_FAILED", "Cihaz güven anahtarı geçersiz."), (refused.Code, refused.Message));
        // The refused client counts its own failure locally as well.
        Assert.Equal(1, bad.Analysis.AuthFailures);
        var status = await good.PingAsync(default);
        Assert.Equal(("cellular", "Stand-in Pixel"), (status.Network, good.DeviceName));
        // The good client's next ping must report one more invalid attempt, so the phone counts
        // rejections from any client.
        Assert.Equal(before + 1, good.SourceSecurity!.InvalidAuthAttempts);
    }

    [Fact]
    public async Task WrongCertificateIsNotTrusted()
    {
        using var phone = new Phone();
        // Any fingerprint other than the phone's pin must fail the TLS handshake before a ping is
        // sent.
        var client = new TunnelClient(Lan(phone) with { CertificateFingerprint = new string('0', 64) }, null);
        await Assert.ThrowsAsync<System.Security.Authentication.AuthenticationException>(() => client.PingAsync(default));
    }

    [Fact]
    public async Task UdpDatagramsComeBackFromTheEchoThroughThePhone()
    {
        using var phone = new Phone();
        var (_, proxy, counters, credentials, _) = await ProxyAsync(phone);
        await using var __ = proxy;
        // Command 3 is a UDP associate; the returned port is where datagrams for the relay must be
        // sent, and the control stream must stay open for the relay to live.
        var (control, port) = await Socks.ConnectAsync(proxy.SocksPort, credentials.Username, credentials.Password, 3, "0.0.0.0", 0);
        await using var ___ = control;
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // The datagram starts with a byte header for the destination, followed by the 5-byte
        // payload "hello". The echo must come back byte for byte, header included.
        var datagram = new byte[] { 0, 0, 0, 1, 203, 0, 113, 10, 0, 7 }.Concat(Encoding.ASCII.GetBytes("hello")).ToArray();
        await udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, port));
        var answer = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(datagram, answer.Buffer);
        // The proxy counts a reply just after it sends it on.
        for (var waited = 0; counters.Downloaded == 0 && waited < 50; waited++) await Task.Delay(100);
        // Only the payload is counted: "hello" is 5 bytes each way, and the header is excluded.
        Assert.Equal((5L, 5L), (counters.Uploaded, counters.Downloaded));
    }

    [Fact]
    public async Task RefusedUdpDestinationIsNotTriedAgainBeforeItsWait()
    {
        using var phone = new Phone();
        var (_, proxy, _, credentials, log) = await ProxyAsync(phone);
        await using var __ = proxy;
        var warnings = new List<string>();
        log.EntryReceived += entry => { lock (warnings) warnings.Add(entry.Message); };
        var (control, port) = await Socks.ConnectAsync(proxy.SocksPort, credentials.Username, credentials.Password, 3, "0.0.0.0", 0);
        await using var ___ = control;
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var datagram = new byte[] { 0, 0, 0, 1, 10, 77, 0, 1, 0, 9, 1 };
        // The same datagram is sent three times, 500 ms apart, all within the refusal's wait
        // period.
        for (var i = 0; i < 3; i++)
        {
            await udp.SendAsync(datagram, new IPEndPoint(IPAddress.Loopback, port));
            await Task.Delay(500);
        }
        Assert.Equal("REQUEST udp 10.77.0.1:9", phone.Next("REQUEST"));
        // Only one warning may appear for the three sends, which shows the refused destination was
        // not retried or reported again.
        lock (warnings) Assert.Equal(["Yerel veya özel ağ hedefi internet tüneline alınmadı. Diğer internet bağlantıları devam eder."], warnings);
    }
}
