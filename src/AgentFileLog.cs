/*
 * Serializes each log entry as one JSON object with a UTC round-trip timestamp, level, category,
 * event and optional data. The line is appended under a single process-wide lock, so concurrent
 * writers in this process add whole lines one at a time.
 */
using System.Text.Json;

namespace LorviRa;

/// <summary>Appends one JSON line per entry to agent.log under ConfigDirectory; never throws.</summary>
public static class AgentFileLog
{
    private static readonly object Gate = new();

    public static string LogPath => Path.Combine(AgentConstants.ConfigDirectory, "agent.log");

    /// <summary>
    /// Failures are swallowed, and Write recreates the folder itself, so logging does not depend on
    /// calling this first.
    /// </summary>
    public static void EnsureReady()
    {
        try { Directory.CreateDirectory(AgentConstants.ConfigDirectory); } catch { }
    }

    public static void Info(string category, string evt, object? data = null) => Write("info", category, evt, data);

    public static void Warn(string category, string evt, object? data = null) => Write("warn", category, evt, data);

    public static void Error(string category, string evt, object? data = null) => Write("error", category, evt, data);

    private static void Write(string level, string category, string evt, object? data)
    {
        try
        {
            // A data object that cannot be serialized drops the whole entry silently, the same as
            // an I/O error.
            var line = JsonSerializer.Serialize(new
            {
                time = DateTime.UtcNow.ToString("o"),
                level,
                category,
                @event = evt,
                data
            });
            lock (Gate)
            {
                // Recreated on each write, so entries still land if the folder was deleted while
                // the process runs.
                Directory.CreateDirectory(AgentConstants.ConfigDirectory);
                File.AppendAllText(LogPath, line + "\n");
            }
        }
        catch { /* logging is best-effort */ }
    }
}
