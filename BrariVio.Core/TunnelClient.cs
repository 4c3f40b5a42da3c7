/*
 * Speaks the phone's request protocol: every call opens a fresh connection, sends one
 * length-prefixed JSON request and reads one JSON reply. Over USB it connects to a local forwarded
 * port without TLS; otherwise it connects to the configured host on port 47833 and accepts only
 * the pinned certificate. PingAsync and OpenSessionAsync also update shared state that later calls
 * use: the device name, the latest security snapshot, and the session id carried by connect and
 * udp requests. Measured requests feed an analysis window with their latency or their kind of
 * failure.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrariVio.Core;

/// <summary>
/// Talks to the phone's tunnel service: TLS to Host:47833 pinned to the certificate fingerprint
/// over the local network, or plain frames through the adb forward over USB. Every request uses its
/// own connection; after connect and udp the same connection carries the relayed data.
/// </summary>
public sealed class TunnelClient
{
    public const int Port = 47833;
    /// <summary>
    /// The upper bound for one JSON frame in either direction, 65536 bytes.
    /// </summary>
    private const int MaxFrame = 64 * 1024;
    private readonly ConnectionOptions _options;
    private readonly int? _usbPort;
    private readonly ConnectionAnalysisWindow _analysis = new();
    /// <summary>
    /// One monotonic clock serves both the analysis window and the age of the security snapshot.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private SourceSecuritySnapshot? _security;
    private long _securityAt;
    /// <summary>
    /// The session id from session.open; it is null before that and after CloseSessionAsync, and
    /// connect and udp then send session as null.
    /// </summary>
    private string? _session;

    public TunnelClient(ConnectionOptions options, int? usbPort)
    {
        _options = options;
        _usbPort = usbPort;
    }

    public string DeviceName { get; private set; } = "";
    public ConnectionAnalysisSnapshot Analysis => _analysis.Snapshot(_clock.ElapsedMilliseconds);
    /// <summary>
    /// The age is computed on every read; for example, a snapshot stored at 1,000 ms and read at
    /// 4,500 ms reports AgeMs 3,500.
    /// </summary>
    public SourceSecuritySnapshot? SourceSecurity => _security is null ? null : _security with { AgeMs = _clock.ElapsedMilliseconds - _securityAt };

    public async Task<TunnelStatus> PingAsync(CancellationToken token)
    {
        // The measured round trip includes connection and TLS setup as well as the request itself.
        var started = _clock.Elapsed.TotalMilliseconds;
        var (stream, reply) = await RequestAsync(new { cmd = "ping", token = _options.Token }, true, token);
        await using var _ = stream;
        using var __ = reply;
        var root = reply.RootElement;
        // A reply without name keeps the previous name.
        DeviceName = root.TryGetProperty("name", out var name) ? name.GetString() ?? "" : DeviceName;
        // A reply without a parsable security section leaves the earlier snapshot and its
        // timestamp in place.
        if (SourceSecuritySnapshot.Parse(root) is { } security)
        {
            _security = security;
            _securityAt = _clock.ElapsedMilliseconds;
        }
        return Status(root, _clock.Elapsed.TotalMilliseconds - started);
    }

    public async Task OpenSessionAsync(CancellationToken token)
    {
        var (stream, reply) = await RequestAsync(new { cmd = "session.open", token = _options.Token }, true, token);
        await using var _ = stream;
        using var __ = reply;
        // A missing or null session property is treated as an invalid response.
        _session = reply.RootElement.TryGetProperty("session", out var session) ? session.GetString() : null;
        if (_session is null) throw new TunnelRequestException("INVALID_RESPONSE");
    }

    public async Task CloseSessionAsync(CancellationToken token, string? reason)
    {
        // Without an open session nothing is sent; the id is cleared before the request, so even a
        // failed close leaves no session.
        if (_session is not { } session) return;
        _session = null;
        var (stream, reply) = await RequestAsync(new { cmd = "session.close", token = _options.Token, session, reason }, true, token);
        await using var _ = stream;
        reply.Dispose();
    }

    /// <summary>
    /// Asks the phone to connect to host:port and returns the stream that then carries raw bytes
    /// both ways.
    /// </summary>
    public Task<Stream> OpenStreamAsync(string host, int port, CancellationToken token) => OpenAsync("connect", host, port, token);

    /// <summary>
    /// Asks the phone for a UDP relay to host:port. Datagrams then travel as 2-byte big-endian
    /// length frames both ways.
    /// </summary>
    public Task<Stream> OpenUdpAsync(string host, int port, CancellationToken token) => OpenAsync("udp", host, port, token);

    private async Task<Stream> OpenAsync(string cmd, string host, int port, CancellationToken token)
    {
        // Not measured, so relay opens never touch the analysis window; the reply is discarded and
        // the same stream goes to the caller to carry data.
        var (stream, reply) = await RequestAsync(new { cmd, token = _options.Token, session = _session, host, port }, false, token);
        reply.Dispose();
        return stream;
    }

    /// <summary>
    /// Maps a tunnel error code to the message shown to the user; unknown codes, INVALID_RESPONSE
    /// included, get the general message.
    /// </summary>
    internal static string Describe(string code) => code switch
    {
        "AUTH_FAILED" => "Cihaz güven anahtarı geçersiz.",
        "SESSION_EXPIRED" => "Süre doldu. Gönderici telefonda devam et.",
        "DNS_FAILED" => "Telefon hedefin DNS adresini çözemedi. Mobil veri erişimini ve telefondaki Özel DNS/VPN ayarlarını kontrol edin.",
        "DNS_BUSY" => "Telefonun DNS çözümleme kapasitesi dolu. Birkaç saniye bekleyip yeniden bağlanın.",
        "CONNECT_FAILED" => "Telefon hedef sunucuya TCP bağlantısı kuramadı. Mobil veri erişimini ve ağ kısıtlamalarını kontrol edin.",
        "TIMEOUT" => "Telefondaki hedef bağlantısı zaman aşımına uğradı. Sinyal gücünü ve mobil veri erişimini kontrol edin.",
        "BUSY" => "Telefonun eşzamanlı bağlantı sınırına ulaşıldı. Diğer bağlantıları kapatıp yeniden deneyin.",
        "PRIVATE_TARGET" => "Yerel veya özel ağ hedefi internet tüneline alınmadı. Diğer internet bağlantıları devam eder.",
        "UDP_FAILED" => "Telefon UDP çıkışını açamadı. Mobil veri, VPN ve DNS ayarlarını kontrol edin.",
        "BAD_REQUEST" => "Telefon bağlantı isteğinin biçimini reddetti. İki AkışLink uygulamasını da güncelleyin.",
        "LOCAL_CAPACITY" => "Bağlantı yoğunluğu nedeniyle yeni akışın bekleme süresi doldu.",
        _ => "Telefon bağlantı isteğini kabul etmedi veya geçersiz yanıt döndürdü. Telefon uygulamasını güncelleyin ve paylaşımı yeniden başlatın."
    };

    private static TunnelStatus Status(JsonElement root, double rtt)
    {
        // A missing or null network is reported as none.
        var network = root.TryGetProperty("network", out var value) ? value.GetString() ?? "none" : "none";
        // Without a budget object, the status reports no budget, no remaining time, and neither
        // unlimited nor paused.
        if (!root.TryGetProperty("budget", out var budget) || budget.ValueKind != JsonValueKind.Object)
            return new TunnelStatus(network, rtt, false, null, false, false);
        var unlimited = budget.TryGetProperty("unlimited", out var u) && u.GetBoolean();
        // remainingMs stays null when it is absent or not a 64-bit integer.
        long? remaining = budget.TryGetProperty("remainingMs", out var r) && r.TryGetInt64(out var ms) ? ms : null;
        return new TunnelStatus(network, rtt, true, remaining, unlimited, budget.TryGetProperty("paused", out var p) && p.GetBoolean());
    }

    /// <summary>
    /// Opens a connection, sends one request and reads its answer. A measured request feeds the
    /// analysis window with its time, setup included, or with the kind of failure.
    /// </summary>
    private async Task<(Stream Stream, JsonDocument Reply)> RequestAsync(object request, bool measure, CancellationToken token)
    {
        var started = _clock.Elapsed.TotalMilliseconds;
        Stream? stream = null;
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 15 seconds cover connect, TLS, writing the request and reading the reply, while
            // the caller's own token still applies throughout.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            stream = await ConnectAsync(deadline.Token);
            await WriteJsonAsync(stream, request, deadline.Token);
            var reply = await ReadJsonAsync(stream, deadline.Token);
            // Anything other than a literal true for ok is a failure; error names the code, and a
            // missing or null error becomes INVALID_RESPONSE.
            if (!reply.RootElement.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            {
                var code = reply.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? "INVALID_RESPONSE" : "INVALID_RESPONSE";
                reply.Dispose();
                // SESSION_EXPIRED gets its own exception type, which the analysis records as a
                // session failure.
                throw code == "SESSION_EXPIRED" ? new SessionExpiredException() : new TunnelRequestException(code);
            }
            // The recorded time is capped at 60,000 ms.
            if (measure) _analysis.Record(Math.Min(60_000, _clock.Elapsed.TotalMilliseconds - started), _clock.ElapsedMilliseconds);
            return (stream, reply);
        }
        catch (Exception error)
        {
            // The stream is disposed on every failure, so a caller owns a stream only when the
            // request succeeded.
            if (stream is not null) await stream.DisposeAsync();
            // A cancellation by the caller is not counted as a failure; expiry of the 15-second
            // deadline counts as a transport failure.
            if (measure && !token.IsCancellationRequested)
                _analysis.RecordFailure(error switch
                {
                    AuthenticationException or TunnelRequestException { Code: "AUTH_FAILED" } => ConnectionAnalysisWindow.Failure.Authentication,
                    SessionExpiredException => ConnectionAnalysisWindow.Failure.Session,
                    _ => ConnectionAnalysisWindow.Failure.Transport
                }, _clock.ElapsedMilliseconds);
            // Only the internal deadline becomes an IOException; a cancelled caller token is
            // rethrown unchanged.
            if (error is OperationCanceledException && !token.IsCancellationRequested) throw new IOException("Telefon bağlantısının kurulum süresi doldu.", error);
            // Socket errors and an early end of stream become IOExceptions whose message depends
            // on USB or network mode; all other errors are rethrown as they are.
            if (error is SocketException or EndOfStreamException)
                throw new IOException(_usbPort is null ? "Telefon yanıtı kesildi." : "Telefonun USB paylaşımına ulaşılamadı. Telefonda AkışLink’i açıp USB → Başlat’ı seç ve yeniden dene.", error);
            throw;
        }
    }

    private async Task<Stream> ConnectAsync(CancellationToken token)
    {
        // NoDelay sends each small frame at once instead of holding it back.
        var client = new TcpClient { NoDelay = true };
        try
        {
            if (_usbPort is { } port)
            {
                // USB mode is plain TCP to the loopback forward, with no TLS.
                await client.ConnectAsync("127.0.0.1", port, token);
                return client.GetStream();
            }
            await client.ConnectAsync(_options.Host, Port, token);
            // An AuthenticationException is rewrapped with a message asking the user to renew
            // trust; the catch below disposes the client on any failure.
            try { return await AuthenticatePinnedAsync(client.GetStream(), _options.CertificateFingerprint, token); }
            catch (AuthenticationException error)
            {
                throw new AuthenticationException("Cihaz güveni yenilenmeli. Wi-Fi'de cihazı yeniden seçip iki ekranda onayla; USB'de yeniden bağlan.", error);
            }
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Opens TLS 1.2 or 1.3 over stream and trusts only the certificate whose SHA-256 is the hex
    /// pin. The pin replaces chain validation, so the fixed TargetHost carries no meaning. On
    /// failure the TLS stream is disposed.
    /// </summary>
    internal static async Task<SslStream> AuthenticatePinnedAsync(Stream stream, string pin, CancellationToken token)
    {
        // The pin is hex text; FromHexString accepts either case and throws FormatException on an
        // odd length or a non-hex character.
        var expected = Convert.FromHexString(pin);
        // The callback ignores the usual policy errors and accepts exactly when the SHA-256 of the
        // certificate's DER bytes equals the pin; FixedTimeEquals compares in constant time and
        // returns false on a length mismatch.
        var tls = new SslStream(stream, false, (_, certificate, _, _) =>
            certificate is not null && CryptographicOperations.FixedTimeEquals(SHA256.HashData(certificate.GetRawCertData()), expected));
        try
        {
            await tls.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = "BrariVio", EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 }, token);
        }
        catch
        {
            await tls.DisposeAsync();
            throw;
        }
        return tls;
    }

    /// <summary>
    /// Reads one frame: a 4-byte big-endian length, then that many bytes of UTF-8 JSON (at most
    /// 64 KiB). Nothing past the frame is read, so relayed bytes that follow stay in the stream.
    /// </summary>
    public static async Task<JsonDocument> ReadJsonAsync(Stream stream, CancellationToken token)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token);
        // The length is signed; 0, a negative value, or anything over 65536 is rejected before any
        // body is read.
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length is <= 0 or > MaxFrame) throw new InvalidDataException(Describe("INVALID_RESPONSE"));
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, token);
        // Only the frame's own bytes are parsed, so data that follows stays unread for the relay.
        return JsonDocument.Parse(body);
    }

    /// <summary>
    /// Writes one frame with camelCase property names.
    /// </summary>
    public static async Task WriteJsonAsync(Stream stream, object value, CancellationToken token)
    {
        // The web options write camelCase names, so an anonymous object's lowercase members such
        // as cmd and token appear unchanged.
        var body = JsonSerializer.SerializeToUtf8Bytes(value, JsonSerializerOptions.Web);
        // The same 64 KiB limit as ReadJsonAsync applies, so an oversized request is refused
        // before anything is sent.
        if (body.Length > MaxFrame) throw new InvalidDataException(Describe("BAD_REQUEST"));
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        // Header and body go out in a single write, and the flush pushes them through a TLS
        // stream.
        await stream.WriteAsync(frame, token);
        await stream.FlushAsync(token);
    }
}
