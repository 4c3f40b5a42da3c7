/*
 * Serves SOCKS5 on loopback: CONNECT requests become tunnel streams and UDP ASSOCIATE requests
 * become one UDP relay per destination, both through TunnelClient. Start binds the listener and
 * begins the accept loop, and each accepted client runs HandleAsync, which checks the user name
 * and password, reads the request and dispatches it. Handler tasks are tracked in _clients.
 * BeginStop cancels _stop, which disposes every client socket, and DisposeAsync then waits for all
 * handlers. TCP streams are limited by the _slots semaphore, and UDP retries by the shared
 * UdpRetryGate. Every stream and relay reports opens, closes and byte counts to TrafficCounters.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace BrariVio.Core;

/// <summary>
/// A SOCKS5 server on loopback (RFC 1928 CONNECT and UDP ASSOCIATE, RFC 1929 user name and
/// password). Every stream and datagram goes through the phone, and the bytes are counted.
/// </summary>
public sealed class ProxyServer : IAsyncDisposable
{
    private readonly TunnelClient _upstream;
    private readonly TrafficCounters _counters;
    private readonly DiagnosticLog _log;
    private readonly int _port;
    private readonly SemaphoreSlim _slots;
    private readonly bool _traceStreams;
    private readonly SocksCredentials _credentials;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// The set of running handler tasks; the value is unused, and each task removes itself when it
    /// finishes.
    /// </summary>
    private readonly ConcurrentDictionary<Task, bool> _clients = new();
    /// <summary>
    /// One gate is shared by all associations and used only under its own lock, so a destination's
    /// back-off applies across every client.
    /// </summary>
    private readonly UdpRetryGate _udpGate = new();
    private TcpListener? _listener;
    private Task _accept = Task.CompletedTask;

    /// <summary>
    /// port is the loopback port to listen on (0 picks a free one); maxStreams caps the relayed
    /// TCP streams (0 means 256), and a stream that waits 10 seconds for a slot fails with
    /// LOCAL_CAPACITY; traceStreams logs each stream's target at DEBUG.
    /// </summary>
    public ProxyServer(TunnelClient upstream, TrafficCounters counters, DiagnosticLog log, int port, int maxStreams, bool traceStreams, SocksCredentials credentials)
    {
        _upstream = upstream;
        _counters = counters;
        _log = log;
        _port = port;
        // The slot count is fixed here; for example, maxStreams of 0 or less gives 256 slots.
        _slots = new SemaphoreSlim(maxStreams > 0 ? maxStreams : 256);
        _traceStreams = traceStreams;
        _credentials = credentials;
    }

    public int SocksPort { get; private set; }

    public void Start()
    {
        _listener = new TcpListener(IPAddress.Loopback, _port);
        _listener.Start(128);
        // With port 0 the real port is known only after binding, so SocksPort is read from the
        // bound endpoint.
        SocksPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Start must run before the server is used; without it, _accept stays completed and
        // nothing is accepted.
        _accept = AcceptAsync();
    }

    /// <summary>
    /// Stops accepting and ends every open stream; DisposeAsync waits for them.
    /// </summary>
    public void BeginStop()
    {
        _stop.Cancel();
        // Stopping the listener also ends a pending AcceptTcpClientAsync.
        _listener?.Stop();
    }

    public async ValueTask DisposeAsync()
    {
        BeginStop();
        await _accept;
        // Keys is a snapshot of the handlers still running; each one ends promptly because
        // cancelling _stop disposed its socket.
        await Task.WhenAll(_clients.Keys);
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                var client = await _listener!.AcceptTcpClientAsync(_stop.Token);
                var task = HandleAsync(client);
                // The continuation removes the task whenever it completes, even if it finished
                // before being added, so the dictionary does not keep finished handlers.
                _clients[task] = true;
                _ = task.ContinueWith(done => _clients.TryRemove(done, out _), TaskScheduler.Default);
            }
        }
        catch (Exception) when (_stop.IsCancellationRequested) { }
    }

    private async Task HandleAsync(TcpClient client)
    {
        // The client is disposed when the handler ends, whichever path it takes.
        using var _ = client;
        var token = _stop.Token;
        try
        {
            var stream = client.GetStream();
            // Cancelling _stop disposes the socket, which breaks any pending read or write; the
            // exception filter below swallows the resulting error.
            using var close = token.Register(client.Dispose);
            // The greeting is the version byte and a method count, followed by that many method
            // bytes.
            var greeting = await ReadAsync(stream, 2, token);
            var methods = await ReadAsync(stream, greeting[1], token);
            // Only method 2 (user name and password) is accepted; without it the client gets 0xFF,
            // meaning no acceptable method, and the connection closes.
            if (greeting[0] != 5 || !methods.Contains((byte)2))
            {
                await stream.WriteAsync(new byte[] { 5, 0xFF }, token);
                return;
            }
            await stream.WriteAsync(new byte[] { 5, 2 }, token);
            var version = await ReadAsync(stream, 2, token);
            // This is the RFC 1929 exchange: a version byte, the user length and user, then the
            // password length and password.
            var user = Encoding.UTF8.GetString(await ReadAsync(stream, version[1], token));
            var password = Encoding.UTF8.GetString(await ReadAsync(stream, (await ReadAsync(stream, 1, token))[0], token));
            // A wrong version or wrong credentials get status 1, and the connection closes.
            if (version[0] != 1 || !_credentials.Matches(user, password))
            {
                await stream.WriteAsync(new byte[] { 1, 1 }, token);
                _log.Write("WARN", "proxy.auth", "SOCKS oturum kimliği gerekli.");
                return;
            }
            await stream.WriteAsync(new byte[] { 1, 0 }, token);
            // The request header is version, command and a reserved byte; the address follows it.
            var request = await ReadAsync(stream, 3, token);
            var (host, port, _) = await ReadAddressAsync(stream, token);
            if (request[0] != 5) return;
            // Command 1 is CONNECT and 3 is UDP ASSOCIATE; anything else, BIND included, gets
            // reply 7, command not supported.
            if (request[1] == 1) await ConnectAsync(stream, host, port, token);
            else if (request[1] == 3) await AssociateAsync(stream, token);
            else await ReplyAsync(stream, 7, 0, token);
        }
        catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ObjectDisposedException or InvalidDataException) { }
    }

    private async Task ConnectAsync(NetworkStream client, string host, int port, CancellationToken token)
    {
        // A slot is waited for at most 10 seconds; on timeout the client gets reply 1, general
        // failure.
        if (!await _slots.WaitAsync(TimeSpan.FromSeconds(10), token))
        {
            _log.Write("WARN", "proxy.capacity", TunnelClient.Describe("LOCAL_CAPACITY"));
            await ReplyAsync(client, 1, 0, token);
            return;
        }
        // Once acquired, the slot is held until the relay ends and the remote stream is disposed;
        // the outer finally releases it on every path.
        try
        {
            Stream remote;
            try { remote = await _upstream.OpenStreamAsync(host, port, token); }
            catch (IOException error)
            {
                _log.Write("WARN", "proxy.connect", error.Message);
                // Tunnel codes map to SOCKS replies: PRIVATE_TARGET to 2 (not allowed), DNS_FAILED
                // to 4 (host unreachable), CONNECT_FAILED to 5 (refused), TIMEOUT to 6 (TTL
                // expired); everything else gives 1.
                await ReplyAsync(client, (byte)(error is TunnelRequestException { Code: var code } ? code switch
                {
                    "PRIVATE_TARGET" => 2, "DNS_FAILED" => 4, "CONNECT_FAILED" => 5, "TIMEOUT" => 6, _ => 1
                } : 1), 0, token);
                return;
            }
            if (_traceStreams) _log.Write("DEBUG", "proxy.stream", $"{host}:{port}");
            // Opened and Closed bracket the relay with try/finally, so the open count is restored
            // even when the relay throws.
            _counters.Opened();
            try
            {
                await ReplyAsync(client, 0, 0, token);
                await RelayAsync(client, remote, token);
            }
            finally
            {
                _counters.Closed();
                await remote.DisposeAsync();
            }
        }
        finally { _slots.Release(); }
    }

    /// <summary>
    /// Copies both ways. When one side ends its sending, the other side's sending is shut down too,
    /// and the relay ends once both directions are done or either one fails.
    /// </summary>
    private async Task RelayAsync(Stream client, Stream remote, CancellationToken token)
    {
        // failed is linked to the stop token; any pump failure cancels it, which disposes both
        // streams and so also ends the other direction.
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(token);
        async Task Pump(Stream from, Stream to, Action<int> count)
        {
            try
            {
                var buffer = new byte[16 * 1024];
                int read;
                while ((read = await from.ReadAsync(buffer, failed.Token)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read), failed.Token);
                    count(read);
                }
                // After a clean end of input, the end is passed on: a TLS close toward the phone,
                // or a TCP send shutdown toward the local client. Other stream types get no
                // shutdown.
                if (to is SslStream tls) await tls.ShutdownAsync();
                else if (to is NetworkStream network) network.Socket.Shutdown(SocketShutdown.Send);
            }
            catch
            {
                // The pump cancels before rethrowing, so the other direction does not keep waiting
                // on a peer that will send nothing more.
                failed.Cancel();
                throw;
            }
        }
        // Registered before the pumps start, so a cancellation at any moment disposes both
        // streams.
        using var _ = failed.Token.Register(() => { client.Dispose(); remote.Dispose(); });
        // Both directions must finish; if either pump failed, its exception propagates to
        // ConnectAsync, whose finally blocks still run.
        await Task.WhenAll(Pump(client, remote, _counters.AddUploaded), Pump(remote, client, _counters.AddDownloaded));
    }

    /// <summary>
    /// UDP ASSOCIATE: datagrams from the first loopback sender go to the phone, one relay per
    /// destination, and replies come back with the SOCKS5 UDP header. The association lasts as
    /// long as the control connection. A destination whose relay failed waits as UdpRetryGate says.
    /// </summary>
    private async Task AssociateAsync(NetworkStream control, CancellationToken token)
    {
        // The UDP socket binds to an ephemeral loopback port, which the reply below tells the
        // client.
        using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        using var association = CancellationTokenSource.CreateLinkedTokenSource(token);
        var relays = new ConcurrentDictionary<string, Stream>();
        // The first loopback sender becomes the only accepted source for this association;
        // datagrams from any other address or port are dropped.
        IPEndPoint? sender = null;
        await ReplyAsync(control, 0, ((IPEndPoint)udp.Client.LocalEndPoint!).Port, token);
        // The control connection is watched concurrently; when it closes or fails, association is
        // cancelled, which ends the receive loop.
        var watch = WatchControlAsync(control, association);
        try
        {
            while (!association.IsCancellationRequested)
            {
                var datagram = await udp.ReceiveAsync(association.Token);
                if (!IPAddress.IsLoopback(datagram.RemoteEndPoint.Address) || !(sender ??= datagram.RemoteEndPoint).Equals(datagram.RemoteEndPoint)) continue;
                var buffer = datagram.Buffer;
                // The SOCKS5 UDP header begins with two reserved zero bytes and a fragment byte;
                // fragmented datagrams and datagrams too short for an address type are dropped.
                if (buffer.Length < 4 || buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0) continue;
                string host;
                int port, header;
                // The address is parsed from offset 3 through an in-memory stream; a truncated or
                // unknown address skips the datagram.
                try { (host, port, header) = await ReadAddressAsync(new MemoryStream(buffer, 3, buffer.Length - 3), association.Token); }
                catch (Exception error) when (error is EndOfStreamException or InvalidDataException) { continue; }
                // header becomes the full header length; for example, an IPv4 target gives 3 + 1 +
                // 4 + 2 = 10 bytes before the payload.
                header += 3;
                var key = $"{host}:{port}";
                // Relays are keyed by host and port as text, so one destination written once as a
                // name and once as an address gets two relays.
                if (!relays.TryGetValue(key, out var relay))
                {
                    // While a destination is in back-off, its datagrams are dropped without
                    // contacting the phone.
                    lock (_udpGate) if (!_udpGate.CanAttempt(key, Environment.TickCount64)) continue;
                    try { relay = await _upstream.OpenUdpAsync(host, port, association.Token); }
                    catch (IOException error)
                    {
                        // A refusal from the phone waits longest; a broken link backs off.
                        lock (_udpGate) _udpGate.Failed(key, Environment.TickCount64, error is TunnelRequestException);
                        _log.Write("WARN", "proxy.udp", error.Message);
                        continue;
                    }
                    lock (_udpGate) _udpGate.Succeeded(key);
                    relays[key] = relay;
                    // The received header is reused on every reply, so the client sees each reply
                    // as coming from the address it sent to; when the return loop ends, it removes
                    // the key so that a later datagram opens a new relay.
                    _ = ReturnDatagramsAsync(relay, buffer[..header], udp, sender, () => relays.TryRemove(key, out _), association.Token);
                }
                // Each datagram goes to the phone as a 2-byte big-endian length followed by the
                // payload; for example, a 40-byte datagram with a 10-byte header is sent as 00 1E
                // and then the 30 payload bytes.
                var frame = new byte[2 + buffer.Length - header];
                BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)(buffer.Length - header));
                buffer.AsSpan(header).CopyTo(frame.AsSpan(2));
                try
                {
                    // A write failure drops the key from the table, so the next datagram for that
                    // destination opens a new relay.
                    await relay.WriteAsync(frame, association.Token);
                    _counters.AddUploaded(buffer.Length - header);
                }
                catch (IOException) { relays.TryRemove(key, out _); }
            }
        }
        catch (Exception) when (association.IsCancellationRequested) { }
        finally
        {
            // Cancelling first stops the return loops and the watcher, and only then are the
            // relays disposed and the watcher awaited.
            association.Cancel();
            foreach (var relay in relays.Values) await relay.DisposeAsync();
            await watch;
        }
    }

    private static async Task WatchControlAsync(NetworkStream control, CancellationTokenSource association)
    {
        // Anything arriving on the control connection is read and ignored; only its end matters.
        try { while (await control.ReadAsync(new byte[256], association.Token) > 0) { } }
        catch (Exception) { }
        association.Cancel();
    }

    private async Task ReturnDatagramsAsync(Stream relay, byte[] header, UdpClient udp, IPEndPoint sender, Action ended, CancellationToken token)
    {
        // Each relay counts as one open stream for as long as this loop runs.
        _counters.Opened();
        try
        {
            var length = new byte[2];
            while (true)
            {
                // Each reply frame is a 2-byte length followed by that many bytes, which are
                // placed after the saved header and sent to the association's sender.
                await relay.ReadExactlyAsync(length, token);
                var size = BinaryPrimitives.ReadUInt16BigEndian(length);
                var datagram = new byte[header.Length + size];
                header.CopyTo(datagram, 0);
                await relay.ReadExactlyAsync(datagram.AsMemory(header.Length), token);
                await udp.SendAsync(datagram, sender, token);
                _counters.AddDownloaded(size);
            }
        }
        catch (Exception) { }
        finally
        {
            // End of stream, any read or send failure, or cancellation ends the loop; ended lets
            // the association forget this relay before it is disposed.
            ended();
            _counters.Closed();
            await relay.DisposeAsync();
        }
    }

    private static async Task ReplyAsync(Stream stream, byte code, int port, CancellationToken token)
    {
        var reply = new byte[] { 5, code, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port };
        await stream.WriteAsync(reply, token);
    }

    /// <summary>
    /// Reads ATYP, the address and the port; returns them with the number of bytes they took.
    /// </summary>
    private static async Task<(string Host, int Port, int Length)> ReadAddressAsync(Stream stream, CancellationToken token)
    {
        var type = (await ReadAsync(stream, 1, token))[0];
        // Address type 1 is IPv4 (4 bytes), 4 is IPv6 (16 bytes) and 3 is a length-prefixed name;
        // the length counts the type byte too, for example 5 for IPv4.
        var (host, length) = type switch
        {
            1 => (new IPAddress(await ReadAsync(stream, 4, token)).ToString(), 5),
            4 => (new IPAddress(await ReadAsync(stream, 16, token)).ToString(), 17),
            3 => await ReadNameAsync(stream, token),
            _ => throw new InvalidDataException()
        };
        var port = await ReadAsync(stream, 2, token);
        // The port is big-endian, and the returned length adds its 2 bytes; for example, IPv4
        // totals 7.
        return (host, port[0] << 8 | port[1], length + 2);
    }

    private static async Task<(string, int)> ReadNameAsync(Stream stream, CancellationToken token)
    {
        var size = (await ReadAsync(stream, 1, token))[0];
        // A name of n bytes takes n + 2 bytes including its type and length bytes; a zero length
        // yields an empty host.
        return (Encoding.ASCII.GetString(await ReadAsync(stream, size, token)), size + 2);
    }

    private static async Task<byte[]> ReadAsync(Stream stream, int count, CancellationToken token)
    {
        var buffer = new byte[count];
        // ReadExactlyAsync throws EndOfStreamException if the stream ends early, so callers never
        // receive a short buffer.
        await stream.ReadExactlyAsync(buffer, token);
        return buffer;
    }
}
