using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace LorviRa.Tests;

public sealed class DashboardDrivenTests : AgentHarness
{

    [Fact]
    public async Task Endpoint_policy_from_refresh_and_heartbeat_is_enforced_and_reported_once()
    {
        // A fresh config_version on each run. The same policy is served for register and
        // heartbeat, so both calls carry one version.
        var policy = new
        {
            config = new
            {
                config_version = Guid.NewGuid().ToString("N"),
                usb_access = "deny",
                web_filter_enabled = true,
                url_blocklist = new[] { "games.example.test" },
                blocked_apps = new[] { new { app_name = "Bad App", match_type = "name" } }
            }
        };
        Reply(SecurityApi + "register", new { policy });
        Reply(SecurityApi + "heartbeat", new { policy });
        // Lets posted events get a 200 answer instead of 404.
        Reply(SecurityApi + "events", new { received = true });
        // Lists an installed program whose DisplayName equals a blocked_apps name entry. Refresh
        // should report it along with its Publisher.
        SetRegistryValue(UninstallKey + "BadApp", "DisplayName", "Bad App");
        SetRegistryValue(UninstallKey + "BadApp", "Publisher", "Bad Corp");
        await SetSession();

        await Post("/v1/refresh", new { });

        Assert.Equal("dword:1", RegistryValue(UsbKey, "Deny_All"));
        foreach (var key in new[] { ChromeBlock, EdgeBlock })
            Assert.Contains("*://games.example.test/*", RegistryValueNames(key).Select(n => RegistryValue(key, n)));
        var posted = Assert.Single(Requests(SecurityApi + "events"));
        Assert.Equal("unauthorized_app_install", posted.GetProperty("event_type").GetString());
        Assert.Contains("Bad App", posted.GetProperty("message").GetString());
        Assert.Equal("Bad App", posted.GetProperty("meta").GetProperty("app_name").GetString());
        Assert.Equal("Bad Corp", posted.GetProperty("meta").GetProperty("publisher").GetString());
        Assert.Equal("blocked catalog match", posted.GetProperty("meta").GetProperty("reason").GetString());

        // The heartbeat carries the same policy, so the app must not be reported again and the
        // event count stays at one.
        await Post("/v1/heartbeat", new { });
        Assert.Single(Requests(SecurityApi + "events"));
    }

    [Fact]
    public async Task Shell_launcher_feed_repair_fetches_the_package_and_reapplies_the_shell()
    {
        await SetSession();
        await EnableShell();
        // With auto_repair false the heartbeat reports auto_repair_disabled instead of fetching
        // the package.
        Reply(SecurityApi + "heartbeat", new { shell_launcher = new { version = "2.0.0", auto_repair = false } });
        var (_, paused) = await Post("/v1/heartbeat", new { });
        Assert.Equal("auto_repair_disabled", paused.GetProperty("shell_feed").GetProperty("reason").GetString());

        var launcher = Encoding.UTF8.GetBytes("launcher 2.0.0");
        DashboardFile("desktop-releases/shell-launcher/bin/launcher.txt", launcher);
        DashboardFile("desktop-releases/shell-launcher/tampered.txt", Encoding.UTF8.GetBytes("tampered"));
        DashboardFile("desktop-releases/shell-launcher/unhashed.txt", Encoding.UTF8.GetBytes("unhashed"));
        // Of the four entries, only the first, with a correct hash, may be installed. The others
        // have a wrong hash, an empty hash, or a path leading out of the package folder.
        DashboardFile("desktop-releases/shell-launcher/latest.json", JsonSerializer.SerializeToUtf8Bytes(new
        {
            version = "2.0.0",
            files = new[]
            {
                new { path = "bin/launcher.txt", sha256 = Convert.ToHexString(SHA256.HashData(launcher)) },
                new { path = "tampered.txt", sha256 = new string('0', 64) },
                new { path = "unhashed.txt", sha256 = "" },
                new { path = "../escaped.txt", sha256 = "" }
            }
        }));
        // auto_repair is left out here, and the asserts below expect the repair to run.
        Reply(SecurityApi + "heartbeat", new { shell_launcher = new { version = "2.0.0" } });

        var (_, result) = await Post("/v1/heartbeat", new { });
        var feed = result.GetProperty("shell_feed");
        Assert.True(feed.GetProperty("ok").GetBoolean());
        Assert.True(feed.GetProperty("repair").GetProperty("ok").GetBoolean());
        var shellLauncher = Path.Combine(CommonData, "VELTEREN", "ShellLauncher");
        Assert.Equal(launcher, File.ReadAllBytes(Path.Combine(shellLauncher, "package", "bin", "launcher.txt")));
        Assert.False(File.Exists(Path.Combine(shellLauncher, "package", "tampered.txt")));
        Assert.False(File.Exists(Path.Combine(shellLauncher, "package", "unhashed.txt")));
        // From package, ../escaped.txt resolves to the ShellLauncher folder itself, so its absence
        // there shows the entry was refused.
        Assert.False(File.Exists(Path.Combine(shellLauncher, "escaped.txt")));
        var (_, status) = await Get("/v1/shell/status");
        Assert.True(status.GetProperty("shell_enabled").GetBoolean());
        // The shell status marker records the repaired package version, which comes from the
        // manifest.
        Assert.Equal("2.0.0", status.GetProperty("marker").GetProperty("PackageVersion").GetString());
    }

    [Fact]
    public async Task Remote_deregister_acks_disables_the_shell_and_uninstalls()
    {
        var uninstalled = Path.Combine(Dashboard.Folder, "uninstalled");
        var selfUninstall = Path.Combine(Path.GetTempPath(), "velteren-agent-self-uninstall.cmd");
        // Deleted first, so the content check below only sees a script written during this test.
        File.Delete(selfUninstall);
        SetRegistryValue(UninstallKey + "VelterenOS", "DisplayName", "VELTEREN OS");
        // An unquoted uninstaller path under a folder whose name has a space.
        var uninstaller = Path.Combine(Dashboard.Folder, "VELTEREN OS", "uninstall");
        Directory.CreateDirectory(Path.GetDirectoryName(uninstaller)!);
        // The script creates the file named by its first argument. That file existing shows the
        // uninstaller ran with the marker path as its argument.
        File.WriteAllText(uninstaller, "#!/bin/sh\ntouch \"$1\"\n");
        File.SetUnixFileMode(uninstaller, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Left unquoted, so a split at the first space would cut the program path at the folder
        // name.
        SetRegistryValue(UninstallKey + "VelterenOS", "QuietUninstallString", $"{uninstaller} {uninstalled}");
        Reply(SecurityApi + "heartbeat", new { });
        // The licence heartbeat hands over a pending uninstall_stack action for the agent to carry
        // out and acknowledge.
        Reply(LicenceApi, new { pending_action = new { action = "uninstall_stack" } });
        await SetSession();
        await EnableShell();
        await Post("/v1/activation/store", new { license_id = "lic-5", installation_id = "inst-5", license_status = "REVOKED" });

        var (_, result) = await Post("/v1/heartbeat", new { });

        var deregister = result.GetProperty("license_heartbeat").GetProperty("deregister");
        Assert.True(deregister.GetProperty("ok").GetBoolean());
        Assert.Equal("completed", deregister.GetProperty("status").GetString());
        Assert.Contains("uninstall_agent", deregister.GetProperty("steps_done").EnumerateArray().Select(s => s.GetString()));
        var acks = Acks();
        // Two acks in order: started before any step runs, and completed afterwards.
        Assert.Equal(["started", "completed"], acks.Select(a => a.GetProperty("status").GetString()));
        // The completed ack lists disable_shell then uninstall_os, while the IPC result's steps
        // also include uninstall_agent.
        Assert.Equal(["disable_shell", "uninstall_os"], acks[1].GetProperty("steps_done").EnumerateArray().Select(s => s.GetString()));
        Assert.False((await Get("/v1/shell/status")).Body.GetProperty("shell_enabled").GetBoolean());
        Assert.True(File.Exists(uninstalled));
        // The script written to the temp folder deletes the service under the name Program
        // registers.
        Assert.Contains("sc delete LorviRa", File.ReadAllText(selfUninstall));

        // force_uninstall with no such product listed ends partial.
        Directory.Delete(RegistryKey(UninstallKey + "VelterenOS"), recursive: true);
        // A bare force_uninstall flag starts the deregistration again, this time with no product
        // entry left to uninstall.
        Reply(LicenceApi, new { force_uninstall = true });
        var (_, again) = await Post("/v1/heartbeat", new { });
        Assert.Equal("partial", again.GetProperty("license_heartbeat").GetProperty("deregister").GetProperty("status").GetString());
        var final = Acks().Last();
        Assert.Equal("partial", final.GetProperty("status").GetString());
        // The detail names the failing step, as uninstall_os: followed by a not-found message.
        Assert.Matches("uninstall_os: .*not found", final.GetProperty("detail").GetString());
    }

    /// <summary>
    /// Picks the pending_action_ack objects from the licence heartbeat bodies, in the order the
    /// dashboard logged them.
    /// </summary>
    private List<JsonElement> Acks() =>
        Requests(LicenceApi)
            .Where(b => b.TryGetProperty("pending_action_ack", out _))
            .Select(b => b.GetProperty("pending_action_ack"))
            .ToList();
}
