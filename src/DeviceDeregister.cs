/*
 * Uninstalls the VELTEREN OS product and then schedules removal of the agent itself when a
 * deregister action arrives, reporting progress to the server as heartbeat acknowledgements.
 * RunAsync uses a lock-guarded flag so only one run proceeds at a time; a call made while one is
 * active returns a skipped result. Each step is isolated in its own try block. Step names go into
 * one list and error messages into another, and those two lists decide the acknowledged status and
 * the returned object. The final acknowledgement is sent before the self-uninstall script is
 * launched.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LorviRa;

public static class DeviceDeregister
{
    /// <summary>
    /// Gate guards _running, which is read and written only while holding this lock.
    /// </summary>
    private static readonly object Gate = new();
    private static bool _running;

    public static bool IsRunning
    {
        get
        {
            lock (Gate) return _running;
        }
    }

    /// <summary>Uninstall VELTEREN OS + agent for a pending deregister action.</summary>
    public static async Task<object> RunAsync(
        OsSecurityApiClient api,
        AgentSession session,
        JsonElement? pendingAction,
        CancellationToken ct)
    {
        // The check and the set happen under one lock, so two concurrent callers cannot both pass
        // and start uninstalling.
        lock (Gate)
        {
            if (_running) return new { ok = false, skipped = true, reason = "already_running" };
            _running = true;
        }

        var stepsDone = new List<string>();
        var errors = new List<string>();
        try
        {
            // AckAsync never throws and quietly does nothing without a complete session or
            // activation, so the uninstall proceeds even when the server cannot be reached.
            await AckAsync(api, session, "started", "Deregister uninstall started", stepsDone, ct);

            try
            {
                // A failure here is recorded as an error, and the product uninstall and later
                // steps still run.
                var shell = ShellManager.ForceDisable();
                stepsDone.Add("disable_shell");
                AgentFileLog.Info("deregister", "shell_disabled", shell);
            }
            catch (Exception ex)
            {
                errors.Add("disable_shell: " + ex.Message);
                AgentFileLog.Warn("deregister", "shell_disable_failed", new { ex.Message });
            }

            try
            {
                var osResult = UninstallProductByDisplayName(new[] { "VELTEREN OS", "Velteren OS", "VELTEREN-OS" });
                AgentFileLog.Info("deregister", "os_uninstall", osResult);
                // The uninstall helper reports "not found" or "no uninstall string" as ok=false
                // rather than throwing, so that result is turned into an error here and the step
                // is not counted as done.
                if (osResult is IDictionary<string, object> d
                    && d.TryGetValue("ok", out var okVal)
                    && okVal is bool okb
                    && !okb)
                    errors.Add("uninstall_os: " + (d.TryGetValue("message", out var m) ? m?.ToString() : "failed"));
                else
                    stepsDone.Add("uninstall_os");
            }
            catch (Exception ex)
            {
                errors.Add("uninstall_os: " + ex.Message);
                AgentFileLog.Warn("deregister", "os_uninstall_failed", new { ex.Message });
            }

            // Leftover folders are removed best-effort; a failure is neither added to errors nor
            // counted as a step.
            TryRemoveDirectory(@"C:\Program Files\VELTEREN OS");
            TryRemoveDirectory(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Programs", "VELTEREN OS"));

            // No errors gives "completed"; errors with at least one finished step give "partial";
            // errors and no steps give "failed". Example: the shell is disabled but the uninstall
            // throws, so stepsDone is ["disable_shell"] with one error, giving "partial".
            var status = errors.Count == 0 ? "completed" : stepsDone.Count > 0 ? "partial" : "failed";
            var detail = errors.Count == 0
                ? "Shell disabled; VELTEREN OS uninstall attempted; agent self-uninstall scheduled"
                : string.Join("; ", errors);

            // This ack goes out before the agent step runs, so the reported status never reflects
            // that step's outcome; only the returned ok does.
            await AckAsync(api, session, status, detail, stepsDone, ct);

            try
            {
                ScheduleAgentSelfUninstall();
                stepsDone.Add("uninstall_agent");
                AgentFileLog.Info("deregister", "agent_uninstall_scheduled", null);
            }
            catch (Exception ex)
            {
                errors.Add("uninstall_agent: " + ex.Message);
                AgentFileLog.Warn("deregister", "agent_uninstall_schedule_failed", new { ex.Message });
            }

            // ok also counts an error from scheduling the agent uninstall, so it can be false
            // while status is "completed". The pending action is re-parsed from its raw JSON into
            // a plain object for the result.
            return new
            {
                ok = errors.Count == 0,
                status,
                steps_done = stepsDone,
                errors,
                pending_action = pendingAction.HasValue
                    ? JsonSerializer.Deserialize<object>(pendingAction.Value.GetRawText())
                    : null,
            };
        }
        finally
        {
            // Clearing the flag in finally lets later requests run even after an exception or
            // cancellation.
            lock (Gate) _running = false;
        }
    }

    /// <summary>
    /// Posts the acknowledgement on the heartbeat endpoint under pending_action_ack, together with
    /// the installation id from the activation store. It returns without sending if the base URL,
    /// token, device UUID or installation id is blank. Any exception, including cancellation, is
    /// logged and not rethrown.
    /// </summary>
    private static async Task AckAsync(
        OsSecurityApiClient api,
        AgentSession session,
        string status,
        string detail,
        List<string> stepsDone,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(session.ApiBaseUrl)
            || string.IsNullOrWhiteSpace(session.AccessToken)
            || string.IsNullOrWhiteSpace(session.DeviceUuid))
            return;
        var act = DeviceActivationStore.ReadActivation();
        var iid = act?.InstallationId;
        if (string.IsNullOrWhiteSpace(iid)) return;
        var body = new Dictionary<string, object?>
        {
            ["installation_id"] = iid,
            ["device_uuid"] = session.DeviceUuid,
            ["agent_version"] = "1.4.3",
            ["pending_action_ack"] = new
            {
                status,
                detail,
                steps_done = stepsDone,
            },
        };
        try
        {
            await api.PostAsync(session.ApiBaseUrl, "/api/v1/os/device/heartbeat",
                session.AccessToken, body, ct);
        }
        catch (Exception ex)
        {
            AgentFileLog.Warn("deregister", "ack_failed", new { ex.Message, status });
        }
    }

    /// <summary>Case-insensitive exact or prefix display name match on Add/Remove Programs.</summary>
    public static object UninstallProductByDisplayName(IEnumerable<string> names)
    {
        // Names are trimmed and blanks are dropped; if nothing is left, no entry matches and the
        // not-found result is returned.
        var wanted = names.Select(n => n.Trim()).Where(n => n.Length > 0).ToList();

        // Both the native and the 32-bit registry views under HKLM are searched, native first;
        // per-user entries are not.
        string[] hives = { @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                           @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };

        foreach (var hivePath in hives)
        {
            using var root = Registry.LocalMachine.OpenSubKey(hivePath);
            if (root is null) continue;
            foreach (var subName in root.GetSubKeyNames())
            {
                using var sk = root.OpenSubKey(subName);
                if (sk is null) continue;
                var display = (sk.GetValue("DisplayName") as string)?.Trim() ?? "";
                if (display.Length == 0) continue;
                // Prefix matching means "VELTEREN OS" also matches e.g. "VELTEREN OS 2"; the first
                // match in registry enumeration order wins and only that one is uninstalled.
                if (!wanted.Any(w => display.Equals(w, StringComparison.OrdinalIgnoreCase)
                                     || display.StartsWith(w, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var quiet = (sk.GetValue("QuietUninstallString") as string)?.Trim() ?? "";
                var normal = (sk.GetValue("UninstallString") as string)?.Trim() ?? "";
                var cmd = !string.IsNullOrWhiteSpace(quiet) ? quiet : normal;
                // A matching entry with no uninstall string ends the search at once with ok=false,
                // even if a later entry might have one.
                if (string.IsNullOrWhiteSpace(cmd))
                    return new Dictionary<string, object?>
                    {
                        ["ok"] = false,
                        ["message"] = "No uninstall string for " + display,
                        ["display_name"] = display,
                    };

                // Silent switches are added only to the normal uninstall string. Example:
                // "MsiExec.exe /X{code}" becomes "MsiExec.exe /X{code} /qn /norestart", and an EXE
                // string with neither "/S" nor "/silent" in any case gets " /S".
                if (string.IsNullOrWhiteSpace(quiet))
                {
                    if (cmd.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!cmd.Contains("/qn", StringComparison.OrdinalIgnoreCase))
                            cmd += " /qn /norestart";
                    }
                    else if (!cmd.Contains("/S", StringComparison.OrdinalIgnoreCase)
                             && !cmd.Contains("/silent", StringComparison.OrdinalIgnoreCase))
                    {
                        cmd += " /S";
                    }
                }

                // This waits at most two minutes for the command. ok=true means the command was
                // launched, not that the product was removed.
                RunUninstallCommand(cmd);
                return new Dictionary<string, object?>
                {
                    ["ok"] = true,
                    ["display_name"] = display,
                    ["command"] = cmd.Length > 180 ? cmd[..180] + "…" : cmd,
                };
            }
        }
        return new Dictionary<string, object?> { ["ok"] = false, ["message"] = "VELTEREN OS not found in Uninstall registry" };
    }

    /// <summary>
    /// Splits an uninstall string into an executable and its arguments so it can be started without
    /// a shell.
    /// </summary>
    private static void RunUninstallCommand(string command)
    {
        var file = command;
        var args = "";
        if (command.StartsWith('"'))
        {
            var close = command.IndexOf('"', 1);
            if (close > 1)
            {
                file = command[1..close];
                args = command[(close + 1)..].Trim();
            }
        }
        else
        {
            // An unquoted path containing spaces is split at the first space where the part before
            // it is an existing file, as Windows resolves it; failing that, at the first space.
            var cut = command.IndexOf(' ');
            for (var at = cut; at > 0; at = command.IndexOf(' ', at + 1))
            {
                if (File.Exists(command[..at])) { cut = at; break; }
            }
            if (cut > 0)
            {
                file = command[..cut];
                args = command[(cut + 1)..].Trim();
            }
        }

        var psi = new ProcessStartInfo
        {
            FileName = file,
            Arguments = args,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        using var p = Process.Start(psi);
        // The two-minute wait only limits how long this method blocks; on timeout the uninstaller
        // is left running.
        p?.WaitForExit(120_000);
    }

    /// <summary>
    /// Swallows every error, so a locked or missing folder never stops the deregister.
    /// </summary>
    private static void TryRemoveDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive: true);
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Writes a batch file to the temp folder and starts it detached without waiting. The script
    /// pauses 8 seconds, stops and then deletes the LorviRa service, removes the install,
    /// ProgramData and activation files, and finally deletes itself. Only writing or starting the
    /// script can throw here.
    /// </summary>
    private static void ScheduleAgentSelfUninstall()
    {
        var installDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "VELTEREN", "SecurityAgent");
        var script = Path.Combine(Path.GetTempPath(), "velteren-agent-self-uninstall.cmd");
        var sb = new StringBuilder();
        sb.AppendLine("@echo off");
        sb.AppendLine("timeout /t 8 /nobreak >nul");
        sb.AppendLine("sc stop LorviRa >nul 2>&1");
        sb.AppendLine("timeout /t 3 /nobreak >nul");
        sb.AppendLine("sc delete LorviRa >nul 2>&1");
        sb.AppendLine($"if exist \"{installDir}\" rmdir /s /q \"{installDir}\"");
        sb.AppendLine("if exist \"%ProgramData%\\VELTEREN\\SecurityAgent\" rmdir /s /q \"%ProgramData%\\VELTEREN\\SecurityAgent\"");
        sb.AppendLine("if exist \"%ProgramData%\\VELTEREN\\Licensing\\activation.json\" del /f /q \"%ProgramData%\\VELTEREN\\Licensing\\activation.json\"");
        sb.AppendLine($"del /f /q \"{script}\"");
        File.WriteAllText(script, sb.ToString());
        var psi = new ProcessStartInfo
        {
            FileName = "cmd.exe",
            Arguments = $"/c \"{script}\"",
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
        };
        Process.Start(psi);
    }
}
