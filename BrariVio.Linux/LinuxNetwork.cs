using System.ComponentModel;
using System.Diagnostics;
using System.Text.Json;
using BrariVio.Core;

namespace BrariVio.Linux;

public interface ILinuxNetwork
{
    bool ProtectionActive { get; }
    Task StartAsync(string host, int socksPort, CancellationToken token, SocksCredentials credentials);
    Task StopAsync();
}

/// <summary>
/// Routes the whole system through the proxy with the installed network helper, started through
/// pkexec. The helper speaks JSON lines: start {host, socksPort, username, password}, heartbeat,
/// stop and restore, each answered with {ok} or {ok:false, error} in English. While routing is
/// changed the helper keeps a protection record, which outlives the app if it ends unexpectedly.
/// </summary>
public sealed class LinuxNetwork : ILinuxNetwork
{
    internal const string HelperPath = "/usr/lib/brarivio/brarivio-network-helper";
    internal const string RecordPath = "/run/brarivio/protection.json";
    private readonly DiagnosticLog _log;
    private readonly SemaphoreSlim _gate = new(1);
    private Process? _helper;
    private CancellationTokenSource? _heartbeat;
    private Task _heartbeatLoop = Task.CompletedTask;

    public LinuxNetwork(DiagnosticLog log) => _log = log;

    public bool ProtectionActive => File.Exists(RecordPath);

    public async Task StartAsync(string host, int socksPort, CancellationToken token, SocksCredentials credentials)
    {
        if (credentials is null || credentials.Username.Length == 0 || credentials.Password.Length == 0) throw new InvalidOperationException("SOCKS oturum kimliği gerekli.");
        if (_helper is not null || ProtectionActive) throw new InvalidOperationException("Önce mevcut bağlantıyı durdur.");
        var helper = Launch();
        try
        {
            using var reply = await RequestAsync(helper, new { cmd = "start", host, socksPort, username = credentials.Username, password = credentials.Password }, token);
            if (!reply.RootElement.GetProperty("ok").GetBoolean())
                throw new IOException("Ağ kurulumu tamamlanamadı: " + (reply.RootElement.TryGetProperty("error", out var error) ? error.GetString() : ""));
        }
        catch
        {
            helper.Kill();
            helper.Dispose();
            throw;
        }
        _helper = helper;
        _heartbeat = new CancellationTokenSource();
        _heartbeatLoop = HeartbeatAsync(helper, _heartbeat.Token);
    }

    /// <summary>
    /// Asks the running helper to restore routing, or, with no helper running, starts one to
    /// restore the record an earlier run left behind.
    /// </summary>
    public async Task StopAsync()
    {
        _heartbeat?.Cancel();
        await _heartbeatLoop;
        _heartbeat?.Dispose();
        _heartbeat = null;
        var helper = _helper ?? (ProtectionActive ? Launch() : null);
        if (helper is not null)
        {
            try
            {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                using var reply = await RequestAsync(helper, new { cmd = _helper is null ? "restore" : "stop" }, limit.Token);
                if (!reply.RootElement.GetProperty("ok").GetBoolean()) throw new IOException(reply.RootElement.GetProperty("error").GetString());
                await helper.WaitForExitAsync(limit.Token);
            }
            catch (Exception error) when (error is IOException or OperationCanceledException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                _log.Write("ERROR", "linux.helper.stop", error.Message);
                throw new IOException("Ağ koruması kaldırılamadı; Durdur'u yeniden dene.", error);
            }
            finally
            {
                if (!helper.HasExited) helper.Kill();
                helper.Dispose();
                _helper = null;
            }
        }
        if (ProtectionActive) throw new IOException("Ağ kurtarma kaydı hâlâ etkin.");
    }

    private Process Launch()
    {
        if (!File.Exists(HelperPath)) throw new IOException("AkışLink ağ yardımcısı kurulu değil. Linux paketini kur.");
        var info = new ProcessStartInfo("/usr/bin/pkexec") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        info.ArgumentList.Add(HelperPath);
        // pkexec asks for SIGTERM when the thread that started it ends, and a pool thread may
        // retire while the helper runs. So the helper is started from a thread of its own that
        // lives until the helper exits.
        var started = new TaskCompletionSource<Process>();
        new Thread(() =>
        {
            Process child;
            try { child = Process.Start(info)!; }
            catch (Exception error) { started.SetException(error); return; }
            started.SetResult(child);
            // StopAsync may kill and dispose the process before this wait begins.
            try { child.WaitForExit(); }
            catch (Exception error) when (error is InvalidOperationException or ObjectDisposedException) { }
        }) { IsBackground = true, Name = "brarivio-network-helper" }.Start();
        Process process;
        try { process = started.Task.GetAwaiter().GetResult(); }
        catch (Win32Exception) { throw new IOException("Ağ izni başlatılamadı."); }
        process.ErrorDataReceived += (_, line) => { if (!string.IsNullOrWhiteSpace(line.Data)) _log.Write("WARN", "linux.helper", line.Data); };
        process.BeginErrorReadLine();
        return process;
    }

    private async Task<JsonDocument> RequestAsync(Process helper, object request, CancellationToken token)
    {
        string? line;
        await _gate.WaitAsync(token);
        try
        {
            await helper.StandardInput.WriteLineAsync(JsonSerializer.Serialize(request, JsonSerializerOptions.Web).AsMemory(), token);
            await helper.StandardInput.FlushAsync(token);
            line = await helper.StandardOutput.ReadLineAsync(token);
        }
        catch (IOException error) { throw new IOException("Ağ yardımcısı kapandı veya yönetici izni verilmedi.", error); }
        finally { _gate.Release(); }
        return line is null ? throw new IOException("Ağ yardımcısı kapandı veya yönetici izni verilmedi.") : JsonDocument.Parse(line);
    }

    /// <summary>
    /// Tells the helper every two seconds that the app is alive. A helper that stops answering
    /// leaves its protection in place, and the user is told to restore with Stop.
    /// </summary>
    private async Task HeartbeatAsync(Process helper, CancellationToken token)
    {
        try
        {
            while (true)
            {
                await Task.Delay(2000, token);
                // Stop waits for a heartbeat already sent instead of cancelling it, so its answer
                // is never left unread for the stop request to take.
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var reply = await RequestAsync(helper, new { cmd = "heartbeat" }, limit.Token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception error) when (error is IOException or JsonException or OperationCanceledException)
        {
            _log.Write("ERROR", "linux.helper", "Linux ağ yardımcısı kapandı. Koruma açık kalır; Durdur ile ağı geri al.");
        }
    }
}
