/*
 * Delivers a notice by running notify-send as a child process and treats a non-zero exit code as
 * failure. The process starter can be injected through INotificationProcess and defaults to a
 * wrapper around Process. SendAsync bounds the wait with a timeout linked to the caller's token.
 * On cancellation or timeout it kills the process, waits briefly for it to exit and rethrows.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace BrariVio.Linux.Desktop;

internal sealed class NotifySendTransport
{
    private readonly Func<ProcessStartInfo, INotificationProcess> _start;
    private readonly TimeSpan _timeout;

    internal NotifySendTransport(Func<ProcessStartInfo, INotificationProcess>? start = null, TimeSpan? timeout = null)
    {
        _start = start ?? Start;
        _timeout = timeout ?? TimeSpan.FromSeconds(3);
    }

    internal static ProcessStartInfo CreateStartInfo(ConnectionNotice notice)
    {
        // Uses an absolute path with no shell; each argument is a separate list entry, so no
        // quoting is needed.
        var info = new ProcessStartInfo("/usr/bin/notify-send")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        // Title and body follow "--" so they are never read as options.
        foreach (var argument in new[]
                 {
                     "--app-name=FensaTix", "--icon=com.brarivio", "--urgency=normal",
                     "--expire-time=-1", "--hint=string:desktop-entry:com.brarivio", "--",
                     notice.Title, notice.Body
                 })
        {
            info.ArgumentList.Add(argument);
        }

        return info;
    }

    internal async Task SendAsync(ConnectionNotice notice, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var process = _start(CreateStartInfo(notice));
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The default deadline is three seconds; the caller's cancellation and the deadline both
        // surface as OperationCanceledException below.
        deadline.CancelAfter(_timeout);
        try
        {
            await process.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            if (!process.HasExited)
                process.Kill();

            // Waits at most one second for the killed process to exit; a timeout here is ignored.
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            try
            {
                await process.WaitForExitAsync(cleanup.Token);
            }
            catch (OperationCanceledException) when (cleanup.IsCancellationRequested)
            {
            }

            // Rethrows the original cancellation, whether the deadline or the caller's token
            // fired.
            throw;
        }

        // ExitCode is read only after the wait completes, so the process has exited.
        if (process.ExitCode != 0)
            throw new IOException($"Sistem bildirimi teslim edilemedi (kod {process.ExitCode}).");
    }

    private static INotificationProcess Start(ProcessStartInfo info)
        => new ChildProcess(Process.Start(info) ?? throw new IOException("Sistem bildirimi başlatılamadı."));

    private sealed class ChildProcess : INotificationProcess, IDisposable
    {
        private readonly Process _process;

        public ChildProcess(Process process)
        {
            _process = process;
        }

        public bool HasExited => _process.HasExited;

        public int ExitCode => _process.ExitCode;

        public Task WaitForExitAsync(CancellationToken token) => _process.WaitForExitAsync(token);

        public void Kill()
        {
            // Kill(false) ends only the notify-send process, not its descendants.
            if (!_process.HasExited)
                _process.Kill(false);
        }

        public void Dispose() => _process.Dispose();
    }
}
