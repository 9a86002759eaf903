using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using LorviRa.Dashboard;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorviRa.Tests;

/// <summary>
/// Starts LocalIpcHost as Program joins it (AgentFileConfig, AgentRuntimeState, OsSecurityApiClient)
/// and calls it over HTTP with the shared-secret header; the configured dashboard is the stand-in,
/// answering from a folder of its own for each test.
/// </summary>
public abstract class AgentHarness : IAsyncLifetime
{
    /// <summary>
    /// Written into Config and sent as the token header on every request, so all harness calls
    /// match the host's secret.
    /// </summary>
    protected const string Secret = "test-secret";
    protected const string SecurityApi = "/api/v1/os/security/device/";
    protected const string LicenceApi = "/api/v1/os/device/heartbeat";
    protected const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
    protected const string UsbKey = @"SOFTWARE\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
    protected const string ChromeBlock = @"SOFTWARE\Policies\Google\Chrome\URLBlocklist";
    protected const string EdgeBlock = @"SOFTWARE\Policies\Microsoft\Edge\URLBlocklist";
    protected static readonly string CommonData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    /// <summary>
    /// Given to the host, so a test can inspect the same state the IPC endpoints change.
    /// </summary>
    protected readonly AgentRuntimeState State = new();
    protected readonly DashboardStandIn Dashboard;
    protected readonly AgentFileConfig Config;
    protected readonly LocalIpcHost Ipc;
    protected readonly HttpClient Http;

    protected AgentHarness()
    {
        // Every test starts from an empty agent folder; a settings file for the service is kept.
        var settings = File.Exists(AgentFileConfig.SettingsPath) ? File.ReadAllText(AgentFileConfig.SettingsPath) : null;
        // Deletes the whole agent tree, settings included, which is why the settings text read
        // just before is written back afterwards.
        ResetDirectory(Path.Combine(CommonData, "VELTEREN"));
        if (settings is not null)
        {
            Directory.CreateDirectory(AgentConstants.ConfigDirectory);
            File.WriteAllText(AgentFileConfig.SettingsPath, settings);
        }
        // The registry root sits outside the agent tree, so it is emptied on its own.
        ResetDirectory(RegistryRoot);
        // A GUID-named temp folder keeps each test's dashboard replies and log apart. DisposeAsync
        // deletes it.
        Dashboard = new DashboardStandIn(FreePort(), Path.Combine(Path.GetTempPath(), "lorvira-dashboard-" + Guid.NewGuid().ToString("N")));
        // Built in memory rather than loaded, so the host uses the test secret and talks to this
        // test's dashboard.
        Config = new AgentFileConfig { Port = FreePort(), SharedSecret = Secret, ApiBaseUrl = DashboardUrl };
        Ipc = new LocalIpcHost(NullLogger<LocalIpcHost>.Instance, State, new OsSecurityApiClient(), Config);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Config.Port}/") };
        Http.DefaultRequestHeaders.Add("X-Velteren-Agent-Token", Secret);
    }

    public Task InitializeAsync()
    {
        // The dashboard starts first, so it already listens when any request reaches the host.
        Dashboard.Start();
        return Ipc.StartAsync(CancellationToken.None);
    }

    public async Task DisposeAsync()
    {
        await Ipc.StopAsync(CancellationToken.None);
        Ipc.Dispose();
        Http.Dispose();
        Dashboard.Dispose();
        // Only the dashboard folder goes here. The agent and registry folders are left for the
        // next constructor to reset.
        Directory.Delete(Dashboard.Folder, recursive: true);
    }

    protected string DashboardUrl => $"http://127.0.0.1:{Dashboard.Port}";

    /// <summary>Writes the stand-in's reply to a path, {"data": ...} as the dashboard API answers.</summary>
    protected void Reply(string path, object data) => DashboardFile(path, JsonSerializer.SerializeToUtf8Bytes(new { data }));

    protected void DashboardFile(string path, byte[] bytes)
    {
        var file = Path.Combine(Dashboard.Folder, path.TrimStart('/'));
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, bytes);
    }

    /// <summary>The bodies the dashboard stand-in logged for a path (its query left aside).</summary>
    protected List<JsonElement> Requests(string path)
    {
        // No log file means the dashboard has received no request yet.
        if (!File.Exists(Dashboard.LogPath)) return [];
        return File.ReadAllLines(Dashboard.LogPath)
            .Select(line => JsonDocument.Parse(line).RootElement.Clone())
            .Where(r => r.GetProperty("path").GetString()!.Split('?')[0] == path)
            .Select(r => r.GetProperty("body"))
            .ToList();
    }

    protected static async Task<bool> Eventually(Func<bool> condition, int seconds = 10)
    {
        // Polls every 100 ms, at most seconds×10 times (100 polls, about ten seconds, by default).
        // A last check then decides the result.
        for (var i = 0; i < seconds * 10 && !condition(); i++) await Task.Delay(100);
        return condition();
    }

    protected Task<(HttpStatusCode Status, JsonElement Body)> Get(string path) => Send(HttpMethod.Get, path, null);

    protected Task<(HttpStatusCode Status, JsonElement Body)> Post(string path, object? body = null) => Send(HttpMethod.Post, path, body);

    private async Task<(HttpStatusCode, JsonElement)> Send(HttpMethod method, string path, object? body)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
            req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var res = await Http.SendAsync(req);
        var text = await res.Content.ReadAsStringAsync();
        // Every answer must be JSON. An empty or non-JSON body throws here, whatever the status
        // code.
        return (res.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    protected Task<(HttpStatusCode Status, JsonElement Body)> EnableShell() =>
        Post("/v1/shell/enable", new { employee_account = "nobody", servicing_account = "root", shell_path = "/bin/sh", confirm_recovery_account = true });

    protected Task SetSession() =>
        Post("/v1/session", new { access_token = "token-1", app_version = "2.0.0" });

    protected static void ResetDirectory(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
        Directory.CreateDirectory(path);
    }

    /// <summary>The stand-in registry's HKLM folder: a key is a folder, a value a file.</summary>
    protected static string RegistryRoot => Path.Combine(CommonData, "Registry", "HKLM");

    /// <summary>
    /// Backslashes become separators, so SOFTWARE\A\B maps to RegistryRoot/SOFTWARE/A/B.
    /// </summary>
    protected static string RegistryKey(string key) => Path.Combine(RegistryRoot, key.Replace('\\', '/'));

    protected static string? RegistryValue(string key, string name)
    {
        var file = Path.Combine(RegistryKey(key), name);
        return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    protected static void SetRegistryValue(string key, string name, string text)
    {
        Directory.CreateDirectory(RegistryKey(key));
        File.WriteAllText(Path.Combine(RegistryKey(key), name), text);
    }

    /// <summary>
    /// Sorted for a stable order. A missing key gives an empty array rather than throwing.
    /// </summary>
    protected static string[] RegistryValueNames(string key) =>
        Directory.Exists(RegistryKey(key)) ? Directory.GetFiles(RegistryKey(key)).Select(f => Path.GetFileName(f)).Order().ToArray() : [];

    protected static int FreePort()
    {
        // Port 0 lets the OS pick a free loopback port. It is released at once, so the host or
        // dashboard can bind to it next.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
