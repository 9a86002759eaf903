using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRa.Tests;

/// <summary>
/// Starts LocalIpcHost as Program joins it (AgentFileConfig, AgentRuntimeState, OsSecurityApiClient)
/// and calls it over HTTP with the shared-secret header.
/// </summary>
public abstract class AgentHarness : IAsyncLifetime
{
    protected const string Secret = "test-secret";
    protected static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    protected readonly AgentRuntimeState State = new();
    protected readonly AgentFileConfig Config;
    protected readonly LocalIpcHost Ipc;
    protected readonly HttpClient Http;

    protected AgentHarness()
    {
        // Every test starts from an empty agent folder; a settings file for the service is kept.
        var settings = File.Exists(AgentFileConfig.SettingsPath) ? File.ReadAllText(AgentFileConfig.SettingsPath) : null;
        ResetDirectory(Path.Combine(CommonData, "VELTEREN"));
        if (settings is not null)
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            File.WriteAllText(AgentFileConfig.SettingsPath, settings);
        }
        ResetDirectory(RegistryRoot);
        Config = new AgentFileConfig { Port = FreePort(), SharedSecret = Secret, ApiBaseUrl = $"http://127.0.0.1:{FreePort()}" };
        Ipc = new LocalIpcHost(NullLogger<LocalIpcHost>.Instance, State, new OsSecurityApiClient(), Config);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Config.Port}/") };
        Http.DefaultRequestHeaders.Add("X-Velteren-Agent-Token", Secret);
    }

    public virtual Task InitializeAsync() => Ipc.StartAsync(CancellationToken.None);

    public virtual async Task DisposeAsync()
    {
        await Ipc.StopAsync(CancellationToken.None);
        Ipc.Dispose();
        Http.Dispose();
    }

    protected Task<(HttpStatusCode Status, JsonElement Body)> Get(string path) => Send(HttpMethod.Get, path, null);

    protected Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object? body = null) => Send(HttpMethod.Post, path, body);

    private async Task<(HttpStatusCode, JsonElement)> Send(HttpMethod method, string path, object? body)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = new StringContent(body as string ?? JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        return (res.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    protected Task SetSession() =>
        Post("/v1/session", new { access_token = "token-1", app_version = "2.0.0" });

    protected static void ResetDirectory(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        Directory.CreateDirectory(path);
    }

    /// <summary>The stand-in registry's HKLM folder: a key is a folder, a value a file.</summary>
    protected static string RegistryRoot => Path.Combine(CommonData, "Registry", "HKLM");

    protected static string RegistryKey(string key) => Path.Combine(RegistryRoot, key.Replace('\\', '/'));

    protected static string? RegistryValue(string key, string name)
    {
        var file = Path.Combine(RegistryKey(key), name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    protected static string[] RegistryValueNames(string key) =>
        Directory.Exists(RegistryKey(key)) ? Directory.GetFiles(RegistryKey(key)).Select(f => Path.GetFileName(f)).Order().ToArray() : [];

    protected static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
