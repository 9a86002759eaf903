/*
 * Runs as a hosted background service that sends periodic heartbeats through the local IPC host.
 * After an 8-second start delay, each cycle sends one only when the session has an access token,
 * records any failure in the runtime state, and then sleeps.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace LorviRa;

public sealed class HeartbeatWorker : BackgroundService
{
    private readonly ILogger<HeartbeatWorker> _log;
    private readonly AgentRuntimeState _state;
    private readonly LocalIpcHost _ipc;

    public HeartbeatWorker(ILogger<HeartbeatWorker> log, AgentRuntimeState state, LocalIpcHost ipc)
    {
        _log = log;
        _state = state;
        _ipc = ipc;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // If the service stops during this first delay, the method ends with a cancellation
        // exception rather than through the loop's break.
        await Task.Delay(TimeSpan.FromSeconds(8), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // The interval is read at the start of each cycle, so a changed HeartbeatSeconds
            // applies from the next wait.
            var delay = TimeSpan.FromSeconds(_state.HeartbeatSeconds);
            try
            {
                if (!string.IsNullOrWhiteSpace(_state.GetSession().AccessToken))
                {
                    await _ipc.HeartbeatAsync(stoppingToken);
                    _log.LogInformation("Service heartbeat ok");
                }
            }
            catch (Exception ex)
            {
                // A failed heartbeat is recorded and the loop keeps going; a cancellation caught
                // here is then ended by the delay below.
                _state.SetError(ex.Message);
                _log.LogWarning(ex, "Service heartbeat failed");
            }
            try
            {
                await Task.Delay(delay, stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }
}
