/*
 * Turns heartbeat JSON into a small state file under the common application data folder. It takes
 * the device code, a licence state, the assigned user's display name and the offline-grace flag.
 * Each value is written under two key names, together with an error field and a UTC timestamp. Any
 * failure, including creating the directory or writing the file, is swallowed.
 */
using System.Text.Json;

namespace LorviRa;

/// <summary>
/// Writes %PROGRAMDATA%\INFINIX\Splash\state.json.
/// </summary>
public static class SplashStateStore
{
    public static string SplashDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Splash");

    public static string StatePath => Path.Combine(SplashDir, "state.json");

    /// <summary>
    /// For the licence value, license_status replaces device_status when present, and state is used
    /// only if both left it blank. For example, device_status "ACTIVE" with state "PENDING" gives
    /// "ACTIVE".
    /// </summary>
    public static void WriteFromHeartbeat(JsonElement? data)
    {
        try
        {
            Directory.CreateDirectory(SplashDir);
            var device = Environment.MachineName;
            var license = "";
            var profile = "";
            var error = "";
            var offline = false;
            if (data.HasValue)
            {
                var root = data.Value;
                if (root.ValueKind == JsonValueKind.Object)
                {
                    // A missing or non-string system_code keeps the machine name.
                    if (root.TryGetProperty("system_code", out var sc) && sc.ValueKind == JsonValueKind.String)
                    {
                        device = sc.GetString() ?? device;
                    }

                    if (root.TryGetProperty("device_status", out var ds) && ds.ValueKind == JsonValueKind.String)
                    {
                        license = ds.GetString() ?? "";
                    }

                    if (root.TryGetProperty("license_status", out var ls) && ls.ValueKind == JsonValueKind.String)
                    {
                        license = ls.GetString() ?? license;
                    }

                    if (root.TryGetProperty("state", out var st) && st.ValueKind == JsonValueKind.String)
                    {
                        license = string.IsNullOrWhiteSpace(license) ? st.GetString() ?? "" : license;
                    }

                    if (root.TryGetProperty("assigned_user", out var au) && au.ValueKind == JsonValueKind.Object)
                    {
                        if (au.TryGetProperty("display_name", out var dn) && dn.ValueKind == JsonValueKind.String)
                        {
                            profile = dn.GetString() ?? "";
                        }
                    }

                    // Only a JSON true sets offline; false, a string or a missing property leave
                    // it false.
                    if (root.TryGetProperty("offline_grace_valid", out var ogv) && ogv.ValueKind == JsonValueKind.True)
                    {
                        offline = true;
                    }
                }
            }

            // Every string passes through Esc. The timestamp uses the round-trip "o" format in
            // UTC.
            var json = "{"
                + $"\"device\":\"{Esc(device)}\","
                + $"\"system_code\":\"{Esc(device)}\","
                + $"\"licence\":\"{Esc(license)}\","
                + $"\"license\":\"{Esc(license)}\","
                + $"\"profile\":\"{Esc(profile)}\","
                + $"\"employee\":\"{Esc(profile)}\","
                + $"\"offline\":{(offline ? "true" : "false")},"
                + $"\"error\":\"{Esc(error)}\","
                + $"\"updated_at\":\"{DateTime.UtcNow:o}\""
                + "}";
            // Replaces the whole file on each heartbeat. Encoding.UTF8 also writes a byte-order
            // mark at the start.
            File.WriteAllText(StatePath, json, System.Text.Encoding.UTF8);
        }
        catch
        {
            // splash state is best-effort
        }
    }

    /// <summary>
    /// Backslashes are doubled first, so the backslashes added for quotes are not doubled again.
    /// Null becomes an empty string.
    /// </summary>
    private static string Esc(string? s) => (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
}
