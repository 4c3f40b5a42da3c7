/*
 * Keeps a rolling window of recent connection attempts, each either a successful duration in
 * milliseconds or a classified failure, and summarizes it into ConnectionAnalysisSnapshot values.
 * It also reads listener security counters from a JSON response. Record and RecordFailure validate
 * their input and then call Add, which prunes, appends and trims under one lock. Snapshot prunes
 * against the caller's time and computes the statistics from the remaining samples. Timestamps are
 * caller-supplied milliseconds; if one runs backwards, the window is cleared.
 */
namespace BrariVio.Core;

using System.Text.Json;

public sealed record ConnectionAnalysisSnapshot(int Count, int Attempts, int Failures, int? SuccessPercent, double? LastMs, double? MedianMs, double? P95Ms, double? JitterMs, long? AgeMs, string Trend, int TransportFailures, int AuthFailures, int SessionFailures)
{
    public static ConnectionAnalysisSnapshot Empty { get; } = new(0, 0, 0, null, null, null, null, null, null, "insufficient", 0, 0, 0);
}

internal sealed class ConnectionAnalysisWindow
{
    private readonly Queue<Sample> _samples = [];
    private readonly object _gate = new();
    /// <summary>
    /// Time of the newest sample; Prune compares against it to detect a clock that moved backwards.
    /// </summary>
    private long _lastAt;
    internal enum Failure
    {
        Transport,
        Authentication,
        Session,
    }

    internal void Record(double duration, long now)
    {
        if (!double.IsFinite(duration) || duration is < 0 or > 60_000 || now < 0)
        { throw new ArgumentOutOfRangeException(nameof(duration)); }
        Add(new Sample(now, duration, null));
    }

    internal void RecordFailure(Failure kind, long now)
    {
        if (now < 0) { throw new ArgumentOutOfRangeException(nameof(now)); }
        Add(new Sample(now, null, kind));
    }

    private void Add(Sample sample)
    {
        lock (_gate)
        {
            Prune(sample.At);
            _samples.Enqueue(sample);
            _lastAt = sample.At;
            // Keeps at most the 24 newest samples, dropping the oldest first.
            while (_samples.Count > 24) { _samples.Dequeue(); }
        }
    }

    private void Prune(long now)
    {
        if (now < _lastAt) { _samples.Clear(); }
        // Drops samples at least 120 seconds old: at now 130000, a sample from 10000 goes and one
        // from 10001 stays.
        while (_samples.TryPeek(out var sample) && now - sample.At >= 120_000) { _ = _samples.Dequeue(); }
    }

    internal ConnectionAnalysisSnapshot Snapshot(long now)
    {
        if (now < 0) { throw new ArgumentOutOfRangeException(nameof(now)); }
        lock (_gate)
        {
            Prune(now);
            var all = _samples.ToArray();
            var successful = all.Where(s => s.Duration is not null).ToArray();
            var values = successful.Select(s => s.Duration!.Value).ToArray();
            var sorted = values.Order().ToArray();
            var count = _samples.Count;
            var median = Median(sorted);
            // Nearest-rank 95th percentile at index ceil(n*95/100)-1: for 24 values,
            // (2280+99)/100-1 gives index 22, the second largest.
            double? p95 = sorted.Length == 0 ? null : sorted[((sorted.Length * 95) + 99) / 100 - 1];
            // Mean absolute change between consecutive successes, taken in arrival order rather
            // than sorted order.
            double? jitter = values.Length < 2 ? null : values.Zip(values.Skip(1), (a, b) => Math.Abs(b - a)).Average();
            var trend = "insufficient";
            if (values.Length >= 6)
            {
                var first = Median(values.Take(values.Length / 2).Order().ToArray())!.Value;
                var latest = Median(values.Skip(values.Length / 2).Order().ToArray())!.Value;
                // The older and newer halves are compared by median, and the newer half takes the
                // extra value when the count is odd. The change must exceed 20 ms or a fifth of
                // the older median, so with an older median of 200 the newer median must pass 240
                // to count as slowing.
                var threshold = Math.Max(20, first / 5);
                trend = latest - first > threshold ? "slowing" : first - latest > threshold ? "improving" : "stable";
            }
            var transport = all.Where(s => s.Error == Failure.Transport).Count();
            var auth = all.Where(s => s.Error == Failure.Authentication).Count();
            var session = all.Where(s => s.Error == Failure.Session).Count();
            // Success percent rounds half up, so 5 successes out of 8 attempts gives (500+4)/8 =
            // 63; age is measured from the last success.
            return new(values.Length, count, count - values.Length, count == 0 ? null : ((values.Length * 100) + (count / 2)) / count, values.Length == 0 ? null : values[^1], median, p95, jitter, successful.Length == 0 ? null : now - successful[^1].At, trend, transport, auth, session);
        }
    }

    /// <summary>
    /// Expects sorted input.
    /// </summary>
    private static double? Median(double[] values) => values.Length == 0 ? null : values.Length % 2 == 1 ? values[values.Length / 2] : (values[(values.Length / 2) - 1] + values[values.Length / 2]) / 2;
    private sealed record Sample(long At, double? Duration, Failure? Error);
}

/// <summary>Minimal, schema-bound listener security facts for display only.</summary>
public sealed record SourceSecuritySnapshot(long InvalidAuthAttempts, long BlockedAttempts, int ActiveBlocks)
{
    public long AgeMs { get; init; }

    internal static SourceSecuritySnapshot? Parse(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("security", out var security) || security.ValueKind != JsonValueKind.Object
            || !security.TryGetProperty("scope", out var scope) || scope.ValueKind != JsonValueKind.String || scope.GetString() != "brarivio-listener"
            || !Count(security, "invalidAuthAttempts", out var invalidAuth)
            || !Count(security, "blockedAttempts", out var blocked)
            || !Count(security, "activeBlocks", out var active)
            || active > 256)
        { return null; }
        // activeBlocks is capped at 256 above, so the int cast keeps its value.
        return new SourceSecuritySnapshot(invalidAuth, blocked, (int)active);
    }

    internal static bool Count(JsonElement value, string name, out long count)
    {
        count = 0;
        // Accepts only whole, non-negative numbers that fit in a long.
        return value.TryGetProperty(name, out var item)
            && item.ValueKind == JsonValueKind.Number
            && item.TryGetInt64(out count)
            && count >= 0;
    }
}
