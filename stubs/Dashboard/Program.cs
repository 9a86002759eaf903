namespace LorviRa.Dashboard;

/// <summary>Runs the dashboard stand-in: dotnet run --project stubs/Dashboard -- &lt;port&gt; &lt;folder&gt;</summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out var port))
        {
            Console.Error.WriteLine("usage: Dashboard <port> <folder>");
            return 2;
        }
        using var dashboard = new DashboardStandIn(port, args[1]);
        dashboard.Start();
        Console.WriteLine($"Dashboard stand-in on http://127.0.0.1:{port}/ answering from {dashboard.Folder}");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
