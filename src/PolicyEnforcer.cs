/*
 * Turns a policy config object into Windows registry settings and an app compliance verdict. Apply
 * reads the config and skips the USB and browser writes when its version equals the last recorded
 * one; otherwise it calls ApplyUsb and ApplyWebFilter. In both cases it runs EvaluateApps against
 * the supplied inventory. Apply holds one lock that guards the static last version and the
 * known-unauthorized set, which EvaluateApps and MaybeQueueEvent also use. Two JSON files in the
 * config directory keep the last version and the already-reported app ids across restarts.
 * LoadLastVersion seeds the version, while the known set is reloaded on every Apply.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace LorviRa;

/// <summary>
/// Applies OS policy from Cloud Dashboard to this PC:
/// USB (RemovableStorageDevices), web filter (browser URLBlocklist), app audit vs allowlist.
/// </summary>
public static class PolicyEnforcer
{
    /// <summary>
    /// Subkey name under RemovableStorageDevices where ApplyUsb writes its Deny_* values.
    /// </summary>
    const string UsbClassGuid = @"{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
    private static readonly object Gate = new();
    /// <summary>
    /// Version of the last run whose USB and web writes both succeeded. It is null until
    /// LoadLastVersion or a successful Apply sets it, and while it is null every Apply writes the
    /// registry.
    /// </summary>
    static string? _lastAppliedVersion;
    /// <summary>
    /// Lower-cased type:key:name ids already reported, so each unauthorized app raises its event
    /// once. The set is replaced from disk at the start of every Apply.
    /// </summary>
    static HashSet<string> _knownUnauthorized = new(StringComparer.OrdinalIgnoreCase);

    public static string StatePath => Path.Combine(AgentConstants.ConfigDirectory, "policy-enforcer-state.json");

    /// <summary>
    /// Result of Apply, also used by EvaluateApps to carry only the app fields. The *Result fields
    /// hold pass or fail; UsbDetail and WebDetail hold the step's returned text, which starts with
    /// "error" on failure.
    /// </summary>
    public sealed class EnforceResult
    {
        public bool Applied { get; init; }
        public string? ConfigVersion { get; init; }
        public string UsbAccess { get; init; } = "allow";
        public bool WebFilterEnabled { get; init; }
        public bool StrictAppControl { get; init; }
        public string UsbResult { get; init; } = "pass";
        public string WebResult { get; init; } = "pass";
        public string AppResult { get; init; } = "pass";
        public string UsbDetail { get; init; } = "";
        public string WebDetail { get; init; } = "";
        public string AppDetail { get; init; } = "";
        public List<object> Events { get; init; } = new();
    }

    /// <summary>Apply policy.config on every package so security state matches the dashboard.</summary>
    public static EnforceResult Apply(JsonElement? policyRoot, IReadOnlyList<object>? inventoryApps = null)
    {
        // A missing or non-object policy, or one without an object config, returns Applied=false
        // without touching the registry or the saved state.
        if (policyRoot is not { ValueKind: JsonValueKind.Object } root)
            return new EnforceResult { Applied = false, AppDetail = "No policy" };

        if (!root.TryGetProperty("config", out var config) || config.ValueKind != JsonValueKind.Object)
            return new EnforceResult { Applied = false, AppDetail = "No policy config" };

        // Without config_version, the version is the first 16 hex characters of a SHA-256 over the
        // raw config text. Any textual change, including whitespace or key order, therefore counts
        // as a new version.
        var version = GetString(config, "config_version") ?? HashConfig(config);

        lock (Gate)
        {
            // Reloaded on each call so deduplication follows the on-disk list. A missing or
            // unreadable file leaves the in-memory set as it is.
            LoadKnownUnauthorized();

            // Any other value, for example "block", falls back to allow, which clears existing
            // denies.
            var usbMode = (GetString(config, "usb_access") ?? "allow").ToLowerInvariant();
            if (usbMode is not ("allow" or "readonly" or "deny"))
                usbMode = "allow";

            // Same version as last applied: the last run with it wrote USB and web without error,
            // so the registry is left alone and USB/web are reported as pass, but apps are still
            // evaluated because the inventory may have changed.
            if (_lastAppliedVersion != null
                && string.Equals(_lastAppliedVersion, version, StringComparison.Ordinal))
            {
                var unchanged = EvaluateApps(config, inventoryApps);
                return new EnforceResult
                {
                    Applied = false,
                    ConfigVersion = version,
                    UsbAccess = usbMode,
                    WebFilterEnabled = GetBool(config, "web_filter_enabled"),
                    StrictAppControl = unchanged.StrictAppControl,
                    UsbResult = "pass",
                    WebResult = "pass",
                    AppResult = unchanged.AppResult,
                    UsbDetail = "unchanged",
                    WebDetail = "unchanged",
                    AppDetail = unchanged.AppDetail,
                    Events = unchanged.Events
                };
            }

            var webEnabled = GetBool(config, "web_filter_enabled");
            var blocklist = GetStringList(config, "url_blocklist");
            var allowlist = GetStringList(config, "url_allowlist");

            // ApplyUsb and ApplyWebFilter catch their own exceptions and report a failure as a
            // string starting with "error", which the two checks below test.
            var usbResult = ApplyUsb(usbMode);
            var webResult = ApplyWebFilter(webEnabled, blocklist, allowlist);
            var appEval = EvaluateApps(config, inventoryApps);
            var usbFailed = usbResult.StartsWith("error", StringComparison.OrdinalIgnoreCase);
            var webFailed = webResult.StartsWith("error", StringComparison.OrdinalIgnoreCase);
            // Version is recorded only when neither the USB nor the web write returned an error, so
            // a failed write is retried by the next run with the same version.
            if (!usbFailed && !webFailed)
            {
                _lastAppliedVersion = version;
                PersistState(version);
            }
            // Logged on every full run, whether or not either write failed.
            AgentFileLog.Info("policy", "applied", new { version, usb = usbMode, web = webEnabled, strict = appEval.StrictAppControl });

            return new EnforceResult
            {
                Applied = true,
                ConfigVersion = version,
                UsbAccess = usbMode,
                WebFilterEnabled = webEnabled,
                StrictAppControl = appEval.StrictAppControl,
                UsbResult = usbFailed ? "fail" : "pass",
                WebResult = webFailed ? "fail" : "pass",
                AppResult = appEval.AppResult,
                UsbDetail = usbResult,
                WebDetail = webResult,
                AppDetail = appEval.AppDetail,
                Events = appEval.Events
            };
        }
    }

    /// <summary>
    /// Builds three anonymous check records. When the web filter is disabled, its check reports
    /// pass with "Web filter disabled" regardless of WebResult. Each remediation text is empty
    /// unless the matching result is "fail".
    /// </summary>
    public static List<object> ComplianceChecks(EnforceResult result)
    {
        return new List<object>
        {
            new
            {
                name = "usb_control",
                result = result.UsbResult,
                detail = string.IsNullOrWhiteSpace(result.UsbDetail) ? $"usb_access={result.UsbAccess}" : result.UsbDetail,
                remediation = result.UsbResult == "fail" ? "Re-apply policy or check HKLM RemovableStorageDevices permissions" : ""
            },
            new
            {
                name = "web_filter",
                result = result.WebFilterEnabled ? result.WebResult : "pass",
                detail = result.WebFilterEnabled
                    ? (string.IsNullOrWhiteSpace(result.WebDetail) ? "URL blocklist applied" : result.WebDetail)
                    : "Web filter disabled",
                remediation = result.WebResult == "fail" ? "Check Chrome/Edge policy registry write access" : ""
            },
            new
            {
                name = "app_allowlist",
                result = result.AppResult,
                detail = result.AppDetail,
                remediation = result.AppResult == "fail" ? "Remove unauthorized apps or approve them in Security Center" : ""
            }
        };
    }

    /// <summary>
    /// Each inventory item is round-tripped through JSON, so any object shape exposing app_name or
    /// name, app_key and publisher can be read. Items that fail to serialize, or have neither name
    /// nor key, are skipped. With strict control on, an empty approved list flags nothing beyond
    /// the blocked catalog.
    /// </summary>
    static EnforceResult EvaluateApps(JsonElement config, IReadOnlyList<object>? inventoryApps)
    {
        var strict = GetBool(config, "strict_app_control");
        var approved = GetAppEntries(config, "approved_apps");
        var blocked = GetAppEntries(config, "blocked_apps");
        var events = new List<object>();

        // With no inventory the result is always pass; only the detail wording depends on the
        // strict flag.
        if (inventoryApps == null || inventoryApps.Count == 0)
        {
            return new EnforceResult
            {
                StrictAppControl = strict,
                AppResult = "pass",
                AppDetail = strict ? "No inventory snapshot yet" : "Strict app control off",
                Events = events
            };
        }

        var unauthorized = new List<string>();
        foreach (var item in inventoryApps)
        {
            string name = "", key = "", publisher = "";
            try
            {
                using var doc = JsonDocument.Parse(JsonSerializer.Serialize(item));
                var root = doc.RootElement;
                name = GetString(root, "app_name") ?? GetString(root, "name") ?? "";
                key = GetString(root, "app_key") ?? "";
                publisher = GetString(root, "publisher") ?? "";
            }
            catch { continue; }

            if (string.IsNullOrWhiteSpace(name) && string.IsNullOrWhiteSpace(key))
                continue;

            // The blocked catalog is checked first and then skips to the next item, so an app
            // listed in both catalogs is reported once, as blocked.
            if (MatchesCatalog(name, key, publisher, blocked))
            {
                unauthorized.Add(name);
                MaybeQueueEvent(events, "unauthorized_app_install", name, key, publisher, "blocked catalog match");
                continue;
            }

            if (strict && approved.Count > 0 && !MatchesCatalog(name, key, publisher, approved))
            {
                unauthorized.Add(name);
                MaybeQueueEvent(events, "unauthorized_app_install", name, key, publisher, "not in approved catalog");
            }
        }

        if (unauthorized.Count == 0)
        {
            return new EnforceResult
            {
                StrictAppControl = strict,
                AppResult = "pass",
                AppDetail = strict ? "All inventoried apps authorized" : "No blocked apps present",
                Events = events
            };
        }

        // The detail names at most the first five apps. For example, 7 flagged apps give "7
        // unauthorized: a, b, c, d, e".
        return new EnforceResult
        {
            StrictAppControl = strict,
            AppResult = "fail",
            AppDetail = $"{unauthorized.Count} unauthorized: {string.Join(", ", unauthorized.Take(5))}",
            Events = events
        };
    }

    /// <summary>
    /// The id is type:key:name lower-cased, so the same app under a different key is a new id. A
    /// known id adds no event. A new id is saved to disk at once, so the app is reported only once
    /// across runs for as long as the file keeps it.
    /// </summary>
    static void MaybeQueueEvent(List<object> events, string type, string name, string key, string publisher, string reason)
    {
        var id = $"{type}:{key}:{name}".ToLowerInvariant();
        if (_knownUnauthorized.Contains(id))
            return;
        _knownUnauthorized.Add(id);
        PersistUnauthorized();
        events.Add(new
        {
            event_type = type,
            message = "Unauthorized application detected: " + name,
            severity = "high",
            meta = new { app_name = name, app_key = key, publisher, reason }
        });
    }

    /// <summary>
    /// Returns true on the first matching entry. Publisher entries match when the app publisher
    /// contains the entry text, ignoring case. Name entries need an exact case-insensitive name. A
    /// key entry, or any other match_type, tries the key first and then the name. A blank entry
    /// field never matches.
    /// </summary>
    static bool MatchesCatalog(string name, string key, string publisher, List<AppEntry> catalog)
    {
        foreach (var entry in catalog)
        {
            var mt = (entry.MatchType ?? "key").ToLowerInvariant();
            if (mt == "publisher")
            {
                if (!string.IsNullOrWhiteSpace(entry.Publisher)
                    && publisher.Contains(entry.Publisher, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            if (mt == "name")
            {
                if (!string.IsNullOrWhiteSpace(entry.AppName)
                    && name.Equals(entry.AppName, StringComparison.OrdinalIgnoreCase))
                    return true;
                continue;
            }
            if (!string.IsNullOrWhiteSpace(entry.AppKey)
                && key.Equals(entry.AppKey, StringComparison.OrdinalIgnoreCase))
                return true;
            if (!string.IsNullOrWhiteSpace(entry.AppName)
                && name.Equals(entry.AppName, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>
    /// In allow mode, all four Deny values are removed from the class key and Deny_All from the
    /// parent key. In readonly mode, Deny_All and Deny_Read are removed and Deny_Write and
    /// Deny_Execute are set to 1. Any other mode sets all four to 1. Deletes ignore missing values,
    /// so repeating a mode leaves the same state.
    /// </summary>
    static string ApplyUsb(string mode)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates the path otherwise. Writing
            // under HKLM needs administrative rights, and an access denial ends in the catch as an
            // error string.
            using var key = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\" + UsbClassGuid, true);
            if (key == null) return "error: cannot open RemovableStorageDevices key";

            if (mode == "allow")
            {
                TryDeleteValue(key, "Deny_All");
                TryDeleteValue(key, "Deny_Read");
                TryDeleteValue(key, "Deny_Write");
                TryDeleteValue(key, "Deny_Execute");
                using var parent = Registry.LocalMachine.CreateSubKey(
                    @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices", true);
                TryDeleteValue(parent, "Deny_All");
                return "usb allow (cleared RemovableStorageDevices denies)";
            }
            if (mode == "readonly")
            {
                TryDeleteValue(key, "Deny_All");
                TryDeleteValue(key, "Deny_Read");
                key.SetValue("Deny_Write", 1, RegistryValueKind.DWord);
                key.SetValue("Deny_Execute", 1, RegistryValueKind.DWord);
                return "usb readonly (Deny_Write/Execute)";
            }
            key.SetValue("Deny_All", 1, RegistryValueKind.DWord);
            key.SetValue("Deny_Read", 1, RegistryValueKind.DWord);
            key.SetValue("Deny_Write", 1, RegistryValueKind.DWord);
            key.SetValue("Deny_Execute", 1, RegistryValueKind.DWord);
            return "usb deny (Deny_All on removable disks)";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    /// <summary>
    /// When the filter is disabled or the blocklist is empty, all four browser lists are deleted,
    /// so an allowlist is never written without a blocklist.
    /// </summary>
    static string ApplyWebFilter(bool enabled, List<string> blocklist, List<string> allowlist)
    {
        try
        {
            const string chromeBlock = @"SOFTWARE\Policies\Google\Chrome\URLBlocklist";
            const string chromeAllow = @"SOFTWARE\Policies\Google\Chrome\URLAllowlist";
            const string edgeBlock = @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist";
            const string edgeAllow = @"SOFTWARE\Policies\Microsoft\Edge\URLAllowlist";

            if (!enabled || blocklist.Count == 0)
            {
                DeletePolicyList(chromeBlock);
                DeletePolicyList(chromeAllow);
                DeletePolicyList(edgeBlock);
                DeletePolicyList(edgeAllow);
                return enabled ? "web filter on but empty blocklist" : "web filter disabled (cleared browser URL lists)";
            }

            var block = ExpandUrlPatterns(blocklist);
            var allow = ExpandUrlPatterns(allowlist);

            // Each list is written whole: WritePolicyList deletes the subkey first, so entries
            // from a longer previous list do not remain.
            WritePolicyList(chromeBlock, block);
            WritePolicyList(edgeBlock, block);
            if (allow.Count > 0)
            {
                WritePolicyList(chromeAllow, allow);
                WritePolicyList(edgeAllow, allow);
            }
            else
            {
                DeletePolicyList(chromeAllow);
                DeletePolicyList(edgeAllow);
            }

            return $"web filter applied ({block.Count} block patterns, {allow.Count} allow)";
        }
        catch (Exception ex) { return "error: " + ex.Message; }
    }

    static List<string> ExpandUrlPatterns(List<string> hosts)
    {
        var patterns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in hosts)
        {
            var h = (raw ?? "").Trim().ToLowerInvariant();
            if (string.IsNullOrWhiteSpace(h)) continue;
            h = h.Replace("https://", "").Replace("http://", "");
            h = h.Split('/')[0];
            if (h.StartsWith("*."))
                h = h[2..];
            if (string.IsNullOrWhiteSpace(h)) continue;
            patterns.Add($"*://{h}/*");
            patterns.Add($"*://*.{h}/*");
            patterns.Add(h);
        }
        return patterns.ToList();
    }

    /// <summary>
    /// Values are named 1, 2, 3 and so on, in list order. A failure to create the key throws, and
    /// ApplyWebFilter turns that into an error string.
    /// </summary>
    static void WritePolicyList(string subKey, List<string> values)
    {
        DeletePolicyList(subKey);
        using var key = Registry.LocalMachine.CreateSubKey(subKey, true);
        if (key == null) throw new InvalidOperationException("Cannot create " + subKey);
        for (var i = 0; i < values.Count; i++)
            key.SetValue((i + 1).ToString(), values[i], RegistryValueKind.String);
    }

    static void DeletePolicyList(string subKey)
    {
        // Errors, including a missing key, are swallowed, so clearing a list never fails its
        // caller.
        try { Registry.LocalMachine.DeleteSubKeyTree(subKey, false); } catch { }
    }

    static void TryDeleteValue(RegistryKey? key, string name)
    {
        try { key?.DeleteValue(name, false); } catch { }
    }

    static List<AppEntry> GetAppEntries(JsonElement config, string prop)
    {
        var list = new List<AppEntry>();
        if (!config.TryGetProperty(prop, out var el) || el.ValueKind != JsonValueKind.Array)
            return list;
        foreach (var item in el.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object) continue;
            list.Add(new AppEntry
            {
                AppKey = GetString(item, "app_key") ?? "",
                AppName = GetString(item, "app_name") ?? "",
                Publisher = GetString(item, "publisher") ?? "",
                MatchType = GetString(item, "match_type") ?? "key"
            });
        }
        return list;
    }

    /// <summary>
    /// Accepts a JSON array, whose non-string items are kept as their raw text, or a single string
    /// split on commas, semicolons and newlines. For example, "a.com; b.com" gives two entries.
    /// Pieces are trimmed, so a whitespace-only piece stays as an empty entry, which
    /// ExpandUrlPatterns skips. A missing property gives an empty list.
    /// </summary>
    static List<string> GetStringList(JsonElement config, string prop)
    {
        var list = new List<string>();
        if (!config.TryGetProperty(prop, out var el)) return list;
        if (el.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in el.EnumerateArray())
            {
                var s = item.ValueKind == JsonValueKind.String ? item.GetString() : item.ToString();
                if (!string.IsNullOrWhiteSpace(s)) list.Add(s);
            }
        }
        else if (el.ValueKind == JsonValueKind.String)
        {
            foreach (var line in (el.GetString() ?? "").Split(new[] { ',', ';', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                list.Add(line.Trim());
        }
        return list;
    }

    /// <summary>
    /// A missing property is false. A number is true only when it fits in Int32 and is non-zero, so
    /// 1.5 is false. A string is true only for "1", "true", "True" or "yes".
    /// </summary>
    static bool GetBool(JsonElement config, string prop)
    {
        if (!config.TryGetProperty(prop, out var el)) return false;
        return el.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.Number => el.TryGetInt32(out var n) && n != 0,
            JsonValueKind.String => el.GetString() is "1" or "true" or "True" or "yes",
            _ => false
        };
    }

    /// <summary>
    /// Non-string values come back as their JSON text; for example, the number 42 gives "42".
    /// </summary>
    static string? GetString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ToString();
    }

    static string HashConfig(JsonElement config)
    {
        var raw = config.GetRawText();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).ToLowerInvariant()[..16];
    }

    /// <summary>
    /// Failures are ignored, so the in-memory version can be set while the file still holds an
    /// older one.
    /// </summary>
    static void PersistState(string version)
    {
        try
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(new
            {
                config_version = version,
                applied_at = DateTime.UtcNow.ToString("o")
            }));
        }
        catch { }
    }

    static void LoadKnownUnauthorized()
    {
        try
        {
            var path = Path.Combine(AgentConstants.ConfigDirectory, "unauthorized-apps.json");
            if (!File.Exists(path)) return;
            var list = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path));
            if (list != null)
                _knownUnauthorized = new HashSet<string>(list, StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    /// <summary>
    /// Saves at most 500 ids. HashSet order is unspecified, so which ids are dropped beyond 500 is
    /// not defined, and a dropped id can raise its event again after the next reload.
    /// </summary>
    static void PersistUnauthorized()
    {
        try
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            File.WriteAllText(Path.Combine(AgentConstants.ConfigDirectory, "unauthorized-apps.json"),
                JsonSerializer.Serialize(_knownUnauthorized.Take(500).ToList()));
        }
        catch { }
    }

    /// <summary>
    /// Seeds _lastAppliedVersion from the state file so that after a restart an unchanged version
    /// skips the registry writes. It only affects Apply calls made after it. An unreadable file is
    /// ignored.
    /// </summary>
    public static void LoadLastVersion()
    {
        try
        {
            if (!File.Exists(StatePath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(StatePath));
            if (doc.RootElement.TryGetProperty("config_version", out var v) && v.ValueKind == JsonValueKind.String)
                _lastAppliedVersion = v.GetString();
        }
        catch { }
    }

    /// <summary>
    /// One catalog entry from approved_apps or blocked_apps; MatchType decides which fields
    /// MatchesCatalog compares.
    /// </summary>
    private sealed class AppEntry
    {
        public string AppKey { get; set; } = "";
        public string AppName { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string MatchType { get; set; } = "key";
    }
}
