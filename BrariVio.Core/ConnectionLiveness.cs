/*
 * Tracks whether a connection still shows signs of life, and coordinates stop requests through a
 * cancellation epoch that is replaced once every pending stop has finished.
 */
namespace BrariVio.Core;
sealed class ConnectionLiveness
{
    double _lastEvidence;
    long _downloaded;
    int _usbListenerRefusals;
    public int Failures { get; private set; }
    public void ObserveDownload(double seconds, long downloaded)
    {
        // Only growth in the downloaded byte count counts as evidence of life.
        if (downloaded > _downloaded) { _lastEvidence = seconds; }
        _downloaded = downloaded;
    }
    public void Responded(double seconds) { _lastEvidence = seconds; Failures = 0; _usbListenerRefusals = 0; }
    public bool Failed(double seconds, bool usbListenerRefused = false)
    {
        Failures++;
        _usbListenerRefusals = usbListenerRefused ? _usbListenerRefusals + 1 : 0;
        var evidence = seconds - _lastEvidence;
        // Gives up after two consecutive USB listener refusals with 6 seconds without evidence, or
        // after three failures with 30 seconds; any response resets both counters.
        return _usbListenerRefusals >= 2 && evidence >= 6
            || Failures >= 3 && evidence >= 30;
    }
}
sealed class ConnectionStopSignal
{
    readonly object _sync = new();
    CancellationTokenSource _epoch = new();
    int _pendingStops;
    internal CancellationTokenSource Link(CancellationToken caller = default)
    { lock (_sync) { return CancellationTokenSource.CreateLinkedTokenSource(_epoch.Token, caller); } }
    /// <summary>
    /// Only the first of overlapping stops cancels; FinishStop installs a fresh epoch after the
    /// last one finishes, so later links are not cancelled.
    /// </summary>
    internal void RequestStop() { lock (_sync) { if (_pendingStops++ == 0) { _epoch.Cancel(); } } }
    internal void FinishStop()
    { lock (_sync) { if (--_pendingStops != 0) { return; } _epoch.Dispose(); _epoch = new(); } }
    // The stop ordering check and SetConnected publication share one lock.
    internal void PublishConnected(CancellationToken token, Action publish)
    { lock (_sync) { token.ThrowIfCancellationRequested(); publish(); } }
}
