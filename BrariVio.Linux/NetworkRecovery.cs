using BrariVio.Core;

namespace BrariVio.Linux;

/// <summary>
/// What happens after the phone is lost: the normal network comes back first, then the source is
/// awaited.
/// </summary>
internal static class NetworkRecovery
{
    /// <summary>
    /// Restores the network first, then closes the phone session within three seconds. A close
    /// failure is only warned about, because the network is what matters.
    /// </summary>
    public static async Task RestoreThenCloseAsync(Func<Task> restore, Func<CancellationToken, Task> close, Action<Exception> warn)
    {
        try { await restore(); }
        finally
        {
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            try { await close(limit.Token); }
            catch (Exception error) { warn(error); }
        }
    }

    /// <summary>
    /// Checks the normal network every five seconds. Once it works, that is reported as normal and
    /// the wait ends. Until then, when allowed, each round tries to reconnect to the source; a
    /// reconnect that succeeds ends the wait too.
    /// </summary>
    public static async Task WaitAsync(Func<CancellationToken, Task> reconnect, Action<string, bool> report, DiagnosticLog log, CancellationToken token, bool allowReconnect)
    {
        while (true)
        {
            try
            {
                await LinuxConnection.VerifySystemRouteAsync(token);
                log.Write("INFO", "linux.recovery.normal", "Normal internet doğrulandı");
                report("Normal internet doğrulandı", true);
                return;
            }
            catch (IOException) when (!token.IsCancellationRequested)
            {
                report(allowReconnect ? "Normal internet yok · AkışLink kaynağı bekleniyor" : "Normal internet doğrulanamadı · kaynak bağlantısını kontrol et", false);
            }
            if (allowReconnect)
            {
                try
                {
                    await reconnect(token);
                    return;
                }
                catch (Exception error) when (!token.IsCancellationRequested)
                {
                    log.Write("WARN", "linux.recovery.reconnect", error.Message);
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(5), token);
        }
    }
}
