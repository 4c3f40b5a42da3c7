/*
 * Records the outcome of probing internet access through the phone. Each InternetProbeAttempt
 * describes one endpoint check, InternetProbeResult combines the attempts into a verdict and a
 * message, and InternetProbeException carries that result. InternetHealthEvidence tracks recent
 * download progress.
 */
namespace BrariVio.Core;

internal sealed class InternetHealthEvidence
{
    /// <summary>
    /// Starting at negative infinity makes CanDefer false until a download increase is observed.
    /// </summary>
    private double _lastDownload = double.NegativeInfinity;
    private long _downloaded;
    public void ObserveDownload(double now, long downloaded)
    {
        // Only growth refreshes the timestamp; a lower count just resets the baseline. The first
        // observation counts as growth when it is above zero.
        if (downloaded > _downloaded) _lastDownload = now;
        _downloaded = downloaded;
    }
    /// <summary>
    /// For example, with the last growth at 100, a call at 125 returns true and a call at 130
    /// returns false, provided the connection was previously available.
    /// </summary>
    public bool CanDefer(double now, bool previouslyAvailable) => previouslyAvailable && now - _lastDownload < 30;
}

public sealed record InternetProbeAttempt(
    string Endpoint,
    bool Success,
    string Stage,
    string ErrorCode,
    string Message,
    long ElapsedMilliseconds,
    bool DnsAndTcpConnected,
    bool TlsAuthenticated,
    int? HttpStatusCode,
    int ResponseBytes);

public sealed record InternetProbeResult(
    bool Success,
    DateTimeOffset CheckedAt,
    IReadOnlyList<InternetProbeAttempt> Attempts)
{
    /// <summary>
    /// True only when the check failed, there was at least one attempt, and every attempt failed
    /// for a capacity reason.
    /// </summary>
    public bool CapacityLimited => !Success && Attempts.Count > 0 &&
        Attempts.All(a => a.ErrorCode is "BUSY" or "DNS_BUSY" or "LOCAL_CAPACITY");
    public string Summary => Success
        ? $"Telefon üzerinden internet doğrulandı ({Attempts.Count(a => a.Success)}/{Attempts.Count} HTTPS denetimi)."
        : "Telefonla iletişim var; ancak telefon üzerinden gerçek internet erişimi doğrulanamadı. " +
          string.Join(" ", Attempts.Select(a => a.Message).Distinct());
}

public sealed class InternetProbeException : IOException
{
    public InternetProbeException(InternetProbeResult result) : base(result.Summary) => Result = result;

    public InternetProbeResult Result { get; }
}

internal sealed record InternetProbeTarget(Uri Uri, int ExpectedStatus, string ExpectedBody);
