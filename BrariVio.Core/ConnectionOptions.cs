namespace BrariVio.Core;

public sealed record ConnectionOptions
{
    public ConnectionTransport Transport { get; init; }
    public string Host { get; init; } = "";
    public string Token { get; init; } = "";
    public string CertificateFingerprint { get; init; } = "";
    public string DeviceSerial { get; init; } = "";
    public bool UseFullTunnel { get; init; }
    public bool UseSystemProxy { get; init; }
}

/// <summary>
/// The phone's answer to a ping: its network type, the round trip in milliseconds (setup
/// included) and its session budget when it keeps one.
/// </summary>
public sealed record TunnelStatus(string Network, double Rtt, bool SupportsBudget, long? RemainingMs, bool Unlimited, bool Paused);

/// <summary>
/// The phone refused a request with an error code; the message is the Turkish text for that code.
/// </summary>
public class TunnelRequestException(string code) : IOException(TunnelClient.Describe(code))
{
    public string Code { get; } = code;
}

public sealed class SessionExpiredException() : TunnelRequestException("SESSION_EXPIRED");

/// <summary>
/// A fresh user name and password for one proxy run; the network helper presents them to the
/// SOCKS5 server.
/// </summary>
public sealed class SocksCredentials
{
    public string Username { get; } = "brarivio-" + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
    public string Password { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    internal bool Matches(string username, string password) =>
        System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(username + "\n" + password), System.Text.Encoding.UTF8.GetBytes(Username + "\n" + Password));
}
