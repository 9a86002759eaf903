/*
 * Tests two Windows-facing parts against the harness registry: the shell launcher through its
 * /v1/shell routes, and PolicyEnforcer.Apply called directly. Values are read back with
 * RegistryValue and RegistryValueNames. RegistryKey maps a key path to a directory, so
 * Directory.Exists shows whether a key exists, and a plain file at a key's path keeps that key
 * from being created.
 */
using System.Net;
using System.Text.Json;
using Xunit;

namespace LorviRa.Tests;

public sealed class ShellLauncherTests : AgentHarness
{
    [Fact]
    public async Task Enable_shows_in_status_and_disable_turns_it_off()
    {
        // Enabling without confirm_recovery_account is refused with 400. With it set, an unknown
        // employee account fails with account_resolve_failed.
        var (refused, body) = await Post("/v1/shell/enable", new { employee_account = "nobody", servicing_account = "root", shell_path = "/bin/sh" });
        Assert.Equal(HttpStatusCode.BadRequest, refused);
        Assert.Equal("confirm_recovery_account_required", body.GetProperty("error").GetString());

        var (_, unknown) = await Post("/v1/shell/enable", new { employee_account = "no-such-user", servicing_account = "root", shell_path = "/bin/sh", confirm_recovery_account = true });
        Assert.Equal("account_resolve_failed", unknown.GetProperty("error").GetString());

        // A successful enable stores a marker holding the employee's SID and writes the shell path
        // under WESL_UserSetting for that SID.
        var (enabled, _) = await EnableShell();
        Assert.Equal(HttpStatusCode.OK, enabled);
        var (_, status) = await Get("/v1/shell/status");
        Assert.True(status.GetProperty("shell_enabled").GetBoolean());
        Assert.True(status.GetProperty("wesl_present").GetBoolean());
        var sid = status.GetProperty("marker").GetProperty("EmployeeSid").GetString();
        Assert.Equal("/bin/sh", RegistryValue(@"SOFTWARE\WESL_UserSetting\" + sid, "Shell"));

        // Naming another account removes that account's shell, not the stored one.
        var (_, other) = await Post("/v1/shell/disable", new { employee_account = "root", confirm_recovery_account = true });
        Assert.True(other.GetProperty("ok").GetBoolean());
        Assert.Equal("/bin/sh", RegistryValue(@"SOFTWARE\WESL_UserSetting\" + sid, "Shell"));
        Assert.Equal("S-1-22-1-0", RegistryValue(ShellManager.MarkerKeyPath, "EmployeeSid"));

        await EnableShell();
        // Disabling with no employee_account acts on the stored marker: shell_enabled turns off
        // and the Shell value under that SID is deleted.
        var (disabled, _) = await Post("/v1/shell/disable", new { confirm_recovery_account = true });
        Assert.Equal(HttpStatusCode.OK, disabled);
        Assert.False((await Get("/v1/shell/status")).Body.GetProperty("shell_enabled").GetBoolean());
        Assert.Null(RegistryValue(@"SOFTWARE\WESL_UserSetting\" + sid, "Shell"));
    }
}

public sealed class PolicyEnforcerTests : AgentHarness
{
    /// <summary>
    /// The config is nested under a config property and serialised to a JsonElement, the shape
    /// Apply reads.
    /// </summary>
    private static PolicyEnforcer.EnforceResult Apply(object config) =>
        PolicyEnforcer.Apply(JsonSerializer.SerializeToElement(new { config }));

    /// <summary>
    /// Each call gets a new version, because Apply reports a version it has already applied as
    /// unchanged.
    /// </summary>
    private static string NewVersion() => Guid.NewGuid().ToString("N");

    [Fact]
    public void Usb_modes_leave_exactly_their_deny_values()
    {
        Assert.Equal("pass", Apply(new { config_version = NewVersion(), usb_access = "deny" }).UsbResult);
        // Each mode must leave exactly its own values: deny sets all four, readonly keeps
        // Deny_Execute and Deny_Write, and allow removes every one. Values left by the previous
        // mode are cleared.
        Assert.Equal(["Deny_All", "Deny_Execute", "Deny_Read", "Deny_Write"], RegistryValueNames(UsbKey));
        Assert.Equal("dword:1", RegistryValue(UsbKey, "Deny_All"));

        Apply(new { config_version = NewVersion(), usb_access = "readonly" });
        Assert.Equal(["Deny_Execute", "Deny_Write"], RegistryValueNames(UsbKey));

        Apply(new { config_version = NewVersion(), usb_access = "allow" });
        Assert.Empty(RegistryValueNames(UsbKey));
    }

    [Fact]
    public void Web_filter_writes_both_browsers_blocklists_and_clears_them_when_disabled()
    {
        var result = Apply(new { config_version = NewVersion(), web_filter_enabled = true, url_blocklist = new[] { "https://games.example.test/x" } });
        Assert.Equal("pass", result.WebResult);
        foreach (var key in new[] { ChromeBlock, EdgeBlock })
        {
            var values = RegistryValueNames(key).Select(n => RegistryValue(key, n)).ToList();
            Assert.Contains("*://games.example.test/*", values);
            Assert.Contains("*://*.games.example.test/*", values);
        }

        // Disabling the filter removes the Chrome and Edge blocklist keys entirely, not just their
        // values.
        Apply(new { config_version = NewVersion(), web_filter_enabled = false, url_blocklist = new[] { "games.example.test" } });
        Assert.False(Directory.Exists(RegistryKey(ChromeBlock)));
        Assert.False(Directory.Exists(RegistryKey(EdgeBlock)));
    }

    [Fact]
    public void A_failed_usb_write_is_retried_by_the_next_run_with_the_same_version()
    {
        // A file where the key's folder belongs: the stand-in registry cannot create the key.
        var parent = RegistryKey(@"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices");
        Directory.CreateDirectory(Path.GetDirectoryName(parent)!);
        File.WriteAllText(parent, "");
        var config = new { config_version = NewVersion(), usb_access = "deny" };
        // With the blocking file removed, applying the same config and version again must apply
        // it, so a failed version is not recorded as done.
        Assert.Equal("fail", Apply(config).UsbResult);

        File.Delete(parent);
        var retried = Apply(config);
        Assert.True(retried.Applied);
        Assert.Equal("pass", retried.UsbResult);
        Assert.Equal("dword:1", RegistryValue(UsbKey, "Deny_All"));
    }

    [Fact]
    public void The_same_config_version_again_is_reported_unchanged()
    {
        // Applying one config twice gives Applied false and UsbDetail unchanged on the second run,
        // which still reports the configured usb_access.
        var config = new { config_version = NewVersion(), usb_access = "deny" };
        Assert.True(Apply(config).Applied);
        var again = Apply(config);
        Assert.False(again.Applied);
        Assert.Equal("unchanged", again.UsbDetail);
        Assert.Equal("deny", again.UsbAccess);
    }
}
