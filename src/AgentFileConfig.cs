/*
 * Reads the agent's IPC port, shared secret and dashboard base URL from a JSON settings file. Each
 * field falls back to its default on its own, and any failure falls back to all defaults.
 */
using System.Text.Json;

namespace LorviRa;

/// <summary>
/// Settings the installer writes to settings.json in ConfigDirectory: port, shared_secret and
/// api_base_url. An empty secret leaves every IPC request unauthorized.
/// </summary>
public sealed class AgentFileConfig
{
    public const int DefaultPort = 47615;

    public int Port { get; init; } = DefaultPort;
    public string SharedSecret { get; init; } = "";
    public string ApiBaseUrl { get; init; } = "";

    public static string SettingsPath => Path.Combine(AgentConstants.ConfigDirectory, "settings.json");

    public static AgentFileConfig Load()
    {
        try
        {
            // A missing file is not an error, so defaults are returned and nothing is logged.
            if (!File.Exists(SettingsPath)) return new AgentFileConfig();
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsPath));
            var root = doc.RootElement;
            // A port that is absent, not an integer or not positive becomes DefaultPort, so
            // "port": 0 or "port": "8080" both give 47615. A JSON null secret or URL becomes
            // empty.
            return new AgentFileConfig
            {
                Port = root.TryGetProperty("port", out var p) && p.TryGetInt32(out var port) && port > 0 ? port : DefaultPort,
                SharedSecret = root.TryGetProperty("shared_secret", out var s) ? s.GetString() ?? "" : "",
                ApiBaseUrl = root.TryGetProperty("api_base_url", out var u) ? u.GetString() ?? "" : ""
            };
        }
        catch (Exception ex)
        {
            // Bad JSON, or a secret or URL holding a number (GetString throws), ends here and
            // drops every field, even a valid port.
            AgentFileLog.Error("config", "settings_read_failed", new { error = ex.Message });
            return new AgentFileConfig();
        }
    }
}
