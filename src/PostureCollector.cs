/*
 * Gathers Windows security posture and basic device facts, then turns them into check records for
 * reporting. CollectAsync starts from a dictionary of defaults and overwrites each probed entry
 * with the one word printed by a PowerShell snippet, run one at a time through RunPsAsync.
 * MapChecks reduces those strings to pass, fail or unknown via MapStatus and appends any
 * caller-supplied checks. DeviceBase separately describes the machine, reading total physical
 * memory through GlobalMemoryStatusEx. The class keeps no state between calls.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace LorviRa;

/// <summary>Windows Posture Collector; maps checks to cloud canonical keys.</summary>
public static class PostureCollector
{
    [DllImport("kernel32.dll")]
    private static extern void GlobalMemoryStatusEx(ref MemoryStatusEx lpBuffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        /// <summary>
        /// Must hold the struct's own size before the native call, as DeviceBase sets it.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        /// <summary>
        /// Total physical memory in bytes; DeviceBase converts it to megabytes.
        /// </summary>
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }

    public static async Task<Dictionary<string, object>> CollectAsync(CancellationToken ct)
    {
        // Keys that no script probes keep these defaults: agent stays "current", and policy, usb,
        // web_filter and app_allowlist stay "unknown".
        var result = new Dictionary<string, object>
        {
            ["defender"] = "unknown",
            ["firewall"] = "unknown",
            ["bitlocker"] = "unknown",
            ["secure_boot"] = "unknown",
            ["os_update"] = "unknown",
            ["agent"] = "current",
            ["policy"] = "unknown",
            ["usb"] = "unknown",
            ["web_filter"] = "unknown",
            ["app_allowlist"] = "unknown",
            ["requires_restart"] = false,
        };

        // Each script prints a single word, and its own catch prints 'unknown' when the cmdlet is
        // absent or fails.
        result["defender"] = await RunPsAsync(
            "try { $s = Get-MpComputerStatus -ErrorAction Stop; if ($s.RealTimeProtectionEnabled) { 'healthy' } else { 'warning' } } catch { 'unknown' }",
            ct);
        // Counts as healthy if at least one firewall profile is enabled.
        result["firewall"] = await RunPsAsync(
            "try { $p = Get-NetFirewallProfile -ErrorAction Stop; if ($p | Where-Object { $_.Enabled }) { 'healthy' } else { 'warning' } } catch { 'unknown' }",
            ct);
        // Reports 'disabled' only when the volume has a status but protection is not On.
        result["bitlocker"] = await RunPsAsync(
            "try { $v = Get-BitLockerVolume -MountPoint $env:SystemDrive -ErrorAction Stop; if ($v.ProtectionStatus -eq 'On') { 'enabled' } elseif ($v.VolumeStatus) { 'disabled' } else { 'unknown' } } catch { 'unknown' }",
            ct);
        result["secure_boot"] = await RunPsAsync(
            "try { if (Confirm-SecureBootUEFI -ErrorAction Stop) { 'enabled' } else { 'disabled' } } catch { 'unknown' }",
            ct);
        var reboot = await RunPsAsync(
            "if (Test-Path 'HKLM:\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate\\Auto Update\\RebootRequired') { 'yes' } else { 'no' }",
            ct);
        result["requires_restart"] = reboot == "yes";
        // A reboot result of "unknown" is treated the same as "no", so os_update then reads
        // "current".
        result["os_update"] = reboot == "yes" ? "pending" : "current";

        return result;
    }

    public static List<object> MapChecks(
        Dictionary<string, object> posture,
        bool registered,
        string agentVersion,
        IEnumerable<object>? extraChecks = null)
    {
        // The three agent checks come from the arguments: agent_installed and
        // agent_version_supported always pass. A posture key missing from the dictionary yields
        // null, which MapStatus reports as unknown.
        var checks = new List<object>
        {
            new { key = "device_registered", status = registered ? "pass" : "fail", message = "Device UUID present" },
            new { key = "agent_installed", status = "pass", message = "LorviRa service" },
            new { key = "agent_version_supported", status = "pass", message = agentVersion },
            new { key = "defender_realtime", status = MapStatus(posture.GetValueOrDefault("defender")?.ToString(), new[] { "healthy" }), message = "Defender RTP" },
            new { key = "firewall_enabled", status = MapStatus(posture.GetValueOrDefault("firewall")?.ToString(), new[] { "healthy" }), message = "Firewall" },
            new { key = "bitlocker_system", status = MapStatus(posture.GetValueOrDefault("bitlocker")?.ToString(), new[] { "enabled" }), message = "BitLocker" },
            new { key = "secure_boot", status = MapStatus(posture.GetValueOrDefault("secure_boot")?.ToString(), new[] { "enabled" }), message = "Secure Boot" },
        };
        if (extraChecks != null)
        {
            // Extra checks are appended unchanged after the built-in ones.
            checks.AddRange(extraChecks);
        }
        return checks;
    }

    internal static string MapStatus(string? status, string[] pass)
    {
        // Only the status is lowercased, so pass values must already be lowercase. Example:
        // "Healthy" with ["healthy"] gives pass, "warning" gives fail, and null becomes "unknown".
        var s = (status ?? "unknown").ToLowerInvariant();
        if (pass.Contains(s))
        {
            return "pass";
        }
        if (s == "unknown")
        {
            return "unknown";
        }
        return "fail";
    }

    public static Dictionary<string, object> DeviceBase(string deviceUuid, string appVersion)
    {
        var ramMb = 0;
        // If the native call throws, the exception is swallowed and ram_mb is reported as 0.
        try
        {
            var mem = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            GlobalMemoryStatusEx(ref mem);
            // Example: 17179869184 bytes / 1048576 = 16384 MB.
            ramMb = (int)Math.Round(mem.TotalPhys / (1024.0 * 1024.0));
        }
        catch { ramMb = 0; }

        // manufacturer and model are always empty strings, and agent_version is fixed rather than
        // taken from the arguments.
        return new Dictionary<string, object>
        {
            ["device_uuid"] = deviceUuid,
            ["device_name"] = Environment.MachineName,
            ["windows_username"] = Environment.UserName,
            ["os_name"] = "Windows",
            ["os_version"] = Environment.OSVersion.Version.ToString(),
            ["os_build"] = RuntimeInformation.OSDescription,
            ["architecture"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["manufacturer"] = "",
            ["model"] = "",
            ["cpu_info"] = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "",
            ["ram_mb"] = ramMb,
            ["app_version"] = appVersion ?? "1.4.3",
            ["agent_version"] = "1.4.3",
        };
    }

    private static async Task<string> RunPsAsync(string command, CancellationToken ct)
    {
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // quotes in the script need no escaping.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null)
            {
                return "unknown";
            }
            // A cancelled check kills the child rather than leaving it running.
            using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
            // Reading stdout starts before the wait so the child cannot stall on a full output
            // pipe.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            var stdout = (await stdoutTask).Trim();
            // Output is returned trimmed but otherwise verbatim, so unexpected text reaches
            // MapStatus and becomes fail.
            return string.IsNullOrWhiteSpace(stdout) ? "unknown" : stdout;
        }
        catch
        {
            // Any failure, including cancellation, is returned as "unknown" rather than thrown, so
            // CollectAsync keeps going through its remaining checks.
            return "unknown";
        }
    }
}
