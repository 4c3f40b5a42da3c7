/*
 * An immutable record of one moment of a connection: its state, message, transport and network,
 * byte totals and rates, active connection count, latency and connect time. Init-only extras add
 * peer name, internet reachability, session budget flags, analysis and source security.
 */
namespace BrariVio.Core;

public sealed record ConnectionSnapshot(
    string State,
    string Message,
    string Transport,
    string Network,
    long UploadedBytes,
    long DownloadedBytes,
    double UploadBytesPerSecond,
    double DownloadBytesPerSecond,
    int ActiveConnections,
    double LatencyMs,
    DateTimeOffset? ConnectedAt)
{
    public string PeerName { get; init; } = "";
    public bool InternetAvailable { get; init; }
    public bool SupportsSessionBudget { get; init; }
    public long? SessionRemainingMs { get; init; }
    public bool SessionUnlimited { get; init; }
    public bool SessionExpired { get; init; }
    public bool SessionPaused { get; init; }
    /// <summary>
    /// Defaults to the Empty analysis, so snapshots built without it still carry an analysis value.
    /// </summary>
    public ConnectionAnalysisSnapshot Analysis { get; init; } = ConnectionAnalysisSnapshot.Empty;
    public SourceSecuritySnapshot SourceSecurity { get; init; }

    /// <summary>
    /// Starting value: disconnected over USB, network "none", every counter and rate zero, and no
    /// connect time.
    /// </summary>
    public static ConnectionSnapshot Initial { get; } = new("Disconnected", "Bağlantıya hazır", "USB", "none", 0, 0, 0, 0, 0, 0, null);
}
