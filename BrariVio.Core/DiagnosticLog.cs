/*
 * Builds a zip of diagnostic data. ExportAsync creates a uniquely named archive and fills it with
 * three kinds of content: log lines filtered by ExportKnownLogs and ProjectSupportLine, up to
 * eight caller-supplied files, and a JSON status summary. Redact masks credential-like text in log
 * messages, in the attachments and in the summary. A lock on _gate makes concurrent exports build
 * their archives one at a time.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrariVio.Core;

public sealed partial class DiagnosticLog
{
    private readonly object _gate = new();
    private readonly string _session = Guid.NewGuid().ToString("N");
    /// <summary>
    /// 5 MiB. ExportKnownLogs skips any log file longer than this plus 256 KiB of slack, which is
    /// 5,505,024 bytes.
    /// </summary>
    private const long MaxBytes = 5 * 1024 * 1024;

    public static string ApplicationVersion =>
        typeof(DiagnosticLog).Assembly.GetName().Version?.ToString(3) ?? "unknown";

    public string DirectoryPath { get; }
    public event Action<LogEntry>? EntryReceived;

    public DiagnosticLog(string? directory = null)
    {
        DirectoryPath = directory ?? Path.Combine(AppPaths.DataDirectory, "logs");
        Directory.CreateDirectory(DirectoryPath);
    }

    /// <summary>
    /// Runs three passes in order. The first masks the whole Bearer or Basic credential after
    /// "authorization". It must come first because the second pass stops its value at whitespace
    /// and would mask only the word "Bearer", leaving the credential itself. The second masks
    /// values after the listed key names. The third masks any run of 32 or more hex characters.
    /// </summary>
    public static string Redact(string text) => Regex.Replace(
        Regex.Replace(
            Regex.Replace(
                text,
                "(?i)(\\bauthorization\\b[\"']?\\s*[:=]\\s*[\"']?)(?:Bearer|Basic)\\s+[^\"'\\s,;}]+",
                "$1[gizlendi]"),
            "(?i)(\\b(?:token|password|authorization|anahtar|parola)\\b[\"']?\\s*[:=]\\s*[\"']?)[^\"'\\s,;}]+",
            "$1[gizlendi]"),
        "(?i)\\b[a-f0-9]{32,}\\b", "[gizlendi]");

    /// <summary>
    /// Returns one reduced JSON line, or null to drop the input line. Lines are dropped when they
    /// are over 32 KiB, are not a JSON object, have no parseable timestamp, or fail to parse.
    /// Desktop rows keep only the timestamp, stage and errorType fields. Other rows keep the
    /// timestamp, Level, Event and a redacted Message.
    /// </summary>
    internal static string? ProjectSupportLine(string line, bool desktop)
    {
        if (line.Length > 32 * 1024) return null;
        try
        {
            using var doc = JsonDocument.Parse(line);
            var row = doc.RootElement;
            if (row.ValueKind != JsonValueKind.Object) return null;
            if (!row.TryGetProperty(desktop ? "timestamp" : "Timestamp", out var stamp) ||
                stamp.ValueKind != JsonValueKind.String || !stamp.TryGetDateTimeOffset(out var at)) return null;
            static string? Str(string name, JsonElement r) =>
                r.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Accepts a letter followed by up to 79 letters, digits, '_', '.' or '-'; the \A and
            // \z anchors make the pattern cover the whole value.
            static bool Safe(string? value) => value is not null && Regex.IsMatch(value, "\\A[A-Za-z][A-Za-z0-9_.-]{0,79}\\z");
            if (desktop)
            {
                var stage = Str("stage", row);
                if (!Safe(stage)) return null;
                var error = Str("errorType", row);
                // An unsafe stage drops the line, but an unsafe errorType is only written as null.
                return JsonSerializer.Serialize(new { timestamp = at, stage, errorType = Safe(error) ? error : null });
            }
            var level = Str("Level", row);
            var eventName = Str("Event", row);
            if (!Safe(level) || !Safe(eventName)) return null;
            if (Str("Message", row) is not { } message) return null;
            return JsonSerializer.Serialize(new LogEntry(at, level!, eventName!, Redact(message)));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Exits without output if the log directory is a reparse point. Only the six fixed file names
    /// are read, and files that are missing, are reparse points, or are oversized are skipped.
    /// Desktop-style parsing applies only to desktop-errors.jsonl.
    /// </summary>
    private void ExportKnownLogs(ZipArchive archive)
    {
        if ((File.GetAttributes(DirectoryPath) & FileAttributes.ReparsePoint) != 0) return;
        var names = new[]{"brarivio.jsonl","brarivio.1.jsonl","brarivio.2.jsonl","brarivio.3.jsonl","brarivio.4.jsonl","desktop-errors.jsonl"};
        foreach (var name in names)
        {
            var path = Path.Combine(DirectoryPath, name);
            var info = new FileInfo(path);
            if (!info.Exists || (info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            using var fs = info.Open(FileMode.Open, FileAccess.Read, FileShare.Read);
            if (fs.Length > MaxBytes + 256 * 1024) continue;
            using var reader = new StreamReader(fs, System.Text.Encoding.UTF8);
            using var output = new StreamWriter(archive.CreateEntry("logs/" + name).Open(), new System.Text.UTF8Encoding(false));
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (ProjectSupportLine(line, name == "desktop-errors.jsonl") is { } safe) output.WriteLine(safe);
            }
        }
    }

    public Task<string> ExportAsync(ConnectionSnapshot snapshot, IReadOnlyDictionary<string, string>? extraFiles = null)
    {
        // Keeps at most the first eight entries, in the dictionary's enumeration order.
        var extras = (extraFiles ?? new Dictionary<string, string>()).Take(8).ToArray();
        return Task.Run(() =>
        {
            var target = Path.Combine(AppPaths.DataDirectory, "diagnostics");
            Directory.CreateDirectory(target);
            var stamp = $"{DateTime.Now:yyyyMMdd-HHmmss}";
            // Six hex characters keep two exports made within the same second from sharing a file
            // name.
            var nonce = Guid.NewGuid().ToString("N")[..6];
            var path = Path.Combine(target, $"BrariVio-Tani-{stamp}-{nonce}.zip");
            lock (_gate)
            {
                using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
                ExportKnownLogs(archive);
                foreach (var (name, contents) in extras)
                {
                    // A bad name throws, which faults the returned task.
                    if (name is not { Length: >= 1 and <= 80 } || name is "." or ".." || name.IndexOfAny(['/', '\\', ':']) >= 0 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                        throw new ArgumentException("Tanı ek dosyası yalnızca güvenli bir dosya adı içermeli.");
                    using var output = new StreamWriter(archive.CreateEntry("ekler/" + name).Open(), new System.Text.UTF8Encoding(false));
                    // Truncates to 262,144 characters, not bytes, before redacting.
                    output.Write(Redact(contents.Length > 256 * 1024 ? contents[..(256 * 1024)] : contents));
                }
                using var summaryOut = new StreamWriter(archive.CreateEntry("durum.json").Open(), new System.Text.UTF8Encoding(false));
                summaryOut.Write(Redact(JsonSerializer.Serialize(new
                {
                    application = "BrariVio",
                    version = ApplicationVersion,
                    operatingSystem = Environment.OSVersion.VersionString,
                    dotnet = Environment.Version.ToString(),
                    connection = snapshot,
                }, new JsonSerializerOptions { WriteIndented = true })));
            }
            Write("INFO", "diagnostics.exported", "Tanı paketi oluşturuldu.");
            return path;
        });
    }
}
