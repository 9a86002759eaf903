/*
 * Runs a hosted HTTP service on the loopback address that takes JSON requests from a local client
 * and routes them to device, license, shell and security operations. StartAsync prepares the
 * device identity, the activation key pair and the file log, then starts an accept loop that hands
 * each request to HandleAsync on a pool task. Every request must carry a header token equal to the
 * configured shared secret. Routes that call the server need a session first stored by POST
 * /v1/session in the shared AgentRuntimeState; without one, RequireSession throws and the caller
 * gets a 500 with that message. Heartbeat, compliance and registration also apply endpoint policy
 * and refresh a health.json snapshot.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorviRa;

/// <summary>Local HTTP bridge between Electron renderer and .NET Service (127.0.0.1 only).</summary>
public sealed class LocalIpcHost : IHostedService, IDisposable
{
    private readonly ILogger<LocalIpcHost> _log;
    /// <summary>
    /// Runtime state shared with other components; it holds the session that the server-facing
    /// methods read, plus the last results and last error shown by the status routes.
    /// </summary>
    private readonly AgentRuntimeState _state;
    private readonly OsSecurityApiClient _api;
    private readonly AgentFileConfig _config;
    /// <summary>
    /// Null until StartAsync runs; StopAsync and Dispose use null-conditional calls, so both are
    /// harmless before a start.
    /// </summary>
    private HttpListener? _listener;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// The accept loop task; StopAsync waits on it for a bounded time.
    /// </summary>
    private Task? _loop;

    public LocalIpcHost(
        ILogger<LocalIpcHost> log,
        AgentRuntimeState state,
        OsSecurityApiClient api,
        AgentFileConfig config)
    {
        _log = log;
        _state = state;
        _api = api;
        _config = config;
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // These run before the listener opens, so the first request already finds the identity,
        // key pair and log in place.
        DeviceIdentityStore.Ensure();
        DeviceActivationStore.EnsureKeyPair();
        AgentFileLog.EnsureReady();
        var prefix = $"http://127.0.0.1:{_config.Port}/";
        _listener = new HttpListener();
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        // Linked source: the loop stops when either the host's start token or StopAsync's Cancel
        // fires.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // StartAsync returns at once; the loop runs on the thread pool and is tracked in _loop.
        _loop = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        _log.LogInformation("Local IPC listening on {Prefix}", prefix);
        AgentFileLog.Info("service", "ipc_started", new { port = _config.Port, version = "1.4.3" });
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        AgentFileLog.Info("service", "ipc_stopping", null);
        // Cancel comes first, so the pending WaitAsync in the loop ends with
        // OperationCanceledException; stopping the listener then makes IsListening false. Errors
        // are swallowed so that shutdown continues.
        try { _cts?.Cancel(); } catch { }
        try { _listener?.Stop(); } catch { }
        if (_loop is not null)
        {
            // Waits at most two seconds for the accept loop to exit; request handlers already
            // started are not awaited.
            try { await Task.WhenAny(_loop, Task.Delay(2000, cancellationToken)); } catch { }
        }
    }

    public void Dispose()
    {
        // Releases resources without waiting for the loop; StopAsync is the step that cancels and
        // drains it.
        _cts?.Dispose();
        _listener?.Close();
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // Both conditions are checked because either cancellation or a stopped listener should end
        // the loop.
        while (!ct.IsCancellationRequested && _listener is { IsListening: true })
        {
            HttpListenerContext? ctx = null;
            try
            {
                // GetContextAsync takes no token, so WaitAsync lets cancellation end the wait.
                ctx = await _listener.GetContextAsync().WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the normal way out during shutdown, so it ends the loop
                // silently.
                return;
            }
            catch (HttpListenerException)
            {
                // A stopped or closed listener raises this on a pending accept; the loop exits
                // instead of spinning.
                return;
            }
            catch (Exception ex)
            {
                // Any other accept error is logged and the loop keeps serving.
                _log.LogWarning(ex, "Accept failed");
                continue;
            }

            // Each request is handled without being awaited, so handlers run concurrently with
            // each other and with the loop, and they share _state.
            _ = Task.Run(() => HandleAsync(ctx, ct), ct);
        }
    }

    /// <summary>
    /// Checks authorization first, then matches the method and normalized path against a fixed
    /// route list; each branch writes exactly one JSON response and returns. Unmatched routes get a
    /// 404, and any exception becomes a 500 whose body carries the exception message.
    /// </summary>
    private async Task HandleAsync(HttpListenerContext ctx, CancellationToken ct)
    {
        try
        {
            if (!Authorize(ctx.Request))
            {
                AgentFileLog.Warn("ipc", "auth_failed", new { path = ctx.Request.Url?.AbsolutePath });
                await WriteJsonAsync(ctx.Response, 401, new { error = "unauthorized" });
                return;
            }

            // Trailing slashes are trimmed and query strings are not part of AbsolutePath, so
            // "/v1/health/?x=1" matches "/v1/health"; a missing URL gives "" and falls through to
            // 404.
            var path = ctx.Request.Url?.AbsolutePath?.TrimEnd('/') ?? "";
            // Upper-casing lets "get" and "GET" match the same route.
            var method = ctx.Request.HttpMethod.ToUpperInvariant();

            if (method == "GET" && path == "/v1/health")
            {
                await WriteJsonAsync(ctx.Response, 200, new
                {
                    ok = true,
                    version = "1.4.3",
                    port = _config.Port,
                    component = "service",
                    service_display_name = "VELTEREN OS Agent"
                });
                return;
            }

            if (method == "GET" && path == "/v1/agent/status")
            {
                await WriteJsonAsync(ctx.Response, 200, BuildAgentStatus());
                return;
            }

            if (method == "GET" && path == "/v1/device/status")
            {
                await WriteJsonAsync(ctx.Response, 200, DeviceIdentityStore.StatusSnapshot(_state));
                return;
            }

            if (method == "GET" && path == "/v1/license/status")
            {
                // The key pair is ensured before status and validation are read, as StartAsync
                // also does.
                DeviceActivationStore.EnsureKeyPair();
                var act = DeviceActivationStore.Status();
                var validation = DeviceActivationStore.ValidateLocal(null);
                await WriteJsonAsync(ctx.Response, 200, new
                {
                    ok = true,
                    active = validation.Active,
                    state = validation.State,
                    offline_license = validation.Offline,
                    activation = act
                });
                return;
            }

            if (method == "GET" && path == "/v1/employee/binding")
            {
                var act = DeviceActivationStore.ReadActivation();
                object? employee = null;
                // An employee is reported only when the stored activation's Employee value is a
                // JSON object; its raw text is deserialized again so that it serializes into the
                // response, and bound is true exactly in that case.
                if (act?.Employee is { ValueKind: JsonValueKind.Object } emp)
                    employee = JsonSerializer.Deserialize<object>(emp.GetRawText());
                await WriteJsonAsync(ctx.Response, 200, new
                {
                    ok = true,
                    bound = employee is not null,
                    employee,
                    license_id = act?.LicenseId,
                    installation_id = act?.InstallationId,
                    device_id = act?.DeviceId
                });
                return;
            }

            if (method == "GET" && path == "/v1/shell/status")
            {
                await WriteJsonAsync(ctx.Response, 200, ShellManager.Status());
                return;
            }

            if (method == "POST" && path == "/v1/shell/enable")
            {
                var body = await ReadJsonAsync(ctx.Request);
                var result = ShellManager.Enable(ParseShellEnable(body));
                // The status is 200 only when the result serializes to an object with "ok": true;
                // a null result or any other shape gives 400 with the result echoed as the body.
                var ok = result is not null && IsOk(result);
                await WriteJsonAsync(ctx.Response, ok ? 200 : 400, result);
                return;
            }

            if (method == "POST" && path == "/v1/shell/disable")
            {
                var body = await ReadJsonAsync(ctx.Request);
                var result = ShellManager.Disable(ParseShellDisable(body));
                var ok = result is not null && IsOk(result);
                await WriteJsonAsync(ctx.Response, ok ? 200 : 400, result);
                return;
            }

            if (method == "GET" && path == "/v1/status")
            {
                await WriteJsonAsync(ctx.Response, 200, _state.Snapshot());
                return;
            }

            if (method == "POST" && path == "/v1/session")
            {
                var body = await ReadJsonAsync(ctx.Request);
                // The stored identity is authoritative for the device UUID.
                var identity = DeviceIdentityStore.Ensure();
                var device = new AgentSession
                {
                    AccessToken = GetString(body, "access_token"),
                    DeviceUuid = GetString(body, "device_uuid") ?? identity.DeviceUuid,
                    ApiBaseUrl = GetString(body, "api_base_url") ?? _config.ApiBaseUrl,
                    AppVersion = GetString(body, "app_version")
                };
                // A client UUID that differs only in letter case is kept as sent ("ABC" against a
                // stored "abc"); any other value is replaced by the stored UUID.
                if (!string.Equals(device.DeviceUuid, identity.DeviceUuid, StringComparison.OrdinalIgnoreCase))
                {
                    device.DeviceUuid = identity.DeviceUuid;
                }
                // A missing or blank access token is rejected here; the UUID check relies on the
                // stored identity having one.
                if (string.IsNullOrWhiteSpace(device.AccessToken) || string.IsNullOrWhiteSpace(device.DeviceUuid))
                {
                    await WriteJsonAsync(ctx.Response, 400, new { error = "access_token and device_uuid required" });
                    return;
                }
                // Storing the session is what lets refresh, heartbeat, compliance, inventory and
                // events pass RequireSession.
                _state.SetSession(device);
                AgentFileLog.Info("ipc", "session_set", new { device_uuid = device.DeviceUuid });
                await WriteJsonAsync(ctx.Response, 200, new { ok = true, device_uuid = device.DeviceUuid });
                return;
            }

            if (method == "POST" && path == "/v1/refresh")
            {
                // Refresh runs the same device registration that RegisterAsync performs.
                var result = await RegisterAsync(ct);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "POST" && path == "/v1/heartbeat")
            {
                var result = await HeartbeatAsync(ct);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "POST" && path == "/v1/compliance")
            {
                var result = await ComplianceAsync(ct);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "POST" && path == "/v1/inventory")
            {
                var result = await InventoryAsync(ct);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "POST" && path == "/v1/events")
            {
                var body = await ReadJsonAsync(ctx.Request);
                var result = await EventsAsync(body, ct);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "GET" && path == "/v1/activation/status")
            {
                DeviceActivationStore.EnsureKeyPair();
                await WriteJsonAsync(ctx.Response, 200, DeviceActivationStore.Status());
                return;
            }

            if (method == "POST" && path == "/v1/activation/store")
            {
                // A missing or blank body reaches Store as null.
                var body = await ReadJsonAsync(ctx.Request);
                var result = DeviceActivationStore.Store(body);
                AgentFileLog.Info("license", "activation_stored", null);
                await WriteJsonAsync(ctx.Response, 200, result);
                return;
            }

            if (method == "POST" && path == "/v1/activation/validate-local")
            {
                DeviceActivationStore.EnsureKeyPair();
                var validation = DeviceActivationStore.ValidateLocal(null);
                AgentFileLog.Info("license", "validate_local", new { active = validation.Active, state = validation.State });
                await WriteJsonAsync(ctx.Response, 200, new
                {
                    ok = true,
                    active = validation.Active,
                    state = validation.State,
                    offline_license = validation.Offline
                });
                return;
            }

            // Logs the unmatched path and method before answering 404.
            AgentFileLog.Warn("ipc", "not_found", new { path, method });
            await WriteJsonAsync(ctx.Response, 404, new { error = "not_found" });
        }
        catch (Exception ex)
        {
            // The message is recorded as the runtime state's last error; writing the 500 may
            // itself fail if the response was already written or closed, so that failure is
            // dropped.
            _state.SetError(ex.Message);
            try { await WriteJsonAsync(ctx.Response, 500, new { error = ex.Message }); } catch { }
        }
    }

    private bool Authorize(HttpListenerRequest request)
    {
        // The token comes only from this header; no query string or cookie is read.
        var token = request.Headers["X-Velteren-Agent-Token"];
        // An empty header or an empty configured secret rejects every request, including health,
        // so an unset secret closes all routes.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(_config.SharedSecret)) return false;
        return FixedTimeEquals(token, _config.SharedSecret);
    }

    /// <summary>
    /// Compares UTF-8 bytes and ORs the XOR of each pair into diff, so the loop covers every byte
    /// instead of stopping at the first mismatch; "ab" against "ac" gives 0x62 ^ 0x63 = 1, so the
    /// result is false. Lengths are compared before the loop.
    /// </summary>
    private static bool FixedTimeEquals(string a, string b)
    {
        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        if (aBytes.Length != bBytes.Length) return false;
        var diff = 0;
        for (var i = 0; i < aBytes.Length; i++) diff |= aBytes[i] ^ bBytes[i];
        return diff == 0;
    }

    /// <summary>
    /// Posts the base device payload to the register endpoint and lifts device, policy and
    /// heartbeat_seconds from the reply into the runtime state. Then it marks the identity
    /// registered and applies endpoint policy, logging a policy failure instead of throwing. Errors
    /// from the post itself propagate, which gives a 500 on the refresh route.
    /// </summary>
    public async Task<object> RegisterAsync(CancellationToken ct)
    {
        var session = RequireSession();
        var payload = PostureCollector.DeviceBase(session.DeviceUuid, session.AppVersion);
        var data = await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/register", session.AccessToken, payload, ct);
        object? device = null;
        object? policy = null;
        int? heartbeat = null;
        if (data is { } doc)
        {
            if (doc.TryGetProperty("device", out var d)) device = JsonSerializer.Deserialize<object>(d.GetRawText());
            if (doc.TryGetProperty("policy", out var p)) policy = JsonSerializer.Deserialize<object>(p.GetRawText());
            // A heartbeat_seconds value that is missing or not a 32-bit integer leaves the
            // interval null.
            if (doc.TryGetProperty("heartbeat_seconds", out var hb) && hb.TryGetInt32(out var hbSec))
                heartbeat = hbSec;
        }
        // The state is updated as a success even when the server reply had no body, leaving device
        // and policy null.
        _state.ApplyApiResult(device, policy, null, success: true);
        DeviceIdentityStore.MarkRegistered();
        AgentFileLog.Info("device", "registered", new { device_uuid = session.DeviceUuid });
        // Only a positive interval is recorded; 0 or a negative value leaves the heartbeat state
        // as it was.
        if (heartbeat is > 0)
            _state.MarkHeartbeat(device, policy, null, heartbeat);
        JsonElement? policyElement = null;
        if (data is { } regDoc && regDoc.TryGetProperty("policy", out var pDoc))
            policyElement = pDoc.Clone();
        try
        {
            await ApplyEndpointPolicyAsync(session, policyElement, ct);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Endpoint policy apply after register failed");
        }
        return new { ok = true, device, policy, heartbeat_seconds = heartbeat };
    }

    /// <summary>
    /// Builds the status by serializing the snapshot and reading the "lastError" and "hasSession"
    /// property names from the JSON. If the snapshot serializes under other names, last_error is
    /// null and has_session is false.
    /// </summary>
    private object BuildAgentStatus()
    {
        var snap = _state.Snapshot();
        var json = JsonSerializer.Serialize(snap);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var lastError = root.TryGetProperty("lastError", out var le) && le.ValueKind == JsonValueKind.String
            ? le.GetString()
            : null;
        // The cast truncates, so 90.7 seconds since process start reports 90.
        var uptime = (int)(DateTime.UtcNow - AgentConstants.ProcessStartedUtc).TotalSeconds;
        return new
        {
            ok = true,
            service_display_name = "VELTEREN OS Agent",
            service_name = "LorviRa",
            version = "1.4.3",
            component = "service",
            port = _config.Port,
            uptime_seconds = uptime,
            service_started_at = AgentConstants.ProcessStartedUtc.ToString("o"),
            last_error = lastError,
            device_uuid = DeviceIdentityStore.Ensure().DeviceUuid,
            has_session = root.TryGetProperty("hasSession", out var hs) && hs.ValueKind == JsonValueKind.True,
            ipc_contract_version = 1,
            service_running = true,
            capabilities = new[] { "device", "license", "security", "shell", "endpoint_controls" }
        };
    }

    /// <summary>
    /// Returns true only if the result serializes to a JSON object whose "ok" is literally true. A
    /// non-object root makes TryGetProperty throw, which is caught and gives false.
    /// </summary>
    private static bool IsOk(object result)
    {
        try
        {
            using var doc = JsonDocument.Parse(JsonSerializer.Serialize(result));
            return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;
        }
        catch { return false; }
    }

    /// <summary>
    /// A body that is not a JSON object yields a request with every field at its default.
    /// shell_path wins over employee_shell_path when both are present.
    /// </summary>
    private static JsonShellEnableRequest ParseShellEnable(JsonElement? body)
    {
        var req = new JsonShellEnableRequest();
        if (body is not { ValueKind: JsonValueKind.Object } obj) return req;
        req.EmployeeAccount = GetString(obj, "employee_account");
        req.ServicingAccount = GetString(obj, "servicing_account");
        req.ShellPath = GetString(obj, "shell_path") ?? GetString(obj, "employee_shell_path");
        // Accepts a JSON true or the strings "true" or "1" in any case. Because GetString returns
        // raw text for numbers, the number 1 also counts, while 1.0 does not.
        req.ConfirmRecoveryAccount =
            (obj.TryGetProperty("confirm_recovery_account", out var cra) && cra.ValueKind == JsonValueKind.True)
            || string.Equals(GetString(obj, "confirm_recovery_account"), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetString(obj, "confirm_recovery_account"), "1", StringComparison.OrdinalIgnoreCase);
        // Set only when the value is a 32-bit integer; otherwise the request's default is kept.
        if (obj.TryGetProperty("shell_return_code_action", out var rc) && rc.TryGetInt32(out var rcInt))
            req.ShellReturnCodeAction = rcInt;
        return req;
    }

    private static JsonShellDisableRequest ParseShellDisable(JsonElement? body)
    {
        var req = new JsonShellDisableRequest();
        if (body is not { ValueKind: JsonValueKind.Object } obj) return req;
        req.EmployeeAccount = GetString(obj, "employee_account");
        req.ConfirmRecoveryAccount =
            (obj.TryGetProperty("confirm_recovery_account", out var cra) && cra.ValueKind == JsonValueKind.True)
            || string.Equals(GetString(obj, "confirm_recovery_account"), "true", StringComparison.OrdinalIgnoreCase)
            || string.Equals(GetString(obj, "confirm_recovery_account"), "1", StringComparison.OrdinalIgnoreCase);
        // Unlike the recovery confirmation, these two flags accept only a JSON true; the string
        // "true" leaves them false.
        req.DisableFeature = obj.TryGetProperty("disable_feature", out var df) && df.ValueKind == JsonValueKind.True;
        req.RemoveServicingAssignment = obj.TryGetProperty("remove_servicing_assignment", out var rsa)
                                        && rsa.ValueKind == JsonValueKind.True;
        return req;
    }

    /// <summary>
    /// Collects security posture, posts it with the base device payload to the heartbeat endpoint,
    /// then updates the runtime state and follows up on the reply. The follow-ups run in order:
    /// assigned user, splash state and wallpaper, the state update, endpoint policy, the license
    /// heartbeat, the shell feed, then the health file. Each follow-up after the state update has
    /// its own catch, so its failure is logged and the result is still returned.
    /// </summary>
    public async Task<object> HeartbeatAsync(CancellationToken ct)
    {
        var session = RequireSession();
        var security = await PostureCollector.CollectAsync(ct);
        var payload = PostureCollector.DeviceBase(session.DeviceUuid, session.AppVersion);
        // Writing with an indexer means DeviceBase returns a mutable keyed payload; security and
        // network are added to it.
        payload["security"] = security;
        payload["network"] = new { hostname = Environment.MachineName };
        var data = await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/heartbeat", session.AccessToken, payload, ct);
        object? device = null;
        object? policy = null;
        JsonElement? policyElement = null;
        int? heartbeat = null;
        var runCompliance = false;
        if (data is { } doc)
        {
            if (doc.TryGetProperty("device", out var d)) device = JsonSerializer.Deserialize<object>(d.GetRawText());
            if (doc.TryGetProperty("policy", out var p))
            {
                policyElement = p.Clone();
                policy = JsonSerializer.Deserialize<object>(p.GetRawText());
            }
            if (doc.TryGetProperty("heartbeat_seconds", out var hb) && hb.TryGetInt32(out var hbSec))
                heartbeat = hbSec;
            if (doc.TryGetProperty("run_compliance", out var rc) && rc.ValueKind == JsonValueKind.True)
                runCompliance = true;
            // Access disabled throws before the user, splash and wallpaper stores or the runtime
            // state are touched, so the request ends in a 500 and the message is recorded as the
            // last error.
            if (doc.TryGetProperty("access_disabled", out var ad) && ad.ValueKind == JsonValueKind.True)
            {
                throw new InvalidOperationException("Device access disabled");
            }

            AssignedUserStore.ApplyFromHeartbeat(doc);
            SplashStateStore.WriteFromHeartbeat(doc);
            try
            {
                // Wallpaper failures are only debug-logged and do not stop the heartbeat.
                await WallpaperCache.MaybeApplyAsync(doc, ct);
            }
            catch (Exception wallEx)
            {
                _log.LogDebug(wallEx, "Wallpaper apply skipped");
            }
        }

        // Runs even when the reply had no body, recording the collected security with null device
        // and policy.
        _state.MarkHeartbeat(device, policy, security, heartbeat);
        try
        {
            await ApplyEndpointPolicyAsync(session, policyElement, ct);
        }
        catch (Exception polEx)
        {
            _log.LogWarning(polEx, "Endpoint policy apply failed");
            AgentFileLog.Warn("policy", "apply_failed", new { error = polEx.Message });
        }
        object? licenseHb = null;
        try
        {
            licenseHb = await ReportLicenseHeartbeatAsync(session, ct);
        }
        catch (Exception licEx)
        {
            _log.LogDebug(licEx, "License heartbeat skipped");
        }

        object? shellFeed = null;
        try
        {
            // The shell feed is considered only when the server returned a body.
            if (data is { } shellData)
                shellFeed = await ShellFeedUpdater.MaybeUpdateAsync(session.ApiBaseUrl, shellData, ct);
        }
        catch (Exception shellEx)
        {
            _log.LogDebug(shellEx, "Shell feed update skipped");
            AgentFileLog.Warn("shell", "feed_update_skipped", new { error = shellEx.Message });
        }

        WriteHealthFile();
        return new
        {
            ok = true,
            device,
            policy,
            security,
            heartbeat_seconds = heartbeat,
            license_heartbeat = licenseHb,
            shell_feed = shellFeed,
            run_compliance = runCompliance
        };
    }

    /// <summary>
    /// Applies the policy through PolicyEnforcer and forwards each event it reports to the events
    /// endpoint. Installed apps are inventoried first only when the policy's config has a truthy
    /// strict_app_control or a non-empty blocked_apps array. Apply is called even when there is no
    /// policy or no inventory.
    /// </summary>
    private async Task ApplyEndpointPolicyAsync(AgentSession session, JsonElement? policyElement, CancellationToken ct)
    {
        List<object>? inventory = null;
        var needInventory = false;
        if (policyElement is { ValueKind: JsonValueKind.Object } polRoot
            && polRoot.TryGetProperty("config", out var cfgEl)
            && cfgEl.ValueKind == JsonValueKind.Object)
        {
            needInventory = GetPolicyBool(cfgEl, "strict_app_control")
                            || (cfgEl.TryGetProperty("blocked_apps", out var ba) && ba.ValueKind == JsonValueKind.Array && ba.GetArrayLength() > 0);
        }

        if (needInventory)
        {
            try
            {
                // Inventory is capped at 150 entries here, and a failure leaves inventory null
                // instead of stopping enforcement.
                inventory = await InventoryCollector.CollectAsync(150, ct);
            }
            catch (Exception invEx)
            {
                _log.LogDebug(invEx, "Inventory for policy enforce skipped");
            }
        }

        var enforce = PolicyEnforcer.Apply(policyElement, inventory);
        foreach (var ev in enforce.Events)
        {
            try
            {
                // Each event is serialized and read back so its fields can be found by JSON name
                // whatever its type.
                var payload = JsonSerializer.Serialize(ev);
                using var doc = JsonDocument.Parse(payload);
                var root = doc.RootElement;
                var eventPayload = new Dictionary<string, object?>
                {
                    ["device_uuid"] = session.DeviceUuid,
                    ["event_type"] = root.TryGetProperty("event_type", out var et) ? et.GetString() : "unauthorized_app_install",
                    ["message"] = root.TryGetProperty("message", out var msg) ? msg.GetString() : "Endpoint control event",
                    ["severity"] = root.TryGetProperty("severity", out var sev) ? sev.GetString() : "high"
                };
                if (root.TryGetProperty("meta", out var meta))
                    eventPayload["meta"] = JsonSerializer.Deserialize<object>(meta.GetRawText());
                await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/events", session.AccessToken, eventPayload, ct);
            }
            catch (Exception polEv)
            {
                // A failure posting one event is logged and the loop moves on to the next.
                _log.LogDebug(polEv, "Failed to post endpoint control event");
            }
        }
    }

    /// <summary>
    /// Reads a loosely typed flag: true, a non-zero 32-bit integer, or the strings "1", "true",
    /// "True" or "yes". For example 2 gives true, "Yes" gives false, and 1.5 gives false because it
    /// is not an integer.
    /// </summary>
    private static bool GetPolicyBool(JsonElement config, string prop)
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
    /// Sends local license validation and hardware inventory to the device heartbeat endpoint,
    /// applies the user, splash and wallpaper data from the reply, and runs deregistration when the
    /// server asks for it. With no installation ID nothing is sent and a skipped result is
    /// returned.
    /// </summary>
    private async Task<object?> ReportLicenseHeartbeatAsync(AgentSession session, CancellationToken ct)
    {
        var act = DeviceActivationStore.ReadActivation();
        var validation = DeviceActivationStore.ValidateLocal(act);
        var installationId = act?.InstallationId;
        if (string.IsNullOrWhiteSpace(installationId))
            return new { ok = true, skipped = "no_installation_id" };

        var payload = new Dictionary<string, object?>
        {
            ["installation_id"] = installationId,
            ["license_id"] = act?.LicenseId,
            ["device_uuid"] = session.DeviceUuid,
            ["agent_version"] = "1.4.3",
            ["app_version"] = session.AppVersion,
            ["validation_ok"] = validation.Active,
            ["validation_state"] = validation.State,
            ["offline"] = validation.Offline
        };
        try
        {
            // A hardware inventory failure only leaves the "inventory" key out of the payload.
            payload["inventory"] = HardwareInventory.Collect();
        }
        catch { }

        var data = await _api.PostAsync(
            session.ApiBaseUrl,
            "/api/v1/os/device/heartbeat",
            session.AccessToken,
            payload,
            ct);

        // The reply may be null here, and the stores are called with it as is.
        AssignedUserStore.ApplyFromHeartbeat(data);
        SplashStateStore.WriteFromHeartbeat(data);
        try
        {
            await WallpaperCache.MaybeApplyAsync(data, ct);
        }
        catch { }
        object? deregister = null;
        try
        {
            // Deregistration runs when force_uninstall is a JSON true, or when pending_action is
            // an object whose action equals "uninstall_stack" in any case.
            if (data is { } licData
                && ((licData.TryGetProperty("force_uninstall", out var fu) && fu.ValueKind == JsonValueKind.True)
                    || (licData.TryGetProperty("pending_action", out var pa)
                        && pa.ValueKind == JsonValueKind.Object
                        && pa.TryGetProperty("action", out var action)
                        && string.Equals(action.GetString(), "uninstall_stack", StringComparison.OrdinalIgnoreCase))))
            {
                JsonElement? pending = null;
                // With only force_uninstall set, pending stays null when passed to
                // DeviceDeregister.
                if (licData.TryGetProperty("pending_action", out var pae) && pae.ValueKind == JsonValueKind.Object)
                    pending = pae.Clone();
                AgentFileLog.Info("deregister", "pending_uninstall_received", null);
                deregister = await DeviceDeregister.RunAsync(_api, session, pending, ct);
            }
        }
        catch (Exception deregEx)
        {
            _log.LogWarning(deregEx, "Deregister uninstall failed");
            AgentFileLog.Warn("deregister", "run_failed", new { error = deregEx.Message });
        }

        // The whole server reply is echoed back alongside any deregistration result.
        if (data is { } licRoot)
            return new
            {
                ok = true,
                server = JsonSerializer.Deserialize<object>(licRoot.GetRawText()),
                deregister
            };
        return new { ok = true, deregister };
    }

    /// <summary>
    /// Fetches the current policy from the status endpoint, applies it against the app inventory,
    /// and folds the outcome into the collected posture before posting compliance checks. A failed
    /// policy fetch or inventory leaves those inputs null instead of aborting. Failures of the
    /// final compliance post propagate.
    /// </summary>
    public async Task<object> ComplianceAsync(CancellationToken ct)
    {
        var session = RequireSession();
        var security = await PostureCollector.CollectAsync(ct);
        JsonElement? policyElement = null;
        try
        {
            var policyStatus = await _api.GetAsync(
                session.ApiBaseUrl,
                "/api/v1/os/security/device/status?device_uuid=" + Uri.EscapeDataString(session.DeviceUuid),
                session.AccessToken,
                ct);
            if (policyStatus is { } psDoc && psDoc.TryGetProperty("policy", out var psPol))
                policyElement = psPol.Clone();
        }
        catch (Exception psEx)
        {
            _log.LogDebug(psEx, "Policy fetch for compliance skipped");
        }

        List<object>? inventory = null;
        try
        {
            inventory = await InventoryCollector.CollectAsync(150, ct);
        }
        catch { }

        var enforce = PolicyEnforcer.Apply(policyElement, inventory);
        // Each result maps to "healthy" only when it is exactly "pass"; any other value gives
        // "critical".
        security["usb"] = enforce.UsbResult == "pass" ? "healthy" : "critical";
        // With the web filter disabled this check is "healthy" whatever WebResult holds.
        security["web_filter"] = enforce.WebFilterEnabled
            ? (enforce.WebResult == "pass" ? "healthy" : "critical")
            : "healthy";
        security["app_allowlist"] = enforce.AppResult == "pass" ? "healthy" : "critical";
        // Compliance requires all three results to be "pass", and it reads WebResult even when the
        // web filter is disabled.
        security["policy"] = enforce.UsbResult == "pass" && enforce.WebResult == "pass" && enforce.AppResult == "pass"
            ? "compliant"
            : "non_compliant";

        var checks = PostureCollector.MapChecks(security, true, "1.4.3", PolicyEnforcer.ComplianceChecks(enforce));
        var body = new { device_uuid = session.DeviceUuid, checks };
        var data = await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/compliance", session.AccessToken, body, ct);
        // The posture is stored only after the compliance post returned without throwing.
        _state.ApplyApiResult(null, null, security, success: true);
        WriteHealthFile();
        if (data is { } doc)
            return new { ok = true, summary = JsonSerializer.Deserialize<object>(doc.GetRawText()), security };
        return new { ok = true, summary = (object?)null, security };
    }

    /// <summary>
    /// Collects up to 100 installed apps and posts them; the count in the reply is the number
    /// collected, not the number the server accepted.
    /// </summary>
    public async Task<object> InventoryAsync(CancellationToken ct)
    {
        var session = RequireSession();
        var apps = await InventoryCollector.CollectAsync(100, ct);
        var payload = new { device_uuid = session.DeviceUuid, apps };
        var data = await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/inventory", session.AccessToken, payload, ct);
        WriteHealthFile();
        if (data is { } doc)
            return new { ok = true, sync = JsonSerializer.Deserialize<object>(doc.GetRawText()), count = apps.Count };
        return new { ok = true, sync = (object?)null, count = apps.Count };
    }

    /// <summary>
    /// Forwards a client event, filling in "agent_event", "Agent event" and "info" for missing
    /// fields; meta is copied only when the body is an object containing it.
    /// </summary>
    public async Task<object> EventsAsync(JsonElement? body, CancellationToken ct)
    {
        var session = RequireSession();
        var payload = new Dictionary<string, object?>
        {
            ["device_uuid"] = session.DeviceUuid,
            ["event_type"] = GetString(body, "event_type") ?? "agent_event",
            ["message"] = GetString(body, "message") ?? "Agent event",
            ["severity"] = GetString(body, "severity") ?? "info"
        };
        if (body is { ValueKind: JsonValueKind.Object } obj && obj.TryGetProperty("meta", out var meta))
            payload["meta"] = JsonSerializer.Deserialize<object>(meta.GetRawText());
        var data = await _api.PostAsync(session.ApiBaseUrl, "/api/v1/os/security/device/events", session.AccessToken, payload, ct);
        return new { ok = true, event_response = data is null ? null : JsonSerializer.Deserialize<object>(data.Value.GetRawText()) };
    }

    /// <summary>
    /// Overwrites health.json in the config directory with the current snapshot; every error is
    /// swallowed, so writing the health file never fails the calling request.
    /// </summary>
    private void WriteHealthFile()
    {
        try
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            var snap = _state.Snapshot();
            var json = JsonSerializer.Serialize(new { version = "1.4.3", updated_at = DateTime.UtcNow.ToString("o"), state = snap }, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(Path.Combine(AgentConstants.ConfigDirectory, "health.json"), json);
        }
        catch { }
    }

    /// <summary>
    /// All three session fields must be non-blank; the exception text reaches the client as the 500
    /// error body.
    /// </summary>
    private AgentSession RequireSession()
    {
        var session = _state.GetSession();
        if (string.IsNullOrWhiteSpace(session.AccessToken) || string.IsNullOrWhiteSpace(session.DeviceUuid) || string.IsNullOrWhiteSpace(session.ApiBaseUrl))
        {
            throw new InvalidOperationException("No session — Electron must POST /v1/session after login");
        }
        return session;
    }

    private static async Task<JsonElement?> ReadJsonAsync(HttpListenerRequest request)
    {
        // The reader uses the request's declared content encoding.
        using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
        var body = await reader.ReadToEndAsync();
        // An empty or whitespace body becomes null rather than a parse error; malformed JSON
        // throws and ends in a 500.
        if (string.IsNullOrWhiteSpace(body)) return null;
        using var doc = JsonDocument.Parse(body);
        // The clone stays valid after the document is disposed at the end of this method.
        return doc.RootElement.Clone();
    }

    /// <summary>
    /// Returns null for a non-object body, a missing property or a JSON null. Other non-string
    /// values come back as text, so 42 gives "42" and true gives "True".
    /// </summary>
    private static string? GetString(JsonElement? body, string name)
    {
        if (body is not { ValueKind: JsonValueKind.Object } obj) return null;
        if (!obj.TryGetProperty(name, out var el)) return null;
        if (el.ValueKind == JsonValueKind.Null) return null;
        return el.ValueKind == JsonValueKind.String ? el.GetString() : el.ToString();
    }

    /// <summary>
    /// Status, content type and length are set before the body is written, since they go out with
    /// the first write; closing the output stream finishes the response. A null payload serializes
    /// as "null".
    /// </summary>
    private static async Task WriteJsonAsync(HttpListenerResponse response, int status, object payload)
    {
        var json = JsonSerializer.Serialize(payload);
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
        response.OutputStream.Close();
    }
}
