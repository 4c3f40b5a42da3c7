/*
 * Maps observed connection states to notices and delivers them one at a time on a background
 * worker started by the constructor. Observe runs under a lock, feeds NotificationTransitions and
 * queues the notice into a one-slot channel, so a burst collapses to its newest notice. The worker
 * awaits each delivery, logs failures without stopping and pauses for a minimum interval.
 * DisposeAsync completes the channel, cancels the worker and waits for it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using BrariVio.Desktop;

namespace BrariVio.Linux.Desktop;

internal sealed class ConnectionSystemNotifications : IAsyncDisposable
{
    private readonly Func<ConnectionNotice, CancellationToken, Task> _deliver;
    private readonly Action<Exception> _logFailure;
    private readonly TimeSpan _minimumInterval;
    private readonly Task _worker;
    /// <summary>
    /// Set to 1 once by DisposeAsync through Interlocked; after that, Observe queues nothing.
    /// </summary>
    private int _disposed;
    private readonly NotificationTransitions _transitions = new();

    // Only the newest pending notice is kept; an older queued one is replaced.
    private readonly Channel<ConnectionNotice> _pending = Channel.CreateBounded<ConnectionNotice>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

    private readonly CancellationTokenSource _stop = new();
    private readonly object _sync = new();

    internal ConnectionSystemNotifications(
        Func<ConnectionNotice, CancellationToken, Task> deliver,
        Action<Exception> logFailure,
        TimeSpan? minimumInterval = null)
    {
        _deliver = deliver;
        _logFailure = logFailure;
        _minimumInterval = minimumInterval ?? TimeSpan.FromSeconds(2);
        _worker = Task.Run(RunAsync);
    }

    internal NotificationCue Observe(string state, bool normalNetwork, bool internetAvailable = true)
    {
        lock (_sync)
        {
            if (Volatile.Read(ref _disposed) != 0)
                return NotificationCue.None;

            // Connected without internet counts as Verifying, so Connected is announced only once
            // internet is available.
            var effective = state == "Connected" && !internetAvailable ? "Verifying" : state;
            var cue = _transitions.Observe(effective, normalNetwork);
            string? body = cue switch
            {
                NotificationCue.Connected => UiText.NotifyConnected,
                NotificationCue.Recovering => UiText.NotifyRecovering,
                NotificationCue.NormalNetwork => UiText.NotifyNormal,
                NotificationCue.Disconnected => UiText.NotifyStopped,
                NotificationCue.Error => UiText.NotifyError,
                _ => null
            };

            // TryWrite on this bounded DropOldest channel does not block; after completion it
            // fails and the notice is dropped.
            if (body != null)
                _pending.Writer.TryWrite(new ConnectionNotice(cue, "FensaTix", body));

            return cue;
        }
    }

    private async Task RunAsync()
    {
        try
        {
            await foreach (var notice in _pending.Reader.ReadAllAsync(_stop.Token))
            {
                try
                {
                    // Cancellation from disposal ends the loop; any other failure is logged, and
                    // the worker moves on to the next notice.
                    await _deliver(notice, _stop.Token);
                }
                catch (OperationCanceledException) when (_stop.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception error)
                {
                    try
                    {
                        _logFailure(error);
                    }
                    catch (Exception logError)
                    {
                        // A failing logger must not stop the worker, so only the exception type is
                        // traced.
                        Trace.TraceWarning("Notification log failed: " + logError.GetType().Name);
                    }
                }

                // The pause is cancellable, so disposal need not wait out the interval; the outer
                // catch absorbs that cancellation.
                if (_minimumInterval > TimeSpan.Zero)
                    await Task.Delay(_minimumInterval, _stop.Token);
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested)
        {
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Completing first stops new writes; the cancel then interrupts a pending read, delivery
        // or pause.
        _pending.Writer.TryComplete();
        _stop.Cancel();
        try
        {
            await _worker;
        }
        finally
        {
            _stop.Dispose();
        }
    }
}
