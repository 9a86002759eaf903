/*
 * Lists installed programs by running a PowerShell script over the machine-wide (native and
 * 32-bit) and current-user Uninstall registry keys. The script's JSON becomes anonymous objects
 * keyed by a name-derived id. Any failure, including cancellation, produces an empty list instead
 * of an exception.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorviRa;

public static class InventoryCollector
{
    public static async Task<List<object>> CollectAsync(int limit, CancellationToken ct)
    {
        // The limit is clamped to 1..200, so 0 becomes 1 and 500 becomes 200. Rows are
        // deduplicated by name. ConvertTo-Json emits a bare object when only one row remains,
        // which is why both the array and the object shapes are handled below.
        var ps = @"
$ErrorActionPreference = 'SilentlyContinue'
$paths = @(
  'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*',
  'HKLM:\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\*',
  'HKCU:\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\*'
)
$rows = foreach ($p in $paths) {
  Get-ItemProperty $p | Where-Object { $_.DisplayName } | ForEach-Object {
    [PSCustomObject]@{
      name = [string]$_.DisplayName
      version = [string]$_.DisplayVersion
      publisher = [string]$_.Publisher
      location = [string]$_.InstallLocation
    }
  }
}
$rows | Sort-Object name -Unique | Select-Object -First " + Math.Max(1, Math.Min(limit, 200)) + @" | ConvertTo-Json -Compress
";
        var raw = await RunPsAsync(ps.Trim(), ct);
        if (string.IsNullOrWhiteSpace(raw)) return new List<object>();
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var list = new List<object>();
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var name = el.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    // The id is the lowercase hex SHA-1 of the lowercased full name, so names that
                    // differ only in case share an id. SHA-1 hex is exactly 40 characters, so the
                    // slice keeps all of it. The name itself is cut to 190 characters only after
                    // hashing.
                    var id = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()))).ToLowerInvariant()[..40];
                    list.Add(new
                    {
                        app_instance_id = id,
                        name = name.Length > 190 ? name[..190] : name,
                        version = el.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                        publisher = el.TryGetProperty("publisher", out var p) ? p.GetString() ?? "" : "",
                        location = el.TryGetProperty("location", out var l) ? l.GetString() ?? "" : "",
                    });
                }
            }
            else if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // Handles the single-row case, where the output is one JSON object instead of an
                // array.
                var name = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (!string.IsNullOrWhiteSpace(name))
                {
                    var id = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(name.ToLowerInvariant()))).ToLowerInvariant()[..40];
                    list.Add(new
                    {
                        app_instance_id = id,
                        name = name.Length > 190 ? name[..190] : name,
                        version = doc.RootElement.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                        publisher = doc.RootElement.TryGetProperty("publisher", out var p) ? p.GetString() ?? "" : "",
                        location = doc.RootElement.TryGetProperty("location", out var l) ? l.GetString() ?? "" : "",
                    });
                }
            }
            return list;
        }
        catch
        {
            // Output that is not valid JSON also gives an empty list.
            return new List<object>();
        }
    }

    private static async Task<string> RunPsAsync(string command, CancellationToken ct)
    {
        try
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            var encoded = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(command));
            var psi = new ProcessStartInfo
            {
                FileName = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
                Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using var proc = Process.Start(psi);
            if (proc == null) return "";
            // A cancelled collection kills the child rather than leaving it running.
            using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch { } });
            // Standard output is read to the end before waiting for exit, so a large result cannot
            // stall the child on a full pipe.
            var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
            await proc.WaitForExitAsync(ct);
            return (stdout ?? "").Trim();
        }
        catch
        {
            return "";
        }
    }
}
