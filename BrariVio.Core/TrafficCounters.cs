/*
 * Counts bytes and connections safely across threads: byte totals use Interlocked adds, and
 * Opened/Closed keep the live connection count plus the highest count seen.
 */
namespace BrariVio.Core;

public sealed class TrafficCounters
{
    private long _uploaded;
    private long _downloaded;
    private int _active;
    private int _peak;

    public long Uploaded => Interlocked.Read(ref _uploaded);
    public long Downloaded => Interlocked.Read(ref _downloaded);
    public int Active => Volatile.Read(ref _active);
    public int Peak => Volatile.Read(ref _peak);

    public void AddUploaded(int count) => Interlocked.Add(ref _uploaded, count);
    public void AddDownloaded(int count) => Interlocked.Add(ref _downloaded, count);

    internal void Opened()
    {
        var next = Interlocked.Increment(ref _active);
        int peak;
        // Raises the peak only when the new active count exceeds it, retrying if another thread
        // changed the peak between read and swap; e.g. active 3→4 with peak 3 stores 4.
        do
        {
            peak = Volatile.Read(ref _peak);
            if (peak >= next) break;
        }
        while (Interlocked.CompareExchange(ref _peak, next, peak) != peak);
    }

    /// <summary>
    /// Lowers only the live count; the peak keeps its maximum.
    /// </summary>
    internal void Closed() => Interlocked.Decrement(ref _active);
}
