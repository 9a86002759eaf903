/*
 * Holds the agent's session, the dashboard's last device, policy and security payloads, the sync
 * and heartbeat times and the last error behind one lock. A heartbeat merges payloads the same way
 * as any successful API result and can also change the heartbeat interval.
 */
namespace LorviRa;

/// <summary>The service's in-memory state: the session, what the dashboard last said and the last error.</summary>
public sealed class AgentRuntimeState
{
    private readonly object _gate = new();
    private AgentSession _session = new();
    private object? _device;
    private object? _policy;
    private object? _security;
    private DateTime? _lastHeartbeatAt;
    private DateTime? _lastSyncAt;
    private string? _lastError;
    /// <summary>
    /// Stays 60 seconds until a heartbeat supplies a positive interval.
    /// </summary>
    private int _heartbeatSeconds = 60;

    public int HeartbeatSeconds
    {
        get { lock (_gate) return _heartbeatSeconds; }
    }

    public AgentSession GetSession()
    {
        // Returns the held instance itself, not a copy. Replacing it goes through SetSession.
        lock (_gate) return _session;
    }

    public void SetSession(AgentSession session)
    {
        lock (_gate) _session = session;
    }

    public void SetError(string? message)
    {
        lock (_gate) _lastError = message;
    }

    /// <summary>A null device, policy or security keeps the value already held.</summary>
    public void ApplyApiResult(object? device, object? policy, object? security, bool success)
    {
        lock (_gate)
        {
            _device = device ?? _device;
            _policy = policy ?? _policy;
            _security = security ?? _security;
            // Payloads merge whatever the outcome. Only a success stamps the sync time and clears
            // the last error, so a failure keeps both as they were.
            if (success)
            {
                _lastSyncAt = DateTime.UtcNow;
                _lastError = null;
            }
        }
    }

    public void MarkHeartbeat(object? device, object? policy, object? security, int? heartbeatSeconds)
    {
        lock (_gate)
        {
            // Monitor locks are reentrant on the same thread, so this nested lock succeeds, and
            // the merge and the heartbeat stamp happen as one step.
            ApplyApiResult(device, policy, security, success: true);
            // Copying the sync stamp makes the heartbeat and sync times identical after a
            // heartbeat.
            _lastHeartbeatAt = _lastSyncAt;
            // A null, zero or negative value keeps the previous interval: 30 sets 30, but 0 leaves
            // 60.
            if (heartbeatSeconds is > 0)
                _heartbeatSeconds = heartbeatSeconds.Value;
        }
    }

    public object Snapshot()
    {
        lock (_gate)
        {
            // The payload objects go into the snapshot by reference. hasSession is true only when
            // the token has a non-whitespace character.
            return new
            {
                hasSession = !string.IsNullOrWhiteSpace(_session.AccessToken),
                deviceUuid = _session.DeviceUuid,
                apiBaseUrl = _session.ApiBaseUrl,
                appVersion = _session.AppVersion,
                heartbeatSeconds = _heartbeatSeconds,
                lastHeartbeatAt = _lastHeartbeatAt?.ToString("o"),
                lastSyncAt = _lastSyncAt?.ToString("o"),
                lastError = _lastError,
                device = _device,
                policy = _policy,
                security = _security
            };
        }
    }
}
