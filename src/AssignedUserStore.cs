/*
 * Takes a JSON payload and saves parts of it to machine-wide storage: a device handoff secret
 * under the Auth folder, and an assigned-user record, system code and avatar under the Device
 * folder. When the record marks a user as assigned, ApplyFromHeartbeat also writes a one-time flag
 * file, sets the Windows logon screen's last-user registry values and starts a background avatar
 * download. The secret step and the assigned-user step each sit in their own try block, so one
 * failing does not stop the other, and no error reaches the caller.
 */
using System.Net.Http;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace LorviRa;

public static class AssignedUserStore
{
    public static string DeviceDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Device");

    public static string AssignedPath => Path.Combine(DeviceDir, "assigned-user.json");

    public static string AuthDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Auth");

    public static string DeviceSecretPath => Path.Combine(AuthDir, "device-handoff.secret");

    /// <summary>
    /// Shared by every avatar download; a request that runs past 20 seconds throws, and the catch
    /// in CacheAvatarAsync swallows it.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    public static void ApplyFromHeartbeat(JsonElement? data)
    {
        if (data is not { ValueKind: JsonValueKind.Object } root)
            return;
        try
        {
            if (root.TryGetProperty("device_handoff_secret", out var secretEl))
            {
                var secret = secretEl.GetString();
                if (!string.IsNullOrWhiteSpace(secret))
                {
                    Directory.CreateDirectory(AuthDir);
                    // The file is emptied and shut to other accounts before the secret goes in.
                    File.WriteAllText(DeviceSecretPath, "");
                    RestrictToService(DeviceSecretPath);
                    File.WriteAllText(DeviceSecretPath, secret.Trim());
                }
            }
        }
        catch { /* ignore */ }

        try
        {
            if (!root.TryGetProperty("assigned_user", out var assignedEl) || assignedEl.ValueKind != JsonValueKind.Object)
                return;

            // The flag counts as set for JSON true, the integer 1, or the strings "1" or "true"; a
            // missing flag, false, 0 or "yes" all mean unassigned. A fractional number such as 1.5
            // makes GetInt32 throw, and the outer catch then skips the rest of this step.
            var assigned = assignedEl.TryGetProperty("assigned", out var flagEl)
                && (flagEl.ValueKind == JsonValueKind.True
                    || (flagEl.ValueKind == JsonValueKind.Number && flagEl.GetInt32() == 1)
                    || (flagEl.ValueKind == JsonValueKind.String && flagEl.GetString() is "1" or "true"));

            Directory.CreateDirectory(DeviceDir);
            // On unassignment only the JSON record is removed; the flag file, registry values and
            // avatar from an earlier assignment are left as they are.
            if (!assigned)
            {
                if (File.Exists(AssignedPath)) File.Delete(AssignedPath);
                return;
            }

            File.WriteAllText(AssignedPath, assignedEl.GetRawText());
            WriteLockedLogonMarker();
            ApplyLocalLogonLock(assignedEl);
            // The task is discarded so this method returns without waiting for the download; its
            // failures are caught inside CacheAvatarAsync.
            _ = CacheAvatarAsync(assignedEl);
            try
            {
                if (root.TryGetProperty("system_code", out var codeEl) && codeEl.ValueKind == JsonValueKind.String)
                {
                    var code = codeEl.GetString();
                    if (!string.IsNullOrWhiteSpace(code))
                    {
                        // Backslashes are escaped before quotes so the backslashes added for
                        // quotes are not doubled; a code of a"b is stored as "a\"b".
                        File.WriteAllText(Path.Combine(DeviceDir, "system-code.json"), "{\"system_code\":\"" + code.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"}");
                    }
                }
            }
            catch { }
        }
        catch { /* ignore */ }
    }

    /// <summary>Leaves the file to SYSTEM and Administrators on Windows, to its owner elsewhere.</summary>
    private static void RestrictToService(string path)
    {
        // On systems other than Windows the mode becomes owner read and write only (0600).
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            return;
        }
        var acl = new FileSecurity();
        // The P flag marks the DACL protected, so no permissions are inherited from the parent
        // folder; FA grants full access.
        acl.SetSecurityDescriptorSddlForm("D:P(A;;FA;;;SY)(A;;FA;;;BA)");
        new FileInfo(path).SetAccessControl(acl);
    }

    private static void ApplyLocalLogonLock(JsonElement assigned)
    {
        try
        {
            var sam = assigned.TryGetProperty("windows_sam", out var samEl) ? samEl.GetString() ?? "" : "";
            var display = assigned.TryGetProperty("display_name", out var dnEl) ? dnEl.GetString() ?? "" : "";
            // Bare or local-style names are turned into MACHINE\name; an empty result means
            // nothing is written to the registry.
            sam = NormalizeLocalSam(sam);
            if (string.IsNullOrWhiteSpace(sam))
                return;
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", true);
            if (key is null)
                return;
            key.SetValue("LastLoggedOnSAMUser", sam, RegistryValueKind.String);
            // LastLoggedOnUser gets only the leaf with a ".\" prefix, so "PC01\bob" becomes
            // ".\bob" while LastLoggedOnSAMUser keeps "PC01\bob".
            key.SetValue("LastLoggedOnUser", ".\\" + LocalSamLeaf(sam), RegistryValueKind.String);
            if (!string.IsNullOrWhiteSpace(display))
                key.SetValue("LastLoggedOnDisplayName", display, RegistryValueKind.String);
            using var marker = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VELTEREN\Enterprise\AssignedLogon", true);
            marker?.SetValue("AssignedSam", sam, RegistryValueKind.String);
            marker?.SetValue("AppliedAt", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
            marker?.SetValue("KeepPasswordProvider", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            AgentFileLog.Warn("assigned", "logon_lock_failed", new { message = ex.Message });
        }
    }

    private static string LocalSamLeaf(string sam)
    {
        if (string.IsNullOrWhiteSpace(sam)) return "";
        var sep = sam.LastIndexOf('\\');
        // The leaf is the text after the last backslash; with no backslash, or one at the very end
        // such as "bob\", the whole string is returned.
        return sep >= 0 && sep < sam.Length - 1 ? sam[(sep + 1)..] : sam;
    }

    private static string NormalizeLocalSam(string sam)
    {
        if (string.IsNullOrWhiteSpace(sam)) return "";
        // Traces: "alice", ".\alice" and "velteren\alice" become MACHINE\alice; "CORP\alice" is
        // returned unchanged; "CORP\" has an empty leaf and yields "".
        var sep = sam.IndexOf('\\');
        var domain = sep > 0 ? sam[..sep] : "";
        var leaf = sep > 0 ? sam[(sep + 1)..] : sam;
        if (string.IsNullOrWhiteSpace(leaf)) return "";
        if (string.IsNullOrEmpty(domain) || string.Equals(domain, ".", StringComparison.OrdinalIgnoreCase) || string.Equals(domain, "VELTEREN", StringComparison.OrdinalIgnoreCase))
            return Environment.MachineName + "\\" + leaf;
        return sam;
    }

    private static void WriteLockedLogonMarker()
    {
        try
        {
            var marker = Path.Combine(DeviceDir, "user-locked-logon.flag");
            // The flag is written only once; later assignments keep the first timestamp and do not
            // log again.
            if (File.Exists(marker)) return;
            File.WriteAllText(marker, DateTime.UtcNow.ToString("o"));
            AgentFileLog.Info("assigned", "USER_LOCKED_LOGON");
        }
        catch { /* ignore */ }
    }

    public static async Task CacheAvatarAsync(JsonElement assigned)
    {
        try
        {
            if (!assigned.TryGetProperty("photo_url", out var urlEl) || urlEl.ValueKind != JsonValueKind.String)
                return;
            var url = urlEl.GetString();
            if (string.IsNullOrWhiteSpace(url) || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
                return;
            Directory.CreateDirectory(DeviceDir);
            using var res = await Http.GetAsync(url);
            if (!res.IsSuccessStatusCode) return;
            var bytes = await res.Content.ReadAsByteArrayAsync();
            // Bodies under 32 bytes are dropped and any earlier cached avatar is kept; larger
            // bodies are written as received, without checking the image format.
            if (bytes.Length < 32) return;
            await File.WriteAllBytesAsync(AvatarPath, bytes);
        }
        catch { /* ignore */ }
    }

    public static string AvatarPath => Path.Combine(DeviceDir, "avatar.jpg");
}
