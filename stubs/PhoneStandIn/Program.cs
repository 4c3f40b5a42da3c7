// Stand-in for the source phone app: a small console program, not the real Android app. It answers
// discovery as an Android phone that shares, serves pairing on 47837 (prints the code and accepts),
// serves the tunnel on 47833 (TLS) and a USB endpoint (a Unix socket that stubs/adb forwards to),
// issues and checks tokens, keeps the security counters, really resolves and connects to targets,
// relays TCP and UDP and refuses private targets. It runs in the lab's `phone` namespace.
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using BrariVio.Core;

namespace BrariVio.StandIn;

/// <summary>
/// Runs a console service that answers the computer side of this program over several channels:
/// Main loads or creates a self-signed identity, opens a TLS tunnel listener, a TLS pairing
/// listener, a Unix socket and a UDP discovery port, and writes phone.env, then accept loops hand
/// each connection to its own task. Each tunnel or socket connection carries one JSON request that
/// ServeAsync checks against shared static state: issued tokens, open sessions with their expiry,
/// and per-source failure counts that block a source for a minute after 20 bad tokens. Authorised
/// connect and udp requests resolve the target, refuse private, loopback or unspecified addresses,
/// and relay bytes; UDP datagrams are framed with a two-byte big-endian length. Progress goes to
/// stdout as lines such as READY, CODE, PAIRED and SESSION, and the process waits for Ctrl+C or
/// exit before deleting usb.sock.
/// </summary>
public static class Program
{
    private static readonly ConcurrentDictionary<string, bool> Tokens = new();
    private static readonly ConcurrentDictionary<string, long> Sessions = new();
    private static readonly ConcurrentDictionary<string, (int Failures, long Until)> Blocks = new();
    private static readonly SemaphoreSlim Streams = new(128);
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static Dictionary<string, string> _options = new();
    private static X509Certificate2 _certificate = null!;
    private static NearbyDevice _self = null!;
    private static long _invalidAuth;
    private static long _blocked;

    private static string Option(string name, string fallback) => _options.GetValueOrDefault(name, fallback);

    public static async Task Main(string[] args)
    {
        // Options: --name, --address, --network, --budget (milliseconds per session), --token
        // (already trusted), --state (folder for identity, usb.sock and phone.env), --serial,
        // --model, --pair-with (ask that computer to pair), --no-mdns.
        for (var i = 0; i < args.Length; i++)
            _options[args[i].TrimStart('-')] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        var state = Option("state", "/run/brarivio-lab");
        Directory.CreateDirectory(state);
        if (_options.TryGetValue("token", out var trusted)) Tokens[trusted] = true;
        var identity = Path.Combine(state, "phone.pfx");
        if (!File.Exists(identity))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            using var created = new CertificateRequest("CN=Phone stand-in", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
            File.WriteAllBytes(identity, created.Export(X509ContentType.Pkcs12));
            File.WriteAllText(Path.Combine(state, "phone.id"), Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant());
        }
        _certificate = X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(identity), null);
        var pin = Convert.ToHexString(SHA256.HashData(_certificate.RawData));
        _self = new NearbyDevice(File.ReadAllText(Path.Combine(state, "phone.id")).Trim(), Option("name", "Stand-in Pixel"), "Android", pin, "", true, false, "1", null, "phone");
        var address = IPAddress.Parse(Option("address", "10.77.0.2"));

        var tunnel = new TcpListener(address, TunnelClient.Port);
        tunnel.Start(64);
        var pairing = new TcpListener(address, NearbyDevice.ApprovalPort);
        pairing.Start(8);
        var socketPath = Path.Combine(state, "usb.sock");
        File.Delete(socketPath);
        var usb = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        usb.Bind(new UnixDomainSocketEndPoint(socketPath));
        usb.Listen(64);
        var discovery = new UdpClient(new IPEndPoint(IPAddress.Any, NearbyDevice.DiscoveryPort));
        File.WriteAllText(Path.Combine(state, "phone.env"),
            $"SERIAL={Option("serial", "STANDIN0001")}\nMODEL={Option("model", "Pixel_Stand_in")}\nUSB_SOCKET={socketPath}\nPID={Environment.ProcessId}\n");
        using var mdns = _options.ContainsKey("no-mdns") ? null : Publish();
        Say($"READY {_self.Id} {pin}");

        _ = AnswerDiscoveryAsync(discovery);
        _ = AcceptAsync(() => pairing.AcceptSocketAsync(), socket => ApproveAsync(socket));
        _ = AcceptAsync(() => tunnel.AcceptSocketAsync(), async socket =>
        {
            await using var tls = new SslStream(new NetworkStream(socket, true));
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate });
            await ServeAsync(tls, ((IPEndPoint)socket.RemoteEndPoint!).Address.ToString(), false);
        });
        _ = AcceptAsync(() => usb.AcceptAsync(), async socket =>
        {
            await using var plain = new NetworkStream(socket, true);
            await ServeAsync(plain, "usb", true);
        });
        if (_options.TryGetValue("pair-with", out var computer)) _ = AskToPairAsync(computer);

        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
        await stop.Task;
        File.Delete(socketPath);
    }

    private static void Say(string line)
    {
        Console.WriteLine(line);
        Console.Out.Flush();
    }

    /// <summary>
    /// Publishes the tunnel service for DNS-SD browsing through the lab's avahi-daemon.
    /// </summary>
    private static Process? Publish()
    {
        var info = new ProcessStartInfo("avahi-publish-service") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { _self.Name, "_brarivio._tcp", TunnelClient.Port.ToString(), "protocol=BRARIVIO2", "v=2", $"approval={NearbyDevice.ApprovalPort}",
                     $"id={_self.Id}", $"name={_self.Name}", "platform=Android", $"pin={_self.Pin}", "sharing=1", "receiving=0", "cv=1",
                     "caps=" + string.Join(",", DeviceCapabilities.ForPlatform("Android")), "deviceType=phone" })
            info.ArgumentList.Add(argument);
        try { return Process.Start(info); }
        catch (System.ComponentModel.Win32Exception) { Say("MDNS unavailable"); return null; }
    }

    private static async Task AcceptAsync(Func<Task<Socket>> accept, Func<Socket, Task> handle)
    {
        while (true)
        {
            var socket = await accept();
            _ = Task.Run(async () =>
            {
                try { await handle(socket); }
                catch (Exception error) when (error is IOException or SocketException or InvalidDataException or JsonException or KeyNotFoundException or System.Security.Authentication.AuthenticationException or InvalidOperationException) { }
                finally { socket.Dispose(); }
            });
        }
    }

    private static async Task AnswerDiscoveryAsync(UdpClient udp)
    {
        while (true)
        {
            var packet = await udp.ReceiveAsync();
            var text = Encoding.UTF8.GetString(packet.Buffer);
            if (TrustedPhone.IsPrivate(packet.RemoteEndPoint.Address) && text.StartsWith("BRARIVIO2 ", StringComparison.Ordinal) && text.Length == 42)
                await udp.SendAsync(_self.Announcement(text[10..]), packet.RemoteEndPoint);
        }
    }

    /// <summary>
    /// The answering side of pairing, in the frames NearbyNetwork.PairAsync sends. This phone
    /// always accepts, prints the code and then takes the new token on the tunnel.
    /// </summary>
    private static async Task ApproveAsync(Socket socket)
    {
        await using var tls = new SslStream(new NetworkStream(socket, true));
        await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate });
        using var begin = await TunnelClient.ReadJsonAsync(tls, default);
        var root = begin.RootElement;
        var peer = new NearbyDevice(root.GetProperty("id").GetString()!, root.GetProperty("name").GetString()!, root.GetProperty("platform").GetString()!,
            root.GetProperty("pin").GetString()!, ((IPEndPoint)socket.RemoteEndPoint!).Address.ToString(), false, false);
        NearbyDevice.ValidateIdentity(peer.Id, peer.Name, peer.Platform, peer.Pin);
        var approval = new PairApproval(peer, _self, root.GetProperty("commitment").GetString()!, Environment.TickCount64);
        await TunnelClient.WriteJsonAsync(tls, new { ok = true, nonce = approval.ServerNonce }, default);
        using var reveal = await TunnelClient.ReadJsonAsync(tls, default);
        Say("CODE " + approval.Reveal(reveal.RootElement.GetProperty("nonce").GetString(), Environment.TickCount64));
        approval.Decide(true, Environment.TickCount64);
        using var decision = await TunnelClient.ReadJsonAsync(tls, default);
        if (!decision.RootElement.GetProperty("accept").GetBoolean() || !approval.Consume(Environment.TickCount64))
        {
            Say("DECLINED " + peer.Id);
            await TunnelClient.WriteJsonAsync(tls, new { ok = false, error = "APPROVAL_REJECTED" }, default);
            return;
        }
        var token = NewToken();
        await TunnelClient.WriteJsonAsync(tls, new { ok = true, token }, default);
        Say("PAIRED " + peer.Id);
    }

    /// <summary>
    /// Asks a computer to pair, as the phone app does from its device list: the computer is
    /// found with a discovery query, its certificate is pinned to the announced pin, and the code
    /// is printed before this side accepts.
    /// </summary>
    private static async Task AskToPairAsync(string host)
    {
        try
        {
            using var udp = new UdpClient(0);
            var nonce = Guid.NewGuid().ToString("N");
            await udp.SendAsync(Encoding.ASCII.GetBytes("BRARIVIO2 " + nonce), new IPEndPoint(IPAddress.Parse(host), NearbyDevice.DiscoveryPort));
            var answer = await udp.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var computer = NearbyDevice.Parse(answer.Buffer, host, nonce);
            using var client = new TcpClient();
            await client.ConnectAsync(host, NearbyDevice.ApprovalPort);
            await using var tls = new SslStream(client.GetStream(), false, (_, certificate, _, _) =>
                certificate is not null && Convert.ToHexString(SHA256.HashData(certificate.GetRawCertData())) == computer.Pin);
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "BrariVio" });
            var mine = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            await TunnelClient.WriteJsonAsync(tls, new { cmd = "approve", _self.Id, _self.Name, _self.Platform, _self.Kind, _self.Pin, commitment = PairApproval.Commit(mine), cv = "1",
                caps = string.Join(",", DeviceCapabilities.ForPlatform("Android")), deviceType = "phone" }, default);
            using var response = await TunnelClient.ReadJsonAsync(tls, default);
            var theirs = response.RootElement.GetProperty("nonce").GetString()!;
            PairApproval.Commit(theirs);
            await TunnelClient.WriteJsonAsync(tls, new { nonce = mine }, default);
            Say("CODE " + NearbyDevice.ConfirmationCode(_self.Id, _self.Pin, computer.Id, computer.Pin, mine + ":" + theirs));
            await TunnelClient.WriteJsonAsync(tls, new { accept = true }, default);
            using var result = await TunnelClient.ReadJsonAsync(tls, default);
            if (result.RootElement.GetProperty("ok").GetBoolean() && result.RootElement.GetProperty("token").GetString() is { } token)
            {
                Tokens[token] = true;
                Say("PAIRED " + computer.Id);
            }
            else Say("DECLINED " + computer.Id);
        }
        catch (Exception error) { Say("PAIR_FAILED " + error.GetType().Name + " " + error.Message); }
    }

    private static string NewToken()
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        Tokens[token] = true;
        return token;
    }

    /// <summary>
    /// One request per connection. A source that sent 20 wrong tokens is blocked for a minute.
    /// </summary>
    private static async Task ServeAsync(Stream stream, string source, bool usb)
    {
        using var request = await TunnelClient.ReadJsonAsync(stream, default);
        var root = request.RootElement;
        var command = root.TryGetProperty("cmd", out var cmd) ? cmd.GetString() : null;
        Task Fail(string code) => TunnelClient.WriteJsonAsync(stream, new { ok = false, error = code }, default);
        if (command == "usb.pair")
        {
            if (usb) await TunnelClient.WriteJsonAsync(stream, new { ok = true, token = NewToken() }, default);
            else await Fail("BAD_REQUEST");
            return;
        }
        var now = Clock.ElapsedMilliseconds;
        if (Blocks.TryGetValue(source, out var block) && block.Until > now)
        {
            Interlocked.Increment(ref _blocked);
            await Fail("AUTH_FAILED");
            return;
        }
        if (!root.TryGetProperty("token", out var token) || token.GetString() is not { } key || !Tokens.ContainsKey(key))
        {
            Interlocked.Increment(ref _invalidAuth);
            Blocks.AddOrUpdate(source, (1, 0), (_, old) => old.Failures + 1 >= 20 ? (0, now + 60_000) : (old.Failures + 1, old.Until));
            await Fail("AUTH_FAILED");
            return;
        }
        var session = root.TryGetProperty("session", out var s) ? s.GetString() : null;
        switch (command)
        {
            case "ping":
                await TunnelClient.WriteJsonAsync(stream, new
                {
                    ok = true, name = _self.Name, network = Option("network", "cellular"), budget = Budget(Sessions.Keys.LastOrDefault()),
                    security = new { scope = "brarivio-listener", invalidAuthAttempts = _invalidAuth, blockedAttempts = _blocked, activeBlocks = Blocks.Values.Count(b => b.Until > now) }
                }, default);
                return;
            case "session.open":
                var id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
                Sessions[id] = long.TryParse(Option("budget", "0"), out var budget) && budget > 0 ? now + budget : long.MaxValue;
                await TunnelClient.WriteJsonAsync(stream, new { ok = true, session = id, budget = Budget(id) }, default);
                Say("SESSION " + id);
                return;
            case "session.close":
                Sessions.TryRemove(session ?? "", out _);
                await TunnelClient.WriteJsonAsync(stream, new { ok = true }, default);
                Say("CLOSED " + (root.TryGetProperty("reason", out var reason) ? reason.GetString() : null));
                return;
            case "connect" or "udp":
                if (session is null || !Sessions.TryGetValue(session, out var expires)) { await Fail("BAD_REQUEST"); return; }
                if (expires <= now) { await Fail("SESSION_EXPIRED"); return; }
                var host = root.GetProperty("host").GetString() ?? "";
                var port = root.GetProperty("port").GetInt32();
                Say($"REQUEST {command} {host}:{port}");
                if (command == "connect") await RelayTcpAsync(stream, host, port, Fail);
                else await RelayUdpAsync(stream, host, port, Fail);
                return;
            default:
                await Fail("BAD_REQUEST");
                return;
        }
    }

    private static object Budget(string? session)
    {
        if (!long.TryParse(Option("budget", "0"), out var budget) || budget <= 0) return new { unlimited = true };
        var expires = session is not null && Sessions.TryGetValue(session, out var at) ? at : Clock.ElapsedMilliseconds + budget;
        return new { unlimited = false, remainingMs = Math.Max(0, expires - Clock.ElapsedMilliseconds), paused = false };
    }

    /// <summary>
    /// Resolves the target for real; a name that resolves to a private, loopback or unspecified
    /// address is refused.
    /// </summary>
    private static async Task<IPAddress?> ResolveAsync(string host, Func<string, Task> fail)
    {
        IPAddress[] addresses;
        try { addresses = IPAddress.TryParse(host, out var literal) ? [literal] : await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork); }
        catch (SocketException) { addresses = []; }
        if (addresses.Length == 0) { await fail("DNS_FAILED"); return null; }
        if (addresses.Any(a => TrustedPhone.IsPrivate(a) || a.IsIPv6LinkLocal || a.IsIPv6UniqueLocal || IPAddress.IsLoopback(a) || a.Equals(IPAddress.Any))) { await fail("PRIVATE_TARGET"); return null; }
        return addresses[0];
    }

    private static async Task RelayTcpAsync(Stream stream, string host, int port, Func<string, Task> fail)
    {
        if (!await Streams.WaitAsync(0)) { await fail("BUSY"); return; }
        try
        {
            if (await ResolveAsync(host, fail) is not { } address) return;
            using var target = new TcpClient();
            try { await target.ConnectAsync(address, port).WaitAsync(TimeSpan.FromSeconds(10)); }
            catch (TimeoutException) { await fail("TIMEOUT"); return; }
            catch (SocketException) { await fail("CONNECT_FAILED"); return; }
            await TunnelClient.WriteJsonAsync(stream, new { ok = true }, default);
            var remote = target.GetStream();
            async Task Pump(Stream from, Stream to, Action done)
            {
                try { await from.CopyToAsync(to); done(); }
                catch (Exception error) when (error is IOException or SocketException or ObjectDisposedException) { stream.Dispose(); target.Dispose(); }
            }
            await Task.WhenAll(
                Pump(stream, remote, () => target.Client.Shutdown(SocketShutdown.Send)),
                Pump(remote, stream, () => { if (stream is SslStream tls) tls.ShutdownAsync().Wait(); else ((NetworkStream)stream).Socket.Shutdown(SocketShutdown.Send); }));
        }
        finally { Streams.Release(); }
    }

    private static async Task RelayUdpAsync(Stream stream, string host, int port, Func<string, Task> fail)
    {
        if (await ResolveAsync(host, fail) is not { } address) return;
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        try { udp.Connect(address, port); }
        catch (SocketException) { await fail("UDP_FAILED"); return; }
        await TunnelClient.WriteJsonAsync(stream, new { ok = true }, default);
        using var done = new CancellationTokenSource();
        var back = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var reply = await udp.ReceiveAsync(done.Token);
                    var frame = new byte[2 + reply.Buffer.Length];
                    BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)reply.Buffer.Length);
                    reply.Buffer.CopyTo(frame, 2);
                    await stream.WriteAsync(frame, done.Token);
                }
            }
            catch (Exception) { }
        });
        try
        {
            var length = new byte[2];
            while (true)
            {
                await stream.ReadExactlyAsync(length);
                var datagram = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
                await stream.ReadExactlyAsync(datagram);
                await udp.SendAsync(datagram);
            }
        }
        catch (Exception error) when (error is IOException or SocketException or EndOfStreamException) { }
        finally
        {
            done.Cancel();
            await back;
        }
    }
}
