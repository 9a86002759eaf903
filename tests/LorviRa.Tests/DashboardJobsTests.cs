/*
 * Drives the agent's dashboard jobs end to end through its local HTTP routes. Each test queues
 * canned dashboard replies with Reply, sets a session with SetSession, then calls a /v1 route. It
 * checks both the route's answer and the request bodies the agent sent, read back with Requests.
 * Register, heartbeat, licence heartbeat, compliance, inventory and events each get a test, as do
 * the background heartbeat worker and the error path when no reply is queued. Side effects are
 * checked in files under CommonData, in the agent's config directory and in registry values.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace LorviRa.Tests;

/// <summary>
/// Every test queues its dashboard replies before calling SetSession, and only then calls a route;
/// without a session a job fails with a No session error, as another test shows.
/// </summary>
public sealed class DashboardJobsTests : AgentHarness
{

    [Fact]
    public async Task Register_posts_the_device_and_keeps_the_reply()
    {
        // config_version is a fresh GUID so no earlier policy version can match it; the reply is
        // both what /v1/refresh returns and what the agent keeps.
        Reply(SecurityApi + "register", new
        {
            device = new { id = "dev-1", status = "registered" },
            policy = new { config = new { config_version = Guid.NewGuid().ToString("N"), usb_access = "allow" } },
            heartbeat_seconds = 45
        });
        await SetSession();

        // /v1/refresh triggers the register call and passes the dashboard's reply through, so
        // device.id and heartbeat_seconds come straight from the reply above.
        var (status, result) = await Post("/v1/refresh", new { });
        Assert.Equal(HttpStatusCode.OK, status);
        Assert.Equal("dev-1", result.GetProperty("device").GetProperty("id").GetString());
        Assert.Equal(45, result.GetProperty("heartbeat_seconds").GetInt32());

        // Exactly one register request must have gone out, and its body must carry the session's
        // device UUID, the machine name, the OS name and the agent version.
        var posted = Assert.Single(Requests(SecurityApi + "register"));
        Assert.Equal(State.GetSession().DeviceUuid, posted.GetProperty("device_uuid").GetString());
        Assert.Equal(Environment.MachineName, posted.GetProperty("device_name").GetString());
        Assert.Equal("Windows", posted.GetProperty("os_name").GetString());
        Assert.Equal("1.4.3", posted.GetProperty("agent_version").GetString());

        // The kept reply shows again in /v1/status, whose keys are camelCase (heartbeatSeconds),
        // while /v1/device/status also gains a registered_at string.
        var (_, snapshot) = await Get("/v1/status");
        Assert.Equal("dev-1", snapshot.GetProperty("device").GetProperty("id").GetString());
        Assert.Equal(45, snapshot.GetProperty("heartbeatSeconds").GetInt32());
        Assert.Equal(JsonValueKind.String, (await Get("/v1/device/status")).Body.GetProperty("registered_at").ValueKind);
    }

    [Fact]
    public async Task Heartbeat_posts_posture_and_applies_the_reply()
    {
        // Three distinct 64-byte images let each file on disk be matched to its source: the avatar
        // holds bytes 0 to 63, the lock image all 1s and the desktop image all 2s.
        byte[] avatar = Enumerable.Range(0, 64).Select(i => (byte)i).ToArray();
        byte[] lockImage = Enumerable.Repeat((byte)1, 64).ToArray();
        byte[] desktopImage = Enumerable.Repeat((byte)2, 64).ToArray();
        // Only the avatar and the desktop wallpaper are served; the reply's lock_url names
        // missing.png, which is never registered.
        DashboardFile("avatars/ada.jpg", avatar);
        DashboardFile("wallpapers/desktop.png", desktopImage);
        // An older wallpaper is on disk; the new version's lock image cannot be fetched.
        var branding = Path.Combine(CommonData, "VELTEREN", "Branding");
        Directory.CreateDirectory(branding);
        File.WriteAllBytes(Path.Combine(branding, "velteren-lock.png"), lockImage);
        File.WriteAllText(Path.Combine(branding, "wallpaper-version.txt"), "w0");
        Reply(SecurityApi + "heartbeat", new
        {
            device = new { status = "active" },
            system_code = "SYS-42",
            device_handoff_secret = "handoff-1",
            assigned_user = new { assigned = true, windows_sam = "nobody", display_name = "Ada Worker", photo_url = DashboardUrl + "/avatars/ada.jpg" },
            wallpaper = new { version = "w1", lock_url = DashboardUrl + "/wallpapers/missing.png", desktop_url = DashboardUrl + "/wallpapers/desktop.png" }
        });
        // Creating the RebootRequired key is what makes the posted os_update state read pending.
        Directory.CreateDirectory(RegistryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"));
        await SetSession();

        Assert.Equal(HttpStatusCode.OK, (await Post("/v1/heartbeat", new { })).Status);

        var posted = Assert.Single(Requests(SecurityApi + "heartbeat"));
        Assert.Equal("unknown", posted.GetProperty("security").GetProperty("defender").GetString());
        Assert.Equal("pending", posted.GetProperty("security").GetProperty("os_update").GetString());
        Assert.Equal(Environment.MachineName, posted.GetProperty("network").GetProperty("hostname").GetString());

        var deviceDir = Path.Combine(CommonData, "VELTEREN", "Device");
        // The assigned user is saved to assigned-user.json, and its windows_sam, prefixed with the
        // machine name, becomes LogonUI's LastLoggedOnSAMUser.
        Assert.Contains("Ada Worker", File.ReadAllText(Path.Combine(deviceDir, "assigned-user.json")));
        Assert.Equal(Environment.MachineName + @"\nobody",
            RegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Authentication\LogonUI", "LastLoggedOnSAMUser"));
        // The avatar is polled with Eventually because its download may finish after the heartbeat
        // route has answered.
        Assert.True(await Eventually(() => File.Exists(Path.Combine(deviceDir, "avatar.jpg"))));
        Assert.Equal("{\"system_code\":\"SYS-42\"}", File.ReadAllText(Path.Combine(deviceDir, "system-code.json")));
        var secret = Path.Combine(CommonData, "VELTEREN", "Auth", "device-handoff.secret");
        Assert.Equal("handoff-1", File.ReadAllText(secret));
        // The handoff secret file must end up readable and writable by its owner only.
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(secret));

        // The splash state combines the reply's system code with the assigned user's display name
        // as profile.
        using var splash = JsonDocument.Parse(File.ReadAllText(Path.Combine(CommonData, "VELTEREN", "Splash", "state.json")));
        Assert.Equal("SYS-42", splash.RootElement.GetProperty("system_code").GetString());
        Assert.Equal("Ada Worker", splash.RootElement.GetProperty("profile").GetString());

        // The lock image download fails, so the old lock file and version w0 stay. The desktop
        // image is still replaced with the served bytes. The lock screen path points at the kept
        // file.
        Assert.Equal(lockImage, File.ReadAllBytes(Path.Combine(branding, "velteren-lock.png")));
        Assert.Equal(desktopImage, File.ReadAllBytes(Path.Combine(branding, "velteren-desktop.png")));
        Assert.Equal("w0", File.ReadAllText(Path.Combine(branding, "wallpaper-version.txt")));
        Assert.Equal(Path.Combine(branding, "velteren-lock.png"),
            RegistryValue(@"SOFTWARE\Microsoft\Windows\CurrentVersion\PersonalizationCSP", "LockScreenImagePath"));

        // A successful heartbeat records lastHeartbeatAt as a string in health.json.
        using var health = JsonDocument.Parse(File.ReadAllText(Path.Combine(AgentConstants.ConfigDirectory, "health.json")));
        Assert.Equal(JsonValueKind.String, health.RootElement.GetProperty("state").GetProperty("lastHeartbeatAt").ValueKind);
    }

    [Fact]
    public async Task A_heartbeat_reply_with_access_disabled_is_refused()
    {
        // access_disabled in the reply turns the heartbeat into a 500. The message is kept as
        // lastError, and no health.json is written.
        Reply(SecurityApi + "heartbeat", new { access_disabled = true, system_code = "SYS-42" });
        await SetSession();

        var (status, body) = await Post("/v1/heartbeat", new { });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.Equal("Device access disabled", body.GetProperty("error").GetString());
        Assert.Equal("Device access disabled", (await Get("/v1/status")).Body.GetProperty("lastError").GetString());
        Assert.False(File.Exists(Path.Combine(AgentConstants.ConfigDirectory, "health.json")));
    }

    [Fact]
    public async Task Licence_heartbeat_reports_the_stored_activation_with_hardware_inventory()
    {
        Reply(SecurityApi + "heartbeat", new { });
        Reply(LicenceApi, new { received = true });
        await SetSession();

        // With no activation stored, the licence heartbeat is skipped with reason
        // no_installation_id and nothing is sent to LicenceApi.
        var (_, before) = await Post("/v1/heartbeat", new { });
        Assert.Equal("no_installation_id", before.GetProperty("license_heartbeat").GetProperty("skipped").GetString());
        Assert.Empty(Requests(LicenceApi));

        // After a REVOKED activation is stored, the next heartbeat sends one licence heartbeat.
        // validation_state echoes the stored status, and validation_ok is false.
        await Post("/v1/activation/store", new { license_id = "lic-9", installation_id = "inst-9", license_status = "REVOKED" });
        await Post("/v1/heartbeat", new { });

        var posted = Assert.Single(Requests(LicenceApi));
        Assert.Equal("inst-9", posted.GetProperty("installation_id").GetString());
        Assert.Equal("REVOKED", posted.GetProperty("validation_state").GetString());
        Assert.False(posted.GetProperty("validation_ok").GetBoolean());
        var inventory = posted.GetProperty("inventory");
        Assert.Equal(Environment.MachineName, inventory.GetProperty("hostname").GetString());
        Assert.Equal(Environment.OSVersion.Version.ToString(), inventory.GetProperty("windows_version").GetString());
        // hardware_hash must be 64 lowercase hex characters, that is 256 bits.
        Assert.Matches("^[0-9a-f]{64}$", inventory.GetProperty("hardware_hash").GetString());
    }

    [Fact]
    public async Task Background_heartbeat_runs_by_itself_once_a_session_exists()
    {
        Reply(SecurityApi + "heartbeat", new { });
        await SetSession();
        // The worker is built on the harness's State and Ipc and started on its own; the test
        // passes once any heartbeat request appears within 20 seconds.
        var worker = new HeartbeatWorker(NullLogger<HeartbeatWorker>.Instance, State, Ipc);

        await worker.StartAsync(CancellationToken.None);
        try
        {
            Assert.True(await Eventually(() => Requests(SecurityApi + "heartbeat").Count > 0, seconds: 20));
        }
        finally
        {
            // Stopping in finally keeps a failed assertion from leaving the worker running.
            await worker.StopAsync(CancellationToken.None);
        }
    }

    [Fact]
    public async Task Compliance_posts_the_checks_for_the_dashboard_policy()
    {
        // The policy denies USB and enables the web filter with one blocked host, and the
        // compliance endpoint replies with score 90.
        Reply(SecurityApi + "status", new
        {
            policy = new { config = new { config_version = Guid.NewGuid().ToString("N"), usb_access = "deny", web_filter_enabled = true, url_blocklist = new[] { "games.example.test" } } }
        });
        Reply(SecurityApi + "compliance", new { score = 90 });
        await SetSession();

        // With this policy every local check reads healthy and the policy compliant, while
        // summary.score comes from the dashboard's reply.
        var (_, result) = await Post("/v1/compliance", new { });
        var security = result.GetProperty("security");
        Assert.Equal("healthy", security.GetProperty("usb").GetString());
        Assert.Equal("healthy", security.GetProperty("web_filter").GetString());
        Assert.Equal("healthy", security.GetProperty("app_allowlist").GetString());
        Assert.Equal("compliant", security.GetProperty("policy").GetString());
        Assert.Equal(90, result.GetProperty("summary").GetProperty("score").GetInt32());

        // A check's identifier may be under key or under name. The assertion fixes both the set of
        // ten checks and their order.
        var checks = Assert.Single(Requests(SecurityApi + "compliance")).GetProperty("checks").EnumerateArray()
            .Select(c => (c.TryGetProperty("key", out var k) ? k : c.GetProperty("name")).GetString());
        Assert.Equal(["device_registered", "agent_installed", "agent_version_supported", "defender_realtime", "firewall_enabled",
            "bitlocker_system", "secure_boot", "usb_control", "web_filter", "app_allowlist"], checks);
    }

    [Fact]
    public async Task Inventory_posts_the_apps_the_registry_lists_as_installed()
    {
        // ZetaTool has name, version and publisher, Alpha sits under the WOW6432Node uninstall
        // key, and NoName has a version but no DisplayName.
        SetRegistryValue(UninstallKey + "ZetaTool", "DisplayName", "Zeta Tool");
        SetRegistryValue(UninstallKey + "ZetaTool", "DisplayVersion", "1.2");
        SetRegistryValue(UninstallKey + "ZetaTool", "Publisher", "Zeta Inc");
        SetRegistryValue(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Alpha", "DisplayName", "Alpha App");
        SetRegistryValue(UninstallKey + "NoName", "DisplayVersion", "9.9");
        Reply(SecurityApi + "inventory", new { received = true });
        await SetSession();

        var (_, result) = await Post("/v1/inventory", new { });
        // The count is 2 because the entry without DisplayName is dropped while both uninstall
        // roots are read.
        Assert.Equal(2, result.GetProperty("count").GetInt32());

        var apps = Assert.Single(Requests(SecurityApi + "inventory")).GetProperty("apps").EnumerateArray().ToList();
        // Apps arrive in name order, Alpha App before Zeta Tool, so apps[1] is the Zeta entry.
        Assert.Equal(["Alpha App", "Zeta Tool"], apps.Select(a => a.GetProperty("name").GetString()));
        Assert.Equal("1.2", apps[1].GetProperty("version").GetString());
        Assert.Equal("Zeta Inc", apps[1].GetProperty("publisher").GetString());
        // app_instance_id is the lowercase hex SHA-1 of the lowercased display name in UTF-8: Zeta
        // Tool is hashed as zeta tool.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes("zeta tool"))).ToLowerInvariant(),
            apps[1].GetProperty("app_instance_id").GetString());
    }

    [Fact]
    public async Task Events_are_posted_as_given_or_with_their_defaults()
    {
        Reply(SecurityApi + "events", new { received = true });
        await SetSession();

        // The first event sets every field, and the second posts an empty body so that each field
        // falls back to its default.
        await Post("/v1/events", new { event_type = "app_opened", message = "Opened", severity = "low", meta = new { screen = "home" } });
        await Post("/v1/events", new { });

        var posted = Requests(SecurityApi + "events");
        Assert.Equal(2, posted.Count);
        Assert.Equal("app_opened", posted[0].GetProperty("event_type").GetString());
        Assert.Equal("Opened", posted[0].GetProperty("message").GetString());
        Assert.Equal("low", posted[0].GetProperty("severity").GetString());
        Assert.Equal("home", posted[0].GetProperty("meta").GetProperty("screen").GetString());
        Assert.Equal("agent_event", posted[1].GetProperty("event_type").GetString());
        Assert.Equal("Agent event", posted[1].GetProperty("message").GetString());
        Assert.Equal("info", posted[1].GetProperty("severity").GetString());
    }

    [Fact]
    public async Task A_dashboard_error_reaches_the_caller_as_500()
    {
        // No register reply is queued, so the dashboard call gets 404. The route then answers 500
        // with an error naming the API path and HTTP status.
        await SetSession();

        var (status, body) = await Post("/v1/refresh", new { });
        Assert.Equal(HttpStatusCode.InternalServerError, status);
        Assert.StartsWith("API /api/v1/os/security/device/register HTTP 404", body.GetProperty("error").GetString());
    }
}
