using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVio.Tests;

/// <summary>
/// The tests run inside the lab's `pc` namespace (stubs/lab test). This starts the phone stand-in
/// in `phone` and reads what it prints.
/// </summary>
internal sealed class Phone : IDisposable
{
    public static readonly string Root = FindRoot();
    public static readonly string State = Environment.GetEnvironmentVariable("BRARIVIO_LAB_STATE") ?? "/run/brarivio-lab";
    public const string Token = "5c0f0b8d6f7a4e1b9c2d3e4f5a6b7c8d9e0f1a2b3c4d5e6f7a8b9c0d1e2f3a4b";
    private readonly Process _process;
    private readonly Channel<string> _lines = Channel.CreateUnbounded<string>();

    public string Id { get; }
    public string Pin { get; }

    public Phone(params string[] options)
    {
        var info = new ProcessStartInfo("ip") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var argument in new[] { "netns", "exec", "phone", "dotnet", Path.Combine(Root, "stubs/PhoneStandIn/bin/Debug/net10.0/PhoneStandIn.dll"), "--state", State, "--token", Token }.Concat(options))
            info.ArgumentList.Add(argument);
        _process = Process.Start(info)!;
        _process.OutputDataReceived += (_, line) => { if (line.Data is not null) _lines.Writer.TryWrite(line.Data); };
        _process.BeginOutputReadLine();
        var ready = Next("READY ").Split(' ');
        (Id, Pin) = (ready[1], ready[2]);
    }

    /// <summary>
    /// Waits for the next printed line that starts with prefix and returns it.
    /// </summary>
    public string Next(string prefix, int seconds = 30)
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            var line = _lines.Reader.ReadAsync(limit.Token).AsTask().GetAwaiter().GetResult();
            if (line.StartsWith(prefix, StringComparison.Ordinal)) return line;
        }
    }

    public static void Run(string file, params string[] arguments)
    {
        using var process = Process.Start(file, arguments);
        process.WaitForExit();
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill();
        _process.WaitForExit();
        _process.Dispose();
    }

    private static string FindRoot()
    {
        var directory = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(directory, "BrariVio.sln"))) directory = Path.GetDirectoryName(directory)!;
        return directory;
    }
}

/// <summary>
/// A small SOCKS5 client (RFC 1928 and 1929) for driving ProxyServer.
/// </summary>
internal static class Socks
{
    public static async Task<(NetworkStream Stream, int Port)> ConnectAsync(int port, string user, string password, byte command, string host, int targetPort)
    {
        var client = new TcpClient();
        await client.ConnectAsync("127.0.0.1", port);
        var stream = client.GetStream();
        await stream.WriteAsync(new byte[] { 5, 1, 2 });
        await Expect(stream, 5, 2);
        await stream.WriteAsync(new byte[] { 1, (byte)user.Length }.Concat(Encoding.ASCII.GetBytes(user)).Append((byte)password.Length).Concat(Encoding.ASCII.GetBytes(password)).ToArray());
        await Expect(stream, 1, 0);
        await stream.WriteAsync(new byte[] { 5, command, 0, 3, (byte)host.Length }.Concat(Encoding.ASCII.GetBytes(host)).Append((byte)(targetPort >> 8)).Append((byte)targetPort).ToArray());
        return (stream, await Expect(stream, 5, 0, 8));
    }

    /// <summary>
    /// Checks a reply's first two bytes and reads the rest of it (for a request reply: RSV, ATYP,
    /// IPv4 address and port). Returns the reply's last two bytes as a port.
    /// </summary>
    public static async Task<int> Expect(NetworkStream stream, byte first, byte second, int rest = 0)
    {
        var reply = new byte[2 + rest];
        await stream.ReadExactlyAsync(reply);
        if (reply[0] != first || reply[1] != second) throw new IOException($"SOCKS reply {reply[0]} {reply[1]}");
        return reply[^2] << 8 | reply[^1];
    }
}
