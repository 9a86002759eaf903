// Stand-in for the cloud dashboard (a server that commands machines, so only a plain stand-in).
// It listens on http://127.0.0.1:<port>/ only, appends every request as one JSON line (method,
// path with query, body) to <folder>/requests.log, and answers 200 with the bytes of the file at
// <folder>/<path without its query>, or 404 when there is none. The folder is the dashboard's state.
using System.Net;
using System.Text;
using System.Text.Json;

namespace LorviRa.Dashboard;

public sealed class DashboardStandIn : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly object _logGate = new();

    public DashboardStandIn(int port, string folder)
    {
        Port = port;
        Folder = Path.GetFullPath(folder);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public int Port { get; }

    public string Folder { get; }

    public string LogPath => Path.Combine(Folder, "requests.log");

    public void Start()
    {
        Directory.CreateDirectory(Folder);
        _listener.Start();
        _ = Task.Run(AcceptLoopAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptLoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                // The listener was stopped.
                return;
            }
            _ = Task.Run(() => Answer(ctx));
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        try
        {
            using var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8);
            Log(ctx.Request.HttpMethod, ctx.Request.Url!.PathAndQuery, reader.ReadToEnd());
            var file = Path.Combine(Folder, Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath).TrimStart('/'));
            if (File.Exists(file))
            {
                var bytes = File.ReadAllBytes(file);
                ctx.Response.StatusCode = 200;
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes);
            }
            else
            {
                ctx.Response.StatusCode = 404;
            }
            ctx.Response.Close();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("dashboard stand-in: " + ex.Message);
        }
    }

    private void Log(string method, string path, string body)
    {
        // A JSON body is logged as JSON, anything else as its text.
        object parsed = body;
        try
        {
            if (body.Length > 0) parsed = JsonDocument.Parse(body).RootElement.Clone();
        }
        catch (JsonException)
        {
        }
        var line = JsonSerializer.Serialize(new { method, path, body = parsed });
        lock (_logGate) File.AppendAllText(LogPath, line + "\n");
    }
}
