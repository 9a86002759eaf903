/*
 * Keeps a per-machine identity in device.json under the common application data folder and creates
 * one with a fresh random UUID the first time it is needed. Ensure is the single entry point: it
 * returns the stored identity when the file parses and has a UUID, otherwise it creates and saves
 * a new one. Read and MarkRegistered both go through it under the same lock. StatusSnapshot
 * combines this identity with activation data and runtime state for status reports.
 */
using System.IO;
using System.Text.Json;

namespace LorviRa;

/// <summary>Stable per-machine client UUID.</summary>
public static class DeviceIdentityStore
{
    private static readonly object Gate = new();

    public static string DeviceDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Device");

    public static string DeviceJsonPath => Path.Combine(DeviceDirectory, "device.json");

    public static DeviceIdentity Ensure()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(DeviceDirectory);
            // A file that cannot be read or parsed, or that has a blank UUID, is replaced by a new
            // identity. The device UUID then changes and any registered_at value is lost.
            if (File.Exists(DeviceJsonPath))
            {
                try
                {
                    var existing = JsonSerializer.Deserialize<DeviceIdentity>(File.ReadAllText(DeviceJsonPath));
                    if (existing is not null && !string.IsNullOrWhiteSpace(existing.DeviceUuid))
                        return existing;
                }
                catch { /* recreate */ }
            }

            // Timestamps are UTC in round-trip "o" format, stored as strings.
            var id = new DeviceIdentity
            {
                DeviceUuid = Guid.NewGuid().ToString("D"),
                Hostname = Environment.MachineName,
                CreatedAt = DateTime.UtcNow.ToString("o"),
            };
            Persist(id);
            AgentFileLog.Info("device", "device_identity_created", new { id.DeviceUuid });
            return id;
        }
    }

    public static DeviceIdentity Read() => Ensure();

    public static void MarkRegistered()
    {
        // C# locks are re-entrant, so the call to Ensure, which takes the same Gate, does not
        // deadlock.
        lock (Gate)
        {
            var id = Ensure();
            id.Hostname = Environment.MachineName;
            id.RegisteredAt = DateTime.UtcNow.ToString("o");
            Persist(id);
        }
    }

    public static object StatusSnapshot(AgentRuntimeState state)
    {
        var id = Ensure();
        // installation_id_preview is the second item of the tuple that EnsureKeyPair returns, used
        // as is.
        var installationId = DeviceActivationStore.EnsureKeyPair().Item2;
        var session = state.GetSession();
        return new
        {
            ok = true,
            device_uuid = id.DeviceUuid,
            hostname = Environment.MachineName,
            windows_version = Environment.OSVersion.VersionString,
            agent_version = "1.4.3",
            app_version = session.AppVersion,
            installation_id_preview = installationId,
            created_at = id.CreatedAt,
            registered_at = id.RegisteredAt,
            has_token = !string.IsNullOrWhiteSpace(session.AccessToken),
            last_heartbeat_at = GetSnapshotField(state, "lastHeartbeatAt"),
            last_sync_at = GetSnapshotField(state, "lastSyncAt"),
        };
    }

    /// <summary>
    /// Serializes the whole runtime snapshot and reads one top-level property. Strings come back
    /// unchanged, JSON null as null, and other kinds as raw JSON text, so a number 5 becomes "5". A
    /// missing property also gives null. Each call builds a fresh snapshot.
    /// </summary>
    private static object? GetSnapshotField(AgentRuntimeState state, string name)
    {
        var snap = JsonSerializer.Serialize(state.Snapshot());
        using var doc = JsonDocument.Parse(snap);
        return doc.RootElement.TryGetProperty(name, out var el)
            ? el.ValueKind switch
            {
                JsonValueKind.String => el.GetString(),
                JsonValueKind.Null => null,
                _ => el.ToString(),
            }
            : null;
    }

    /// <summary>
    /// Overwrites device.json in place; both callers hold Gate while calling it.
    /// </summary>
    private static void Persist(DeviceIdentity id)
    {
        Directory.CreateDirectory(DeviceDirectory);
        File.WriteAllText(DeviceJsonPath, JsonSerializer.Serialize(id, new JsonSerializerOptions
        {
            WriteIndented = true,
        }));
    }
}

/// <summary>
/// Uses snake_case JSON names; DeviceUuid defaults to an empty string, which Ensure treats as no
/// identity.
/// </summary>
public sealed class DeviceIdentity
{
    [System.Text.Json.Serialization.JsonPropertyName("device_uuid")]
    public string DeviceUuid { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("hostname")]
    public string? Hostname { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("created_at")]
    public string? CreatedAt { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("registered_at")]
    public string? RegisteredAt { get; set; }
}
