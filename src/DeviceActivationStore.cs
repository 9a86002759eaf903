/*
 * Keeps a device RSA key pair and an activation record on disk, and judges locally whether the
 * activation is usable. EnsureKeyPair creates the private key once and derives the public key and
 * its hash. Store saves a posted activation body as JSON in two folders, then writes a key=value
 * status file. ValidateLocal maps the saved record to active, offline or blocked states, using its
 * status and how long ago it was last validated, and Status combines all three for reporting. Only
 * key handling is guarded by a lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorviRa;

public static class DeviceActivationStore
{
    /// <summary>
    /// Serializes key creation so two concurrent first calls cannot each generate and write a
    /// different key.
    /// </summary>
    private static readonly object Gate = new();

    public static string ActivationDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Activation");

    public static string KeyPath =>
        Path.Combine(AgentConstants.ConfigDirectory, "device-key.pem");

    public static string ActivationJsonPath => Path.Combine(ActivationDirectory, "activation.json");

    public static string ActivationStatusPath => Path.Combine(ActivationDirectory, "local-activation.status");

    public static (string PublicKeyPem, string PublicKeyHash) EnsureKeyPair()
    {
        lock (Gate)
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            if (!File.Exists(KeyPath))
            {
                // The key is generated only when the file is missing; this code never replaces an
                // existing file, so the public key hash stays the same across runs.
                using var rsa = RSA.Create(2048);
                var privatePem = rsa.ExportPkcs8PrivateKeyPem();
                File.WriteAllText(KeyPath, privatePem);
                try { File.SetAttributes(KeyPath, File.GetAttributes(KeyPath) | FileAttributes.Hidden); } catch { }
            }
            using var rsaLoad = RSA.Create();
            rsaLoad.ImportFromPem(File.ReadAllText(KeyPath));
            var publicPem = rsaLoad.ExportSubjectPublicKeyInfoPem();
            // Carriage returns, newlines and spaces are stripped before hashing, so the same key
            // hashes identically whatever line endings its PEM text has.
            var hash = Sha256Hex(publicPem.Replace("\r", "").Replace("\n", "").Replace(" ", ""));
            return (publicPem, hash);
        }
    }

    public static object Status()
    {
        // Calling EnsureKeyPair creates the key file if it is absent, which is why has_key is
        // reported as true.
        var (publicPem, publicHash) = EnsureKeyPair();
        var blob = ReadActivation();
        var local = ValidateLocal();
        return new
        {
            has_key = true,
            public_key_pem = publicPem,
            public_key_hash = publicHash,
            activated = blob is not null,
            active = local.Active,
            state = local.State,
            license_id = blob?.LicenseId,
            installation_id = blob?.InstallationId,
            employee = blob?.Employee,
            last_validated_at = blob?.LastValidatedAt,
            offline_grace_days = blob?.OfflineGraceDays ?? 7,
            offline = local.Offline
        };
    }

    public static object Store(JsonElement? body)
    {
        if (body is not { ValueKind: JsonValueKind.Object })
            return new { ok = false, error = "body_required" };

        var root = body.Value;
        // Missing fields fall back: both statuses to ACTIVE, the last validation to now, the grace
        // period to 7 days. GetString turns non-string values into their JSON text, so a numeric
        // license_id of 42 becomes "42". Clone copies certificate and employee out of the
        // request's document so they outlive it.
        var blob = new ActivationBlob
        {
            LicenseId = GetString(root, "license_id"),
            InstallationId = GetString(root, "installation_id"),
            DeviceId = GetString(root, "device_id"),
            LicenseStatus = GetString(root, "license_status") ?? "ACTIVE",
            ServerState = GetString(root, "state") ?? "ACTIVE",
            LastValidatedAt = GetString(root, "last_validated_at") ?? DateTime.UtcNow.ToString("o"),
            OfflineGraceDays = GetInt(root, "offline_grace_days") ?? 7,
            Certificate = root.TryGetProperty("certificate", out var certEl) ? certEl.Clone() : null,
            Employee = root.TryGetProperty("employee", out var empEl) ? empEl.Clone() : null
        };

        Directory.CreateDirectory(ActivationDirectory);
        Directory.CreateDirectory(AgentConstants.LicensingDirectory);
        var json = JsonSerializer.Serialize(blob, new JsonSerializerOptions { WriteIndented = true });
        // The primary copy is written first and its failure reaches the caller; the second copy
        // under the licensing folder is best-effort.
        File.WriteAllText(ActivationJsonPath, json);
        try
        {
            var licensingPath = Path.Combine(AgentConstants.LicensingDirectory, "activation.json");
            File.WriteAllText(licensingPath, json);
        }
        catch { /* ignore */ }

        WriteStatusFile(blob, ValidateLocal(blob));
        return new { ok = true, path = ActivationJsonPath };
    }

    public static LocalValidationResult ValidateLocal(ActivationBlob? blob = null)
    {
        blob ??= ReadActivation();
        if (blob is null)
            return new LocalValidationResult(false, "NEW", false);

        // LicenseStatus wins over ServerState when both are present, and upper-casing makes the
        // comparison case-insensitive.
        var status = (blob.LicenseStatus ?? blob.ServerState ?? "").ToUpperInvariant();
        if (status is "REVOKED" or "SUSPENDED" or "REJECTED" or "EXPIRED")
            return new LocalValidationResult(false, status, false);

        var grace = blob.OfflineGraceDays > 0 ? blob.OfflineGraceDays : 7;
        var validated = DateTime.MinValue;
        var hasValidated = !string.IsNullOrWhiteSpace(blob.LastValidatedAt)
                           && DateTime.TryParse(blob.LastValidatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out validated);
        // An empty or unparseable timestamp leaves hasValidated false and age at
        // TimeSpan.MaxValue, so withinGrace is false.
        var age = hasValidated ? DateTime.UtcNow - validated.ToUniversalTime() : TimeSpan.MaxValue;
        var withinGrace = hasValidated && age.TotalDays <= grace;

        // A record passes here if the effective status is ACTIVE or ServerState alone is ACTIVE,
        // for example LicenseStatus "PENDING" with state "ACTIVE".
        if (status is "ACTIVE"
            || string.Equals(blob.ServerState, "ACTIVE", StringComparison.OrdinalIgnoreCase))
        {
            // With a 7-day grace: validated 30 minutes ago gives (true, ACTIVE, false); 3 days ago
            // gives (true, OFFLINE, true); 10 days ago falls through to (false, EXPIRED, true); no
            // usable timestamp gives (true, ACTIVE, false).
            if (withinGrace || !hasValidated)
                return new LocalValidationResult(true, hasValidated && age.TotalHours > 1 ? "OFFLINE" : "ACTIVE", hasValidated && age.TotalHours > 1);
            return new LocalValidationResult(false, "EXPIRED", true);
        }

        // Any other status, such as "PENDING" with a non-active ServerState, is reported inactive
        // under its own name; an empty one becomes NEW.
        return new LocalValidationResult(false, string.IsNullOrEmpty(status) ? "NEW" : status, false);
    }

    public static ActivationBlob? ReadActivation()
    {
        try
        {
            // A missing file, unreadable text or JSON that does not fit ActivationBlob all give
            // null, which ValidateLocal reports as NEW.
            if (!File.Exists(ActivationJsonPath)) return null;
            var json = File.ReadAllText(ActivationJsonPath);
            return JsonSerializer.Deserialize<ActivationBlob>(json);
        }
        catch { return null; }
    }

    private static void WriteStatusFile(ActivationBlob blob, LocalValidationResult local)
    {
        try
        {
            Directory.CreateDirectory(ActivationDirectory);
            var code = "";
            var email = "";
            var username = "";
            if (blob.Employee is { } emp && emp.ValueKind == JsonValueKind.Object)
            {
                // The employee code falls back from employee_code to code; absent fields become
                // empty strings.
                code = GetString(emp, "employee_code") ?? GetString(emp, "code") ?? "";
                email = GetString(emp, "email") ?? "";
                username = GetString(emp, "username") ?? "";
            }

            long validatedUnix = 0;
            if (!string.IsNullOrWhiteSpace(blob.LastValidatedAt)
                && DateTime.TryParse(blob.LastValidatedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var validatedUtc))
                validatedUnix = new DateTimeOffset(validatedUtc.ToUniversalTime()).ToUnixTimeSeconds();

            var lines = new[]
            {
                "state=" + (local.Active ? local.State : local.State),
                "active=" + (local.Active ? "1" : "0"),
                "license_id=" + blob.LicenseId,
                "installation_id=" + blob.InstallationId,
                "employee_code=" + code,
                "employee_email=" + email,
                "employee_username=" + username,
                $"last_validated_unix={validatedUnix}",
                $"grace_days={blob.OfflineGraceDays}",
                $"updated_at={DateTime.UtcNow:o}"
            };
            // Lines are joined with "\n" and the file ends with one, giving one key=value pair per
            // line.
            File.WriteAllText(ActivationStatusPath, string.Join("\n", lines) + "\n");
        }
        catch { /* ignore */ }
    }

    private static string Sha256Hex(string input)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(input));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    private static string? GetString(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    private static int? GetInt(JsonElement el, string name)
    {
        if (!el.TryGetProperty(name, out var v)) return null;
        // A whole JSON number is returned directly; a fractional one such as 7.5 yields null.
        if (v.TryGetInt32(out var i)) return i;
        if (v.ValueKind == JsonValueKind.String && int.TryParse(v.GetString(), out i)) return i;
        return null;
    }
}

public sealed class ActivationBlob
{
    [JsonPropertyName("license_id")] public string? LicenseId { get; set; }
    [JsonPropertyName("installation_id")] public string? InstallationId { get; set; }
    [JsonPropertyName("device_id")] public string? DeviceId { get; set; }
    [JsonPropertyName("license_status")] public string? LicenseStatus { get; set; }
    [JsonPropertyName("state")] public string? ServerState { get; set; }
    [JsonPropertyName("last_validated_at")] public string? LastValidatedAt { get; set; }
    [JsonPropertyName("certificate")] public JsonElement? Certificate { get; set; }
    [JsonPropertyName("employee")] public JsonElement? Employee { get; set; }
    [JsonPropertyName("offline_grace_days")] public int OfflineGraceDays { get; set; } = 7;
}

/// <summary>
/// Active says whether the activation may be used, and State is a label such as ACTIVE, OFFLINE,
/// EXPIRED or NEW. Offline is set only when the last validation is more than an hour old.
/// </summary>
public readonly record struct LocalValidationResult(bool Active, string State, bool Offline);
