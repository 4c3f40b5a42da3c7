using System.Text.Json;

namespace BrariVio.Core;

/// <summary>
/// One log line. Property names stay Pascal case, the form ProjectSupportLine reads back.
/// </summary>
public sealed record LogEntry(DateTimeOffset Timestamp, string Level, string Event, string Message);

public sealed partial class DiagnosticLog
{
    /// <summary>
    /// Appends one redacted JSON line to brarivio.jsonl. A file that has reached MaxBytes is moved
    /// to brarivio.1.jsonl first, the older ones shift up and brarivio.4.jsonl is dropped.
    /// </summary>
    public void Write(string level, string eventName, string message)
    {
        var entry = new LogEntry(DateTimeOffset.Now, level, eventName, Redact(message));
        lock (_gate)
        {
            var path = Path.Combine(DirectoryPath, "brarivio.jsonl");
            if (new FileInfo(path) is { Exists: true, Length: >= MaxBytes })
            {
                for (var index = 4; index >= 1; index--)
                {
                    var older = Path.Combine(DirectoryPath, $"brarivio.{index}.jsonl");
                    if (index == 4) File.Delete(older);
                    else if (File.Exists(older)) File.Move(older, Path.Combine(DirectoryPath, $"brarivio.{index + 1}.jsonl"));
                }
                File.Move(path, Path.Combine(DirectoryPath, "brarivio.1.jsonl"));
            }
            File.AppendAllText(path, JsonSerializer.Serialize(entry) + "\n");
        }
        EntryReceived?.Invoke(entry);
    }
}
