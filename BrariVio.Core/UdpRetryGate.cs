/*
 * Tracks failed attempts per key so retries wait. CanAttempt refuses a key until its RetryAt,
 * Failed sets the next RetryAt with growing backoff, and Succeeded clears the key.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrariVio.Core;

internal sealed class UdpRetryGate
{
    private readonly Dictionary<string, (long RetryAt, int Backoff)> _failures = new();

    public bool CanAttempt(string key, long now) => !_failures.TryGetValue(key, out var failure) || now >= failure.RetryAt;

    public void Succeeded(string key) => _failures.Remove(key);

    public void Failed(string key, long now, bool denied)
    {
        var backoff = _failures.TryGetValue(key, out var failure) ? Math.Min(4, failure.Backoff + 1) : 1;
        // Only a new key can evict; the entry whose retry is due soonest is dropped, keeping at
        // most 64 keys.
        if (_failures.Count >= 64 && !_failures.ContainsKey(key)) _failures.Remove(_failures.MinBy(pair => pair.Value.RetryAt).Key);
        // The shift applies after the subtraction, so backoffs 1 to 4 wait 1000, 2000, 4000 and
        // 8000; a denial waits a flat 30000.
        _failures[key] = (now + (denied ? 30000 : 1000 << backoff - 1), backoff);
    }
}
