/*
 * Drives the adb command-line tool to list phones and pair with one over USB. Every operation goes
 * through RunAsync, which starts adb with separate arguments, collects its output and turns a
 * non-zero exit into an IOException. PairAsync gets a temporary local port forward from
 * ForwardAsync and exchanges one JSON request and reply with the phone through it. It then checks
 * the reply and removes the forward on every exit path.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using BrariVio.Core;

namespace BrariVio.Linux;

public sealed record DeviceInfo(string Serial, string State, string Model);

/// <summary>
/// Runs the distribution's adb: lists USB devices, forwards a local port to the phone app's USB
/// endpoint and asks the phone for a token over it.
/// </summary>
public sealed class AdbClient
{
    private readonly DiagnosticLog _log;

    public AdbClient(DiagnosticLog log) => _log = log;

    /// <summary>
    /// Parses `adb devices -l`: serial, state and the model, with underscores shown as spaces. A
    /// device without a model shows its serial.
    /// </summary>
    public async Task<IReadOnlyList<DeviceInfo>> GetDevicesAsync(CancellationToken token)
    {
        var output = await RunAsync(token, "devices", "-l");
        // Lines with fewer than two tokens, such as the trailing blank line, are dropped. For
        // example, "ABC123 device usb:1-1 model:Pixel_7" gives Serial "ABC123", State "device" and
        // Model "Pixel 7"; [6..] cuts off the six characters of "model:".
        return output.Split('\n').Where(line => !line.StartsWith("List of devices", StringComparison.Ordinal))
            .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries)).Where(parts => parts.Length >= 2)
            .Select(parts => new DeviceInfo(parts[0], parts[1],
                parts.FirstOrDefault(part => part.StartsWith("model:", StringComparison.Ordinal))?[6..].Replace('_', ' ') ?? parts[0]))
            .ToArray();
    }

    /// <summary>
    /// Asks the phone app for a tunnel token over its USB endpoint; adb's own authorization is what
    /// makes this channel trusted.
    /// </summary>
    public async Task<string> PairAsync(string serial, CancellationToken token)
    {
        if (serial.Length == 0) throw new IOException("USB eşleştirmesi için bir telefon seçin.");
        // The forward exists from this point on, so all later work sits inside the try whose
        // finally removes it.
        var port = await ForwardAsync(serial, token);
        try
        {
            JsonDocument reply;
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port, token);
                await using var stream = client.GetStream();
                await TunnelClient.WriteJsonAsync(stream, new { cmd = "usb.pair" }, token);
                reply = await TunnelClient.ReadJsonAsync(stream, token);
            }
            catch (Exception error) when (error is IOException or SocketException)
            {
                throw new IOException("Telefonda paylaşım kapalı. AkışLink’te USB’yi seçip Başlat’a dokun, ardından yeniden bağlan.", error);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException)
            {
                throw new IOException("Telefon USB eşleştirme yanıtı geçersiz. Android uygulamasını güncelleyin.", error);
            }
            using (reply)
            {
                var root = reply.RootElement;
                // Only a JSON true counts: a missing field, false, or "true" as a string is
                // refused.
                if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    throw new IOException("Telefon USB eşleştirmesine izin vermedi. Telefon uygulamasını güncelleyin, paylaşımı açın ve USB hata ayıklama iznini onaylayın.");
                // The token must be exactly 64 hex digits. \A and \z anchor the whole string, so
                // even a trailing newline makes it fail.
                if (!root.TryGetProperty("token", out var issued) || issued.GetString() is not { } value || !Regex.IsMatch(value, @"\A[a-fA-F0-9]{64}\z"))
                    throw new IOException("Telefon USB eşleştirme yanıtı geçersiz. Android uygulamasını güncelleyin.");
                return value;
            }
        }
        finally { await RemoveForwardAsync(serial, port); }
    }

    public async Task<int> ForwardAsync(string serial, CancellationToken token)
    {
        // tcp:0 lets adb pick a free local port, which it prints on standard output. That port is
        // then checked to be between 1 and 65535.
        var output = await RunAsync(token, "-s", serial, "forward", "tcp:0", "localabstract:brarivio");
        if (!int.TryParse(output.Trim(), out var port) || port is < 1 or > 65535) throw new IOException("ADB geçerli bir yerel port döndürmedi.");
        return port;
    }

    /// <summary>
    /// Uses CancellationToken.None so that the forward is still removed when the pairing itself was
    /// cancelled.
    /// </summary>
    public Task RemoveForwardAsync(string serial, int port) =>
        RunAsync(CancellationToken.None, "-s", serial, "forward", "--remove", $"tcp:{port}");

    private async Task<string> RunAsync(CancellationToken token, params string[] arguments)
    {
        // adb is resolved from PATH. If it cannot be started, Process.Start throws Win32Exception,
        // which becomes the install hint below.
        var info = new ProcessStartInfo("adb") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        Process process;
        try { process = Process.Start(info)!; }
        catch (Win32Exception) { throw new IOException("Android USB için dağıtımının adb paketini kur."); }
        using (process)
        {
            // Both pipes are drained while waiting, so adb cannot stall on a full output pipe
            // before it exits.
            var output = process.StandardOutput.ReadToEndAsync(token);
            var error = process.StandardError.ReadToEndAsync(token);
            try { await process.WaitForExitAsync(token); }
            catch (OperationCanceledException)
            {
                // Kill(true) ends adb and its child processes before the cancellation is rethrown.
                process.Kill(true);
                throw;
            }
            if (process.ExitCode == 0) return await output;
            var detail = (await error).Trim();
            _log.Write("WARN", "linux.adb", detail);
            // When stderr is empty, the message falls back to "adb" plus the last argument, e.g.
            // "adb localabstract:brarivio" for a forward.
            throw new IOException(detail.Length > 0 ? detail : $"adb {arguments[^1]}");
        }
    }
}
