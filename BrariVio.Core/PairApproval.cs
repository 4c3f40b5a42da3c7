using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BrariVio.Core;

/// <summary>
/// The answering side of one pairing. The client commits to its nonce first, this side answers
/// with its own, and the revealed client nonce must match the commitment before a code exists.
/// A token may be issued once, only after this side accepted, and only within the time limit.
/// </summary>
public sealed class PairApproval
{
    private const long LimitMs = 90_000;
    private readonly NearbyDevice _peer;
    private readonly NearbyDevice _self;
    private readonly string _commitment;
    private readonly long _started;
    private string? _code;
    private bool? _accepted;
    private bool _consumed;

    public string ServerNonce { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public PairApproval(NearbyDevice peer, NearbyDevice self, string commitment, long now)
    {
        if (!Regex.IsMatch(commitment, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Geçersiz cihaz onayı.");
        _peer = peer;
        _self = self;
        _commitment = commitment;
        _started = now;
    }

    /// <summary>
    /// Validates a nonce (64 lowercase hex digits) and returns the hex SHA-256 that commits to it.
    /// </summary>
    public static string Commit(string nonce)
    {
        if (!Regex.IsMatch(nonce, "\\A[a-f0-9]{64}\\z")) throw new InvalidDataException("Geçersiz cihaz onayı.");
        return Convert.ToHexString(SHA256.HashData(Encoding.ASCII.GetBytes("BRARIVIO2-commit:" + nonce))).ToLowerInvariant();
    }

    /// <summary>
    /// Returns the code the client computes with NearbyDevice.ConfirmationCode. Only one reveal is
    /// taken, and only inside the time limit.
    /// </summary>
    public string Reveal(string? clientNonce, long now)
    {
        if (_code is not null || clientNonce is null || now - _started > LimitMs ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(Commit(clientNonce)), Encoding.ASCII.GetBytes(_commitment)))
            throw new InvalidDataException("Geçersiz cihaz onayı.");
        return _code = NearbyDevice.ConfirmationCode(_peer.Id, _peer.Pin, _self.Id, _self.Pin, clientNonce + ":" + ServerNonce);
    }

    public void Decide(bool accepted, long now)
    {
        if (_code is null || _accepted is not null) throw new InvalidOperationException("Geçersiz cihaz onayı.");
        _accepted = accepted && now - _started <= LimitMs;
    }

    public bool Consume(long now)
    {
        if (_consumed || _accepted != true || now - _started > LimitMs) return false;
        _consumed = true;
        return true;
    }
}
