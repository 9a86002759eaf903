/*
 * Downloads lock-screen and desktop images named in heartbeat data into a branding folder. It then
 * points Windows at them through PersonalizationCSP registry values and the OEM logon background.
 * A static timestamp throttles attempts to one per 15 minutes, and a version file in the same
 * folder decides whether images are fetched again. Download and registry failures are logged or
 * reported in the result.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace LorviRa;

/// <summary>
/// Downloads OTA wallpaper assets to ProgramData and applies PersonalizationCSP + logon background (best effort).
/// </summary>
public static class WallpaperCache
{
    /// <summary>
    /// One shared client with a 45-second timeout serves all downloads.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(45) };
    /// <summary>
    /// Starts at MinValue, so the first call is never throttled.
    /// </summary>
    private static DateTime _lastUtc = DateTime.MinValue;

    public static string BrandingDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VELTEREN", "Branding");

    public static async Task<object?> MaybeApplyAsync(JsonElement? data, CancellationToken ct)
    {
        // A throttled call returns skipped even if its data has no wallpaper. For example, a call
        // 10 minutes after the last attempt is skipped.
        if ((DateTime.UtcNow - _lastUtc).TotalMinutes < 15)
        {
            return new { skipped = true, reason = "throttled" };
        }

        if (data is not { ValueKind: JsonValueKind.Object } root)
        {
            return null;
        }

        // The wallpaper object may sit at the top level or inside boot_branding; the top level
        // wins when both exist.
        var found = root.TryGetProperty("wallpaper", out var wp) && wp.ValueKind == JsonValueKind.Object;
        if (!found
            && root.TryGetProperty("boot_branding", out var bb)
            && bb.ValueKind == JsonValueKind.Object
            && bb.TryGetProperty("wallpaper", out wp)
            && wp.ValueKind == JsonValueKind.Object)
        {
            found = true;
        }

        if (!found)
        {
            return null;
        }

        // The throttle starts only here, so heartbeats without wallpaper data do not delay the
        // next attempt. A failed download still counts as an attempt.
        _lastUtc = DateTime.UtcNow;
        // ToString is used, so a JSON number 3 and the string "3" both compare as "3" against the
        // stored version.
        var version = wp.TryGetProperty("version", out var ver) ? ver.ToString() : "";
        var lockUrl = wp.TryGetProperty("lock_url", out var lu) ? lu.GetString() ?? "" : "";
        var deskUrl = wp.TryGetProperty("desktop_url", out var du) ? du.GetString() ?? "" : "";
        // Without a desktop URL, the lock image is used for both.
        if (string.IsNullOrWhiteSpace(deskUrl))
        {
            deskUrl = lockUrl;
        }

        Directory.CreateDirectory(BrandingDir);
        var lockDest = Path.Combine(BrandingDir, "velteren-lock.png");
        var deskDest = Path.Combine(BrandingDir, "velteren-desktop.png");
        var marker = Path.Combine(BrandingDir, "wallpaper-version.txt");
        var previous = File.Exists(marker) ? File.ReadAllText(marker).Trim() : "";
        var downloaded = false;
        var failed = false;

        // Downloads when the version differs from the stored one or the file is missing. A blank
        // version equals the empty text read for a missing marker file, so then only missing files
        // are fetched.
        if (!string.IsNullOrWhiteSpace(lockUrl) && (previous != version || !File.Exists(lockDest)))
        {
            var ok = await DownloadAsync(lockUrl, lockDest, ct);
            downloaded |= ok;
            failed |= !ok;
        }

        if (!string.IsNullOrWhiteSpace(deskUrl) && (previous != version || !File.Exists(deskDest)))
        {
            var ok = await DownloadAsync(deskUrl, deskDest, ct);
            downloaded |= ok;
            failed |= !ok;
        }

        // If only the lock image exists, it is copied so that both paths are filled.
        if (!File.Exists(deskDest) && File.Exists(lockDest))
        {
            File.Copy(lockDest, deskDest, overwrite: true);
        }

        if (!File.Exists(lockDest) && !File.Exists(deskDest))
        {
            return new { ok = false, reason = "no_assets" };
        }

        // Each argument falls back to the other image when its own file is absent.
        ApplyPersonalizationCsp(File.Exists(lockDest) ? lockDest : deskDest, File.Exists(deskDest) ? deskDest : lockDest);
        ApplyOemLogonBackground(File.Exists(lockDest) ? lockDest : deskDest);

        // A failed download leaves the marker at the old version, so the next run fetches again.
        if (!string.IsNullOrWhiteSpace(version) && !failed)
        {
            File.WriteAllText(marker, version);
        }

        AgentFileLog.Info("wallpaper", "applied_local", new { version, downloaded });
        return new
        {
            ok = true,
            version,
            downloaded,
            lock_path = lockDest,
            desktop_path = deskDest,
        };
    }

    /// <summary>
    /// Rejects non-success responses and bodies shorter than 32 bytes. The bytes go to a .tmp file
    /// that is then copied over the destination, so a failed temp write leaves the previous image
    /// in place. Any exception, including cancellation, returns false.
    /// </summary>
    private static async Task<bool> DownloadAsync(string url, string dest, CancellationToken ct)
    {
        try
        {
            using var res = await Http.GetAsync(url, ct);
            if (!res.IsSuccessStatusCode)
            {
                return false;
            }

            var bytes = await res.Content.ReadAsByteArrayAsync(ct);
            if (bytes.Length < 32)
            {
                return false;
            }

            var tmp = dest + ".tmp";
            await File.WriteAllBytesAsync(tmp, bytes, ct);
            File.Copy(tmp, dest, overwrite: true);
            File.Delete(tmp);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The path and URL values both get the local file path, and each status value is set to 1.
    /// </summary>
    private static void ApplyPersonalizationCsp(string lockPath, string desktopPath)
    {
        try
        {
            using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP", true);
            if (key is null)
            {
                return;
            }

            key.SetValue("LockScreenImagePath", lockPath);
            key.SetValue("LockScreenImageUrl", lockPath);
            key.SetValue("LockScreenImageStatus", 1, RegistryValueKind.DWord);
            key.SetValue("DesktopImagePath", desktopPath);
            key.SetValue("DesktopImageUrl", desktopPath);
            key.SetValue("DesktopImageStatus", 1, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            AgentFileLog.Warn("wallpaper", "csp_failed", new { error = ex.Message });
        }
    }

    /// <summary>
    /// Prefers a login JPEG in the branding folder, then a lock JPEG there. Otherwise it uses the
    /// passed image, but only if its header is JPEG. The downloaded files carry .png names, so they
    /// are used only when they actually hold JPEG data.
    /// </summary>
    private static void ApplyOemLogonBackground(string imagePath)
    {
        try
        {
            var source = Path.Combine(BrandingDir, "velteren-login.jpg");
            var fallback = Path.Combine(BrandingDir, "velteren-lock.jpg");
            var srcPath = File.Exists(source) ? source : File.Exists(fallback) ? fallback : (IsJpeg(imagePath) ? imagePath : null);
            if (srcPath is null)
            {
                return;
            }

            // The chosen image is copied into the system OOBE backgrounds folder as
            // backgroundDefault.jpg. The LogonUI and policy values below turn on the OEM
            // background for the sign-in screen.
            var destDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "oobe", "info", "backgrounds");
            Directory.CreateDirectory(destDir);
            File.Copy(srcPath, Path.Combine(destDir, "backgroundDefault.jpg"), overwrite: true);

            using var keyLogon = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", true);
            keyLogon?.SetValue("OEMBackground", 1, RegistryValueKind.DWord);

            using var keyPolicy = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Policies\Microsoft\Windows\System", true);
            keyPolicy?.SetValue("UseOEMBackground", 1, RegistryValueKind.DWord);
            keyPolicy?.SetValue("DisableAcrylicBackgroundOnLogon", 1, RegistryValueKind.DWord);
            keyPolicy?.SetValue("DisableLogonBackgroundImage", 0, RegistryValueKind.DWord);
        }
        catch (Exception ex)
        {
            AgentFileLog.Warn("wallpaper", "oem_logon_failed", new { error = ex.Message });
        }
    }

    /// <summary>
    /// Checks for the JPEG start-of-image marker, FF D8, in the first two bytes.
    /// </summary>
    private static bool IsJpeg(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        using var fs = File.OpenRead(path);
        return fs.ReadByte() == 0xFF && fs.ReadByte() == 0xD8;
    }
}
