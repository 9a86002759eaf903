namespace LorviRa;

/// <summary>Starts the LorviRa Windows service: the local IPC bridge and the background heartbeat.</summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(args);
        // The self-uninstall script stops and deletes the service by this name.
        builder.Services.AddWindowsService(options => options.ServiceName = "LorviRa");
        builder.Services.AddSingleton(AgentFileConfig.Load());
        builder.Services.AddSingleton<AgentRuntimeState>();
        builder.Services.AddSingleton<OsSecurityApiClient>();
        // One LocalIpcHost serves IPC as a hosted service and is handed to HeartbeatWorker.
        builder.Services.AddSingleton<LocalIpcHost>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<LocalIpcHost>());
        builder.Services.AddHostedService<HeartbeatWorker>();
        PolicyEnforcer.LoadLastVersion();
        builder.Build().Run();
    }
}
