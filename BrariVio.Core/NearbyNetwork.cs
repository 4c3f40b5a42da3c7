/*
 * Finds nearby devices on the local network and pairs with them over a TLS approval handshake that
 * ends with a stored access token. Start opens a UDP socket on the discovery port and a TCP
 * listener on the approval port, then runs four workers until _stop is cancelled: broadcast,
 * listen, accept and Bonjour discovery. The broadcast and listen workers share _nonces, so a reply
 * only counts if it answers a recent query; the listen and Bonjour workers both fill _devices.
 * Pairing runs either inbound (AcceptAsync to HandleApprovalAsync) or outbound (PairAsync), and
 * _pairGate lets only one pairing run at a time in either direction.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrariVio.Core;

public sealed class NearbyNetwork : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Taken with a zero timeout, so a second pairing attempt is refused rather than queued; the
    /// inbound path hands the slot to HandleApprovalAsync, whose finally releases it.
    /// </summary>
    private readonly SemaphoreSlim _pairGate = new(1);
    private readonly NearbyTrustStore _trust;
    private readonly Func<(bool sharing, bool receiving)> _state;
    private readonly Action<string, Exception> _error;
    /// <summary>
    /// Keyed by device id; Seen is the Environment.TickCount64 of the last sighting. New ids stop
    /// being added at 64 entries, but known ids are still refreshed.
    /// </summary>
    private readonly ConcurrentDictionary<string, (NearbyDevice Device, long Seen)> _devices = new();
    /// <summary>
    /// Tracks running approval handshakes so DisposeAsync can await them; each entry removes itself
    /// when its task finishes.
    /// </summary>
    private readonly ConcurrentDictionary<long, Task> _connections = new();
    /// <summary>
    /// Maps each query nonce sent by AnnounceAsync to the tick it was issued; replies carrying an
    /// unknown or older-than-12-second nonce are dropped.
    /// </summary>
    private readonly ConcurrentDictionary<string, long> _nonces = new();
    private UdpClient? _udp;
    private TcpListener? _listener;
    private Task[] _workers = [];
    private long _nextConnection;
    /// <summary>
    /// Shows the confirmation code and returns the user's answer; when null, this side declines
    /// every pairing.
    /// </summary>
    public Func<NearbyDevice, string, Task<bool>>? Confirm { get; set; }
    /// <summary>
    /// Filters by age itself, so a device unseen for 12 seconds disappears even before
    /// AnnounceAsync purges it.
    /// </summary>
    public IReadOnlyList<NearbyDevice> Devices => _devices.Values
        .Where(d => Environment.TickCount64 - d.Seen < 12_000)
        .Select(d => d.Device)
        .OrderBy(d => d.Name, StringComparer.CurrentCulture)
        .ToArray();
    /// <summary>
    /// Built fresh on each read so the sharing and receiving flags follow the current state; a
    /// 50-character machine name is cut to its first 40.
    /// </summary>
    public NearbyDevice Identity => new(
        _trust.Id,
        Environment.MachineName[..Math.Min(40, Environment.MachineName.Length)],
        OperatingSystem.IsLinux() ? "Linux" : "Windows",
        _trust.Pin,
        "",
        _state().sharing,
        _state().receiving,
        null,
        null,
        "");
    public NearbyNetwork(NearbyTrustStore trust, Func<(bool sharing, bool receiving)> state, Action<string, Exception> error)
    {
        _trust = trust;
        _state = state;
        _error = error;
    }
    /// <summary>
    /// Does nothing while _udp is set; on failure it closes whatever was opened and resets _udp so
    /// Start can be called again, then rethrows.
    /// </summary>
    public void Start()
    {
        if (_udp is not null)
            return;
        try
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Any, NearbyDevice.DiscoveryPort)) { EnableBroadcast = true };
            _listener = new TcpListener(IPAddress.Any, NearbyDevice.ApprovalPort);
            _listener.Start(8);
            // The Bonjour callback applies the same rule as ListenAsync: skip our own id and
            // respect the 64-device cap.
            _workers = [ListenAsync(), AnnounceAsync(), AcceptAsync(), BonjourDiscovery.RunAsync(device => { if (device.Id != _trust.Id && (_devices.Count < 64 || _devices.ContainsKey(device.Id))) _devices[device.Id] = (device, Environment.TickCount64); }, _error, _stop.Token)];
        }
        catch
        {
            _udp?.Dispose();
            _udp = null;
            _listener?.Stop();
            throw;
        }
    }
    /// <summary>
    /// Every 3 seconds purges stale nonces and devices, issues a new nonce and sends the query to
    /// the directed broadcast address of each up Ethernet or Wi-Fi IPv4 address.
    /// </summary>
    private async Task AnnounceAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var now = Environment.TickCount64;
                foreach (var stale in _nonces.Where(p => now - p.Value > 12_000).ToArray()) _nonces.TryRemove(stale.Key, out _);
                foreach (var stale in _devices.Where(p => now - p.Value.Seen > 12_000).ToArray()) _devices.TryRemove(stale.Key, out _);
                var nonce = Guid.NewGuid().ToString("N");
                _nonces[nonce] = now;
                var query = Encoding.ASCII.GetBytes("BRARIVIO2 " + nonce);
                foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces().Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211))
                    foreach (var a in adapter.GetIPProperties().UnicastAddresses.Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && TrustedPhone.IsPrivate(a.Address)))
                    {
                        var ip = a.Address.GetAddressBytes();
                        var mask = a.IPv4Mask.GetAddressBytes();
                        var endpoint = new IPEndPoint(new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()), NearbyDevice.DiscoveryPort);
                        // A send failure on one adapter is logged and the remaining adapters are
                        // still tried.
                        try { await _udp!.SendAsync(query, endpoint, _stop.Token); }
                        catch (SocketException ex) { _error("nearby_broadcast", ex); }
                    }
                await Task.Delay(3000, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { if (!_stop.IsCancellationRequested) _error("nearby_announce", ex); }
    }
    private async Task ListenAsync()
    {
        // Throttles answers to one per 50 ms; queries arriving in between are dropped, not
        // delayed.
        var lastReply = 0L;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                // A socket error on one receive or reply is logged, and the listener keeps going.
                UdpReceiveResult packet;
                try { packet = await _udp!.ReceiveAsync(_stop.Token); }
                catch (SocketException ex) { _error("nearby_listen", ex); continue; }
                // Datagrams over 1024 bytes, or from addresses TrustedPhone.IsPrivate rejects, are
                // ignored before decoding.
                if (!TrustedPhone.IsPrivate(packet.RemoteEndPoint.Address) || packet.Buffer.Length > 1024) continue;
                var text = Encoding.UTF8.GetString(packet.Buffer);
                if (text.StartsWith("BRARIVIO2 ", StringComparison.Ordinal))
                {
                    // Strips the 10-character "BRARIVIO2 " prefix; the regex then requires exactly
                    // 32 lowercase hex digits, the format AnnounceAsync produces with Guid "N".
                    var nonce = text[10..];
                    if (Regex.IsMatch(nonce, "\\A[a-f0-9]{32}\\z") && Environment.TickCount64 - lastReply >= 50) { lastReply = Environment.TickCount64; try { await _udp.SendAsync(Identity.Announcement(nonce), packet.RemoteEndPoint, _stop.Token); } catch (SocketException ex) { _error("nearby_listen", ex); } }
                    continue;
                }
                try
                {
                    using var json = JsonDocument.Parse(packet.Buffer);
                    var nonce = json.RootElement.GetProperty("nonce").GetString() ?? "";
                    // Unsolicited or late replies are discarded before the full parse.
                    if (!_nonces.TryGetValue(nonce, out var issued) || Environment.TickCount64 - issued > 12_000) continue;
                    var device = NearbyDevice.Parse(packet.Buffer, packet.RemoteEndPoint.Address.ToString(), nonce);
                    if (device.Id != _trust.Id && (_devices.Count < 64 || _devices.ContainsKey(device.Id))) _devices[device.Id] = (device, Environment.TickCount64);
                }
                catch (Exception ex) when (ex is JsonException or InvalidDataException or KeyNotFoundException or InvalidOperationException or FormatException) { Trace.TraceInformation("Invalid nearby announcement: {0}", ex.GetType().Name); }
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { if (!_stop.IsCancellationRequested) _error("nearby_listen", ex); }
    }
    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener!.AcceptTcpClientAsync(_stop.Token);
                // If a pairing is already running, Wait(0) fails and the connection is closed at
                // once; on success the gate now belongs to the handshake task.
                if (client.Client.RemoteEndPoint is not IPEndPoint remote || !TrustedPhone.IsPrivate(remote.Address) || !_pairGate.Wait(0)) { client.Dispose(); continue; }
                var id = Interlocked.Increment(ref _nextConnection);
                var task = HandleApprovalAsync(client, remote.Address.ToString());
                _connections[id] = task;
                _ = task.ContinueWith(_ => _connections.TryRemove(id, out _), TaskScheduler.Default);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception ex) { if (!_stop.IsCancellationRequested) _error("nearby_accept", ex); }
    }
    /// <summary>
    /// Server side of pairing: TLS with our certificate, read the approve request and commitment,
    /// answer with our nonce, read the peer's revealed nonce, show the code, record the user's
    /// decision, then read the peer's decision.
    /// </summary>
    private async Task HandleApprovalAsync(TcpClient client, string host)
    {
        using var _ = client;
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        // The 90-second limit covers the whole exchange, including the wait for the user.
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        try
        {
            using var tls = new SslStream(client.GetStream());
            await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _trust.Certificate, EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12 | System.Security.Authentication.SslProtocols.Tls13 }, deadline.Token);
            using var begin = await TunnelClient.ReadJsonAsync(tls, deadline.Token);
            if (begin.RootElement.GetProperty("cmd").GetString() != "approve") throw new InvalidDataException("Geçersiz cihaz onayı.");
            var peer = new NearbyDevice(
                begin.RootElement.GetProperty("id").GetString()!,
                begin.RootElement.GetProperty("name").GetString()!,
                begin.RootElement.GetProperty("platform").GetString()!,
                begin.RootElement.GetProperty("pin").GetString()!,
                host,
                false,
                false,
                begin.RootElement.TryGetProperty("cv", out var version) ? version.GetString() : null,
                begin.RootElement.TryGetProperty("caps", out var capabilities) ? capabilities.GetString() : null,
                begin.RootElement.TryGetProperty("deviceType", out var deviceType) ? deviceType.GetString() ?? "" : "");
            // Identity fields are checked before any state is created for this peer.
            NearbyDevice.ValidateIdentity(peer.Id, peer.Name, peer.Platform, peer.Pin);
            var approval = new PairApproval(peer, Identity, begin.RootElement.GetProperty("commitment").GetString()!, Environment.TickCount64);
            await TunnelClient.WriteJsonAsync(tls, new { ok = true, nonce = approval.ServerNonce }, deadline.Token);
            using var reveal = await TunnelClient.ReadJsonAsync(tls, deadline.Token);
            var accepted = approval.Reveal(reveal.RootElement.GetProperty("nonce").GetString(), Environment.TickCount64);
            // Waiting on the user is bounded by the same deadline, so an unanswered prompt ends
            // the handshake.
            var userAccepted = Confirm is not null && await Confirm(peer, accepted!).WaitAsync(deadline.Token);
            approval.Decide(userAccepted, Environment.TickCount64);
            using var decision = await TunnelClient.ReadJsonAsync(tls, deadline.Token);
            // Nothing is saved if either side declined or Consume returns false; the peer is told
            // APPROVAL_REJECTED.
            if (!decision.RootElement.GetProperty("accept").GetBoolean() || !approval.Consume(Environment.TickCount64)) { await TunnelClient.WriteJsonAsync(tls, new { ok = false, error = "APPROVAL_REJECTED" }, deadline.Token); return; }
            // 32 random bytes become a 64-character lowercase hex token, stored locally before it
            // is sent.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            _trust.Save(new PeerTrust(peer.Id, peer.Name, peer.Platform, host, peer.Pin, token, peer.Kind));
            await TunnelClient.WriteJsonAsync(tls, new { ok = true, token }, deadline.Token);
        }
        catch (Exception ex) { if (!_stop.IsCancellationRequested) _error("nearby_approval", ex); }
        finally { _pairGate.Release(); }
    }
    public async Task<PeerTrust> PairAsync(NearbyDevice peer, CancellationToken cancellationToken)
    {
        // A peer already trusted with the same id and pin (pin compared case-insensitively) skips
        // the handshake; only its host is updated.
        if (_trust.Peers().FirstOrDefault(p => p.Id == peer.Id && p.Pin.Equals(peer.Pin, StringComparison.OrdinalIgnoreCase)) is { } existing)
        {
            existing = existing with { Host = peer.Host };
            _trust.Save(existing);
            return existing;
        }
        // Fails immediately while another pairing, inbound or outbound, holds the gate.
        if (!await _pairGate.WaitAsync(0, cancellationToken)) throw new IOException("Diğer cihaz isteğini tamamla.");
        try
        {
            // Ends on caller cancellation, on shutdown, or after 90 seconds.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _stop.Token);
            deadline.CancelAfter(TimeSpan.FromSeconds(90));
            using var client = new TcpClient();
            await client.ConnectAsync(peer.Host, NearbyDevice.ApprovalPort, deadline.Token);
            // The pin is the hex SHA-256 of the peer's raw certificate, and it replaces chain
            // validation.
            using var tls = await TunnelClient.AuthenticatePinnedAsync(client.GetStream(), peer.Pin, deadline.Token);
            // Only a commitment to this nonce is sent first; the nonce itself goes out after the
            // server's nonce has arrived.
            var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            var self = Identity;
            await TunnelClient.WriteJsonAsync(tls, new { cmd = "approve", self.Id, self.Name, self.Platform, deviceType = self.Kind, self.Pin, commitment = PairApproval.Commit(nonce), cv = DeviceCapabilities.Version.ToString(CultureInfo.InvariantCulture), caps = string.Join(",", DeviceCapabilities.ForPlatform(self.Platform)) }, deadline.Token);
            using var response = await TunnelClient.ReadJsonAsync(tls, deadline.Token);
            var serverNonce = response.RootElement.GetProperty("nonce").GetString()!;
            // Validate the peer nonce before revealing ours.
            PairApproval.Commit(serverNonce);
            await TunnelClient.WriteJsonAsync(tls, new { nonce }, deadline.Token);
            // Mixes both identities and both nonces; the user compares it with the code the other
            // device displays.
            var code = NearbyDevice.ConfirmationCode(self.Id, self.Pin, peer.Id, peer.Pin, nonce + ":" + serverNonce);
            var accepted = Confirm is not null && await Confirm(peer, code).WaitAsync(deadline.Token);
            // Our decision is sent even when declining so the server can finish its side.
            await TunnelClient.WriteJsonAsync(tls, new { accept = accepted }, deadline.Token);
            using var result = await TunnelClient.ReadJsonAsync(tls, deadline.Token);
            // Both our own acceptance and the server's ok are required before the returned token
            // is trusted.
            if (!accepted || !result.RootElement.GetProperty("ok").GetBoolean()) throw new IOException("Cihaz isteği onaylanmadı.");
            var trust = new PeerTrust(peer.Id, peer.Name, peer.Platform, peer.Host, peer.Pin, result.RootElement.GetProperty("token").GetString()!, peer.Kind);
            _trust.Save(trust);
            return trust;
        }
        finally { _pairGate.Release(); }
    }
    /// <summary>
    /// Cancels first so every loop ends, stops the listener and closes the socket to unblock
    /// pending accept and receive calls, awaits workers and then open handshakes, and disposes the
    /// token source and gate only after nothing uses them.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _listener?.Stop();
        _udp?.Dispose();
        await Task.WhenAll(_workers);
        await Task.WhenAll(_connections.Values);
        _stop.Dispose();
        _pairGate.Dispose();
    }
}
/// <summary>
/// Stored by NearbyTrustStore; Token is the value issued by the accepting side, and ToString gives
/// the display label.
/// </summary>
public sealed record PeerTrust(string Id, string Name, string Platform, string Host, string Pin, string Token, string DeviceType = "")
{
    public override string ToString() => $"{Name} · {Platform}";
}
