/*
 * Assigns a custom shell to an employee account through the Windows Shell Launcher WMI class, and
 * records what was applied in a machine-wide registry marker. Enable resolves both account names
 * to SIDs. It then sets the custom shell for the employee, sets Explorer for the servicing
 * account, and turns the feature on. Disable removes the employee assignment, and optionally the
 * servicing assignment and the feature itself. The marker is the shared state: Status reads it,
 * RepairFromMarker replays Enable from it, and Disable and ForceDisable fall back to its stored
 * account and SIDs. Each WMI call is first tried with named input parameters, and retried with a
 * positional argument array if that throws.
 */
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;

namespace LorviRa;

/// <summary>
/// Windows Shell Launcher v2 (WESL_UserSetting) — assigns VELTEREN OS as employee shell.
/// No registry fallback: if WESL_UserSetting is missing, enable is blocked.
/// </summary>
public static class ShellManager
{
    /// <summary>
    /// Shell executable used when neither the request nor the marker gives a path. Enable proceeds
    /// only if the chosen file exists.
    /// </summary>
    public const string DefaultShellPath = @"C:\Program Files\VELTEREN OS\VELTEREN OS.exe";
    public const string DefaultExplorerPath = @"C:\Windows\explorer.exe";
    /// <summary>
    /// Account given Explorer as its shell so the device can still be serviced. It is resolved to a
    /// SID like any other account name.
    /// </summary>
    public const string DefaultServicingAccount = "VELTEREN-IT";
    /// <summary>
    /// Key under HKEY_LOCAL_MACHINE whose values record what Enable or Disable last applied.
    /// Status, RepairFromMarker and ForceDisable decide from these values alone.
    /// </summary>
    public const string MarkerKeyPath = @"SOFTWARE\VELTEREN\Enterprise\ShellLauncher";

    /// <summary>
    /// Local WMI namespace that hosts the Shell Launcher class. GetWeslClass connects here on every
    /// call.
    /// </summary>
    private const string WeslNamespace = @"\\.\root\standardcimv2\embedded";
    private const string WeslClass = "WESL_UserSetting";

    /// <summary>
    /// Reports readiness and state without changing anything. shell_enabled comes from the marker,
    /// not from a live WMI query. It is true when Enabled is "1" or Status is "ACTIVE", compared
    /// case-insensitively.
    /// </summary>
    public static object Status()
    {
        var weslPresent = TestWeslPresent();
        var marker = ReadMarker();
        var skuHint = IsSupportedSkuHint();
        return new
        {
            ok = true,
            wesl_present = weslPresent,
            sku_supported = skuHint,
            shell_enabled = marker is not null && (
                EqualsIgnore(GetMarkerString(marker, "Enabled"), "1")
                || EqualsIgnore(GetMarkerString(marker, "Status"), "ACTIVE")),
            marker = marker!,
            shell_path = DefaultShellPath,
            shell_exe_present = File.Exists(DefaultShellPath),
            password_login_model = "VELTEREN password login after Windows logon (SSO not used)",
            note = weslPresent
                ? "Shell Launcher component present"
                : "WESL_UserSetting missing — install Shell Launcher on Enterprise/Education/IoT Enterprise",
        };
    }

    public static object Enable(JsonShellEnableRequest? req)
    {
        // Without the acknowledgement, nothing is checked or changed.
        if (req is null || !req.ConfirmRecoveryAccount)
        {
            return Fail("confirm_recovery_account_required",
                "Pass confirm_recovery_account=true after verifying the servicing account can sign in with Explorer.");
        }

        var employee = (req.EmployeeAccount ?? "").Trim();
        if (string.IsNullOrWhiteSpace(employee))
        {
            return Fail("employee_account_required", "employee_account is required (DOMAIN\\user or local user).");
        }

        // A blank or whitespace servicing account falls back to the default; a supplied one is
        // trimmed.
        var servicing = string.IsNullOrWhiteSpace(req.ServicingAccount)
            ? DefaultServicingAccount
            : req.ServicingAccount.Trim();
        var shellPath = string.IsNullOrWhiteSpace(req.ShellPath) ? DefaultShellPath : req.ShellPath.Trim();

        if (!File.Exists(shellPath))
        {
            return Fail("shell_exe_missing", $"Shell EXE not found: {shellPath}. Install VELTEREN OS first.");
        }

        // This is checked after the file test, so a missing executable is reported first, even on
        // a device without Shell Launcher.
        if (!TestWeslPresent())
        {
            return Fail("wesl_missing",
                "Shell Launcher component missing (WESL_UserSetting). No registry fallback.");
        }

        string employeeSid;
        string servicingSid;
        // Both SIDs are resolved before any WMI change, so an unknown account aborts with nothing
        // applied. NTAccount.Translate throws when it cannot map a name.
        try
        {
            employeeSid = ResolveSid(employee);
            servicingSid = ResolveSid(servicing);
        }
        catch (Exception ex)
        {
            return Fail("account_resolve_failed", ex.Message);
        }

        // Only 0, 1 or 2 pass through; null or any other value becomes 0. For example, 5 becomes 0
        // and 2 stays 2. The same action is used for both accounts.
        var defaultAction = (uint)(req.ShellReturnCodeAction is >= 0 and <= 2 ? req.ShellReturnCodeAction.Value : 0);

        try
        {
            using var cls = GetWeslClass();
            var ret = InvokeSetCustomShell(cls, employeeSid, shellPath, defaultAction);
            if (ret != 0)
            {
                return Fail("set_custom_shell_failed", $"SetCustomShell returned {ret}");
            }

            // A failure here is only logged. The employee shell stays assigned and enabling
            // continues, so the servicing account may be left without Explorer.
            var servicingRet = InvokeSetCustomShell(cls, servicingSid, DefaultExplorerPath, defaultAction);
            if (servicingRet != 0)
            {
                AgentFileLog.Warn("shell", "servicing_shell_warning", new { ret = servicingRet });
            }

            // The feature is switched on only after the employee assignment succeeded. If this
            // step fails, the assignments above stay in WMI and no ACTIVE marker is written.
            var enabledRet = InvokeSetEnabled(cls, true);
            if (enabledRet != 0)
            {
                return Fail("set_enabled_failed", $"SetEnabled(true) returned {enabledRet}");
            }

            // Values are merged into the existing key. Names not listed here, such as LastError or
            // DisabledAt from earlier runs, are left in place.
            WriteMarker(new Dictionary<string, object?>
            {
                ["Enabled"] = 1,
                ["EmployeeAccount"] = employee,
                ["EmployeeSid"] = employeeSid,
                ["EmployeeShellPath"] = shellPath,
                ["ShellPath"] = shellPath,
                ["ServicingAccount"] = servicing,
                ["ServicingSid"] = servicingSid,
                ["Version"] = "1.4.3",
                ["PackageVersion"] = "1.4.3",
                ["AppliedAt"] = DateTime.UtcNow.ToString("o"),
                ["Status"] = "ACTIVE",
                ["PasswordLogin"] = "required",
            });

            AgentFileLog.Info("shell", "shell_enabled", new { employee, servicing, shellPath });
            return new
            {
                ok = true,
                shell_enabled = true,
                employee_account = employee,
                employee_sid = employeeSid,
                servicing_account = servicing,
                shell_path = shellPath,
                hint = "Shell Launcher applied. Sign out the employee account to verify. Use VELTEREN password login (not Windows SSO).",
                rollback = "POST /v1/shell/disable with confirm_recovery_account=true",
            };
        }
        catch (Exception ex)
        {
            // Only Status, LastError and UpdatedAt are overwritten. If an earlier run left Enabled
            // at 1, the marker still counts as enabled in Status and RepairFromMarker, even though
            // Status is now ERROR.
            WriteMarker(new Dictionary<string, object?>
            {
                ["Status"] = "ERROR",
                ["LastError"] = ex.Message,
                ["UpdatedAt"] = DateTime.UtcNow.ToString("o"),
            });
            AgentFileLog.Error("shell", "shell_enable_failed", new { error = ex.Message });
            return Fail("shell_enable_failed", ex.Message);
        }
    }

    /// <summary>Re-apply WESL from marker.</summary>
    public static object RepairFromMarker(string? packageVersion = null)
    {
        // Repair runs only when the marker counts as enabled. It goes through the full Enable
        // path: SIDs are resolved again, the return-code action falls back to 0 because it is not
        // passed, and a successful run rewrites the marker.
        var marker = ReadMarker();
        if (marker is null
            || !(EqualsIgnore(GetMarkerString(marker, "Enabled"), "1") || EqualsIgnore(GetMarkerString(marker, "Status"), "ACTIVE")))
        {
            return Fail("shell_not_enabled", "Shell Launcher is not enabled on this device; auto-repair skipped.");
        }

        var employee = GetMarkerString(marker, "EmployeeAccount") ?? "";
        var servicing = GetMarkerString(marker, "ServicingAccount") ?? DefaultServicingAccount;
        // EmployeeShellPath is preferred, then ShellPath, then the default. Enable writes both
        // names with the same value.
        var shellPath = GetMarkerString(marker, "EmployeeShellPath") ?? GetMarkerString(marker, "ShellPath") ?? DefaultShellPath;
        if (string.IsNullOrWhiteSpace(employee))
        {
            return Fail("employee_account_missing", "Marker missing EmployeeAccount; cannot auto-repair.");
        }

        var result = Enable(new JsonShellEnableRequest
        {
            EmployeeAccount = employee,
            ServicingAccount = servicing,
            ShellPath = shellPath,
            ConfirmRecoveryAccount = true,
        });

        // This is written after Enable whatever its result, so PackageVersion can change even when
        // the repair failed.
        if (!string.IsNullOrWhiteSpace(packageVersion))
        {
            WriteMarker(new Dictionary<string, object?>
            {
                ["PackageVersion"] = packageVersion,
                ["UpdatedAt"] = DateTime.UtcNow.ToString("o"),
            });
        }

        return result;
    }

    /// <summary>
    /// Removes the employee's custom shell, optionally the servicing assignment and the feature,
    /// then marks the marker DISABLED. Non-zero WMI return codes are only logged as warnings. So ok
    /// true means every call ran without throwing, not that each returned 0.
    /// </summary>
    public static object Disable(JsonShellDisableRequest? req)
    {
        if (req is null || !req.ConfirmRecoveryAccount)
        {
            return Fail("confirm_recovery_account_required",
                "Pass confirm_recovery_account=true after verifying the servicing account can sign in with Explorer.");
        }

        var marker = ReadMarker();
        // A blank request account falls back to the marker's EmployeeAccount.
        var employee = (req.EmployeeAccount ?? "").Trim();
        if (string.IsNullOrWhiteSpace(employee))
        {
            employee = GetMarkerString(marker, "EmployeeAccount") ?? "";
        }

        // Proceeds when either an account name or a stored SID exists. With only the SID, the
        // block below uses it without resolving any name.
        if (string.IsNullOrWhiteSpace(employee) && string.IsNullOrWhiteSpace(GetMarkerString(marker, "EmployeeSid")))
        {
            return Fail("employee_account_required", "employee_account required (or enable marker must exist).");
        }

        if (!TestWeslPresent())
        {
            return Fail("wesl_missing", "Shell Launcher component missing — cannot remove via WESL.");
        }

        string employeeSid;
        try
        {
            // The stored SID belongs to the marker's account; another account is resolved.
            employeeSid = string.IsNullOrWhiteSpace(employee) || EqualsIgnore(GetMarkerString(marker, "EmployeeAccount"), employee)
                ? GetMarkerString(marker, "EmployeeSid") ?? ""
                : "";
            // Resolution happens when the request names another account than the marker, or the
            // marker has no SID. A blank name never gets here, because the check above requires a
            // stored SID whenever the name is blank.
            if (string.IsNullOrWhiteSpace(employeeSid))
            {
                employeeSid = ResolveSid(employee);
            }
        }
        catch (Exception ex)
        {
            return Fail("account_resolve_failed", ex.Message);
        }

        // The servicing SID comes only from the marker. Without it, the servicing assignment is
        // left alone even when its removal is requested.
        var servicingSid = GetMarkerString(marker, "ServicingSid") ?? "";

        try
        {
            using var cls = GetWeslClass();
            // A non-zero return is only logged, so the marker below is still set to DISABLED.
            var ret = InvokeRemoveCustomShell(cls, employeeSid);
            if (ret != 0)
            {
                AgentFileLog.Warn("shell", "remove_employee_warning", new { ret });
            }

            if (req.RemoveServicingAssignment && !string.IsNullOrWhiteSpace(servicingSid))
            {
                var servicingRet = InvokeRemoveCustomShell(cls, servicingSid);
                if (servicingRet != 0)
                {
                    AgentFileLog.Warn("shell", "remove_servicing_warning", new { ret = servicingRet });
                }
            }

            if (req.DisableFeature)
            {
                var enabledRet = InvokeSetEnabled(cls, false);
                if (enabledRet != 0)
                {
                    AgentFileLog.Warn("shell", "set_enabled_false_warning", new { ret = enabledRet });
                }
            }

            // Written even when WMI calls returned errors. EmployeeAccount is blank here when only
            // the stored SID was used. The servicing values stay as they were.
            WriteMarker(new Dictionary<string, object?>
            {
                ["Enabled"] = 0,
                ["Status"] = "DISABLED",
                ["DisabledAt"] = DateTime.UtcNow.ToString("o"),
                ["EmployeeAccount"] = employee,
                ["EmployeeSid"] = employeeSid,
            });

            AgentFileLog.Info("shell", "shell_disabled", new { employee });
            return new
            {
                ok = true,
                shell_enabled = false,
                employee_account = employee,
                hint = "Custom shell removed for employee. Sign out / reboot to restore Explorer for that account.",
            };
        }
        catch (Exception ex)
        {
            AgentFileLog.Error("shell", "shell_disable_failed", new { error = ex.Message });
            return Fail("shell_disable_failed", ex.Message);
        }
    }

    /// <summary>
    /// Disables using only marker data and asks for every optional step: removing the servicing
    /// assignment and turning the feature off. A blank marker account is passed as null, so Disable
    /// reads the marker again and can fall back to the stored SID.
    /// </summary>
    public static object ForceDisable()
    {
        var marker = ReadMarker();
        var employee = GetMarkerString(marker, "EmployeeAccount") ?? "";
        return Disable(new JsonShellDisableRequest
        {
            EmployeeAccount = string.IsNullOrWhiteSpace(employee) ? null : employee,
            ConfirmRecoveryAccount = true,
            DisableFeature = true,
            RemoveServicingAssignment = true,
        });
    }

    /// <summary>
    /// Shared failure shape: ok false, a machine-readable error code and a human-readable message.
    /// </summary>
    private static object Fail(string code, string message) => new
    {
        ok = false,
        error = code,
        message,
    };

    private static bool EqualsIgnore(string? a, string b) =>
        string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Presence is decided by whether connecting to the namespace and fetching the class throws.
    /// Any exception counts as absent.
    /// </summary>
    public static bool TestWeslPresent()
    {
        try
        {
            using var cls = GetWeslClass();
            return cls is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lowercases the OS caption and looks for "enterprise", "education" or "iot". For example,
    /// "Microsoft Windows 11 Enterprise" returns true. Query errors give false.
    /// </summary>
    private static bool IsSupportedSkuHint()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Caption, OperatingSystemSKU FROM Win32_OperatingSystem");
            foreach (ManagementObject os in searcher.Get())
            {
                var caption = (os["Caption"]?.ToString() ?? "").ToLowerInvariant();
                if (caption.Contains("enterprise") || caption.Contains("education") || caption.Contains("iot"))
                {
                    return true;
                }
            }
        }
        catch
        {
            // best-effort
        }

        return false;
    }

    /// <summary>
    /// Connect and Get throw when the namespace or class is missing, which is how TestWeslPresent
    /// detects absence. The caller disposes the returned class.
    /// </summary>
    private static ManagementClass GetWeslClass()
    {
        var scope = new ManagementScope(WeslNamespace);
        scope.Connect();
        var path = new ManagementPath(WeslClass);
        var cls = new ManagementClass(scope, path, null);
        cls.Get();
        return cls;
    }

    /// <summary>
    /// Fills input parameters by name where the names are found and by position otherwise. Sid, or
    /// else the first parameter, gets the SID, and Shell, or else the second, gets the path.
    /// Parameters whose names contain App or CustomReturn are set to null. Any DefaultAction
    /// parameter gets the action.
    /// </summary>
    private static uint InvokeSetCustomShell(ManagementClass cls, string sid, string shellPath, uint defaultAction)
    {
        try
        {
            var inParams = cls.GetMethodParameters("SetCustomShell");
            var paramNames = inParams.Properties.Cast<PropertyData>().Select(static p => p.Name).ToList();
            if (paramNames.Any(static n => n.Equals("Sid", StringComparison.OrdinalIgnoreCase)))
            {
                inParams["Sid"] = sid;
            }
            else if (paramNames.Count > 0)
            {
                inParams[paramNames[0]] = sid;
            }

            if (paramNames.Any(static n => n.Equals("Shell", StringComparison.OrdinalIgnoreCase)))
            {
                inParams["Shell"] = shellPath;
            }
            else if (paramNames.Count > 1)
            {
                inParams[paramNames[1]] = shellPath;
            }

            foreach (var name in paramNames)
            {
                if (name.Contains("App", StringComparison.OrdinalIgnoreCase)
                    || name.Contains("CustomReturn", StringComparison.OrdinalIgnoreCase))
                {
                    inParams[name] = null;
                }

                if (name.Contains("DefaultAction", StringComparison.OrdinalIgnoreCase))
                {
                    inParams[name] = defaultAction;
                }
            }

            // Positional fallback for the action. It needs at least five parameters and uses index
            // 4, the same slot the array form below uses.
            if (!paramNames.Any(static n => n.Contains("DefaultAction", StringComparison.OrdinalIgnoreCase))
                && paramNames.Count >= 5)
            {
                inParams[paramNames[4]] = defaultAction;
            }

            var outParams = cls.InvokeMethod("SetCustomShell", inParams, null);
            return ReadReturnValue(outParams);
        }
        catch (ManagementException)
        {
            // The array form returns the method's ReturnValue itself.
            return Convert.ToUInt32(cls.InvokeMethod("SetCustomShell", new object?[] { sid, shellPath, null, null, defaultAction }));
        }
    }

    /// <summary>
    /// Sets only the first input parameter, to the SID. Any exception, not just a WMI one, triggers
    /// the positional retry. An exception from the retry reaches Disable's catch.
    /// </summary>
    private static uint InvokeRemoveCustomShell(ManagementClass cls, string sid)
    {
        try
        {
            var inParams = cls.GetMethodParameters("RemoveCustomShell");
            var paramNames = inParams.Properties.Cast<PropertyData>().Select(static p => p.Name).ToList();
            if (paramNames.Count > 0)
            {
                inParams[paramNames[0]] = sid;
            }

            var outParams = cls.InvokeMethod("RemoveCustomShell", inParams, null);
            return ReadReturnValue(outParams);
        }
        catch
        {
            return Convert.ToUInt32(cls.InvokeMethod("RemoveCustomShell", new object?[] { sid }));
        }
    }

    /// <summary>
    /// Same pattern with one boolean argument. The first input parameter receives the flag, and any
    /// exception leads to the positional retry.
    /// </summary>
    private static uint InvokeSetEnabled(ManagementClass cls, bool enabled)
    {
        try
        {
            var inParams = cls.GetMethodParameters("SetEnabled");
            var paramNames = inParams.Properties.Cast<PropertyData>().Select(static p => p.Name).ToList();
            if (paramNames.Count > 0)
            {
                inParams[paramNames[0]] = enabled;
            }

            var outParams = cls.InvokeMethod("SetEnabled", inParams, null);
            return ReadReturnValue(outParams);
        }
        catch
        {
            return Convert.ToUInt32(cls.InvokeMethod("SetEnabled", new object?[] { enabled }));
        }
    }

    /// <summary>
    /// Missing output, a missing or null ReturnValue, or a failed conversion all yield 0, which
    /// every caller reads as success.
    /// </summary>
    private static uint ReadReturnValue(ManagementBaseObject? outParams)
    {
        if (outParams is null)
        {
            return 0;
        }

        try
        {
            var value = outParams["ReturnValue"];
            if (value is null)
            {
                return 0;
            }

            return Convert.ToUInt32(value);
        }
        catch
        {
            return 0;
        }
    }

    private static string ResolveSid(string account)
    {
        var nt = new NTAccount(account);
        var sid = (SecurityIdentifier)nt.Translate(typeof(SecurityIdentifier));
        return sid.Value;
    }

    /// <summary>
    /// Copies every value of the key into a case-insensitive dictionary, so a lookup of "enabled"
    /// matches "Enabled". A missing key or any read error gives null, which callers treat as no
    /// marker.
    /// </summary>
    private static Dictionary<string, object?>? ReadMarker()
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(MarkerKeyPath);
            if (key is null)
            {
                return null;
            }

            var output = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in key.GetValueNames())
            {
                output[name] = key.GetValue(name);
            }

            return output;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Converts stored values to text, so a DWORD Enabled of 1 becomes "1" and matches the string
    /// comparisons. A null marker, an absent name or a null value all give null.
    /// </summary>
    private static string? GetMarkerString(Dictionary<string, object?>? marker, string name)
    {
        if (marker is null)
        {
            return null;
        }

        if (!marker.TryGetValue(name, out var v) || v is null)
        {
            return null;
        }

        return Convert.ToString(v);
    }

    /// <summary>
    /// Creates the key if needed and overwrites only the named values. ints are stored as DWORDs
    /// and everything else as strings, with null stored as an empty string.
    /// </summary>
    private static void WriteMarker(Dictionary<string, object?> values)
    {
        using var key = Registry.LocalMachine.CreateSubKey(MarkerKeyPath, writable: true)
            ?? throw new InvalidOperationException("Cannot write ShellLauncher marker");
        foreach (var kv in values)
        {
            if (kv.Value is int i)
            {
                key.SetValue(kv.Key, i, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue(kv.Key, kv.Value?.ToString() ?? "", RegistryValueKind.String);
            }
        }
    }
}

/// <summary>
/// Enable input. A missing or out-of-range ShellReturnCodeAction becomes 0.
/// </summary>
public sealed class JsonShellEnableRequest
{
    public string? EmployeeAccount { get; set; }
    public string? ServicingAccount { get; set; }
    public string? ShellPath { get; set; }
    public bool ConfirmRecoveryAccount { get; set; }
    public int? ShellReturnCodeAction { get; set; }
}

/// <summary>
/// DisableFeature and RemoveServicingAssignment default to false, so a minimal request removes only
/// the employee shell.
/// </summary>
public sealed class JsonShellDisableRequest
{
    public string? EmployeeAccount { get; set; }
    public bool ConfirmRecoveryAccount { get; set; }
    public bool DisableFeature { get; set; }
    public bool RemoveServicingAssignment { get; set; }
}
