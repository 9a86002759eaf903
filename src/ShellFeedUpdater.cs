using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace LorviRa;

/// <summary>
/// Heartbeat-driven Shell Launcher asset refresh.
/// Reads shell_launcher.version from heartbeat; when it doesn't match the local repair
/// marker, downloads the files listed in the cloud feed and re-runs repair.
/// Only activates on machines where Shell Launcher is currently enabled (i.e. shells were
/// already installed via the bundle path). Bench/test machines with SL disabled are
/// skipped — we never auto-install Shell Launcher for a tenant that didn't enable it.
/// Auto-repair gate: skipped when shell_launcher.auto_repair == false (rollout pause).
/// </summary>
public static class ShellFeedUpdater
{
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
    private static DateTime _lastAttemptUtc = DateTime.MinValue;

    /// <summary>
    /// Pulls latest.json from cloud and applies repair when the feed version differs
    /// from the local marker. Quiet failures (cloud unreachable, sha mismatch, etc.) —
    /// callers should treat the returned object as advisory. Throttled to one attempt
    /// per 30 minutes to avoid hammering the feed when the JSON isn't actually moving.
    /// </summary>
    public static async Task<object?> MaybeUpdateAsync(string apiBaseUrl, JsonElement heartbeatData, CancellationToken ct)
    {
        if ((DateTime.UtcNow - _lastAttemptUtc).TotalMinutes < 30)
        {
            return new { skipped = true, reason = "throttled" };
        }

        JsonElement sl;
        // A heartbeat without a shell_launcher object yields null rather than a skip reason.
        if (!heartbeatData.TryGetProperty("shell_launcher", out sl) || sl.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var feedVersion = sl.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        if (string.IsNullOrWhiteSpace(feedVersion))
        {
            return null;
        }

        // Only an explicit JSON false pauses repair. A missing value or any other value proceeds.
        if (sl.TryGetProperty("auto_repair", out var ar) && ar.ValueKind == JsonValueKind.False)
        {
            return new { skipped = true, reason = "auto_repair_disabled" };
        }

        var current = ShellManager.Status();
        var enabled = false;
        string? localVersion = null;
        try
        {
            // The status object is round-tripped through JSON so its fields can be read without
            // knowing its type.
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(current));
            var root = doc.RootElement;
            if (root.TryGetProperty("shell_enabled", out var en))
            {
                enabled = en.ValueKind == JsonValueKind.True;
            }
            if (root.TryGetProperty("marker", out var mk) && mk.ValueKind == JsonValueKind.Object)
            {
                if (mk.TryGetProperty("PackageVersion", out var pv))
                {
                    localVersion = pv.GetString();
                }
                // PackageVersion wins. Version is used only when PackageVersion is absent or
                // blank.
                if (string.IsNullOrWhiteSpace(localVersion) && mk.TryGetProperty("Version", out var mvv))
                {
                    localVersion = mvv.GetString();
                }
            }
        }
        catch
        {
            // Marker missing / unreadable — treat as "no local install" and bail unless enabled.
        }

        if (!enabled)
        {
            return new { skipped = true, reason = "shell_not_enabled" };
        }

        // A null local version never matches, so a missing marker leads to a download and repair.
        if (string.Equals(localVersion, feedVersion, StringComparison.OrdinalIgnoreCase))
        {
            return new { skipped = true, reason = "up_to_date", feed_version = feedVersion };
        }

        // Stamped before any network call, so failed fetches are also throttled.
        _lastAttemptUtc = DateTime.UtcNow;

        var baseUrl = apiBaseUrl.TrimEnd('/');
        var feedUrl = baseUrl + "/desktop-releases/shell-launcher/latest.json";
        string feedJson;
        JsonDocument feedDoc;
        try
        {
            feedJson = await Http.GetStringAsync(feedUrl, ct);
            feedDoc = JsonDocument.Parse(feedJson);
        }
        catch (Exception ex)
        {
            AgentFileLog.Warn("shell", "feed_fetch_failed", new { error = ex.Message, url = feedUrl });
            return new { ok = false, message = ex.Message };
        }

        // Disposes the parsed feed on every path out of the method.
        using var feedDocScope = feedDoc;
        var feedRoot = feedDoc.RootElement;

        // Download each file listed in the feed into ProgramData\package, verifying
        // the per-file sha256 the builder embedded at sign time; a file listed without one is
        // skipped. The feed itself carries no signature, so the hashes are only as trusted as
        // the feed's origin.
        var packageDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "VELTEREN", "ShellLauncher", "package");
        Directory.CreateDirectory(packageDir);
        var packageRoot = Path.GetFullPath(packageDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            + Path.DirectorySeparatorChar;

        if (feedRoot.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
        {
            foreach (var f in files.EnumerateArray())
            {
                var relPath = f.TryGetProperty("path", out var pp) ? pp.GetString() : null;
                var expected = f.TryGetProperty("sha256", out var ps) ? ps.GetString() : null;
                if (string.IsNullOrWhiteSpace(relPath)) continue;
                if (string.IsNullOrWhiteSpace(expected))
                {
                    AgentFileLog.Warn("shell", "feed_sha_missing", new { file = relPath });
                    continue;
                }
                // Leading slashes are stripped so Path.Combine does not treat the entry as rooted
                // and discard packageDir.
                var relNorm = relPath.Replace('\\', '/').TrimStart('/');
                var dest = Path.GetFullPath(Path.Combine(packageDir, relNorm.Replace('/', Path.DirectorySeparatorChar)));
                // After GetFullPath, ".." segments that leave the package folder fail this check
                // and are skipped.
                if (!dest.StartsWith(packageRoot, StringComparison.OrdinalIgnoreCase))
                {
                    AgentFileLog.Warn("shell", "feed_path_rejected", new { file = relNorm });
                    continue;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                // Cloud serves the Shell Launcher release zip extracted flat at
                // /desktop-releases/shell-launcher/<manifest-path>. Same origin as the feed.
                var fileUrl = baseUrl + "/desktop-releases/shell-launcher/" + relNorm;
                try
                {
                    var data = await Http.GetByteArrayAsync(fileUrl, ct);
                    var actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                    if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
                    {
                        AgentFileLog.Warn("shell", "feed_sha_mismatch", new { file = relNorm });
                        continue;
                    }
                    // Written only after the hash matches. A failed or mismatched file leaves any
                    // earlier copy in place.
                    await File.WriteAllBytesAsync(dest, data, ct);
                }
                catch (Exception fileEx)
                {
                    AgentFileLog.Warn("shell", "feed_file_failed", new { file = relNorm, error = fileEx.Message });
                }
            }
        }

        // Repair runs even when some files were skipped or failed, or when the feed listed no
        // files.
        var repair = ShellManager.RepairFromMarker(feedVersion);
        AgentFileLog.Info("shell", "feed_repair_attempt", new { feedVersion, localVersion, repair });
        return new { ok = true, feed_version = feedVersion, prior_version = localVersion, repair };
    }
}
