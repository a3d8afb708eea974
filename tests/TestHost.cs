using System.Net;
using System.Net.Sockets;
using CalendarServer;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>A data folder of its own, and the start run on it.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>The application data folder of every test (the jump lists and the Bluebeam Revu index live there).</summary>
    public static readonly string AppData = Directory.CreateTempSubdirectory("appdata").FullName;

    static TestHost() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", AppData);

    private PluginHost _host;

    public string DataDir { get; } = Directory.CreateTempSubdirectory("data").FullName;

    public PluginHost Host => _host ??= new PluginHost(DataDir);

    public string Run(string command) => Host.Execute(command);

    public string Write(string relativePath, string text)
    {
        var path = Path.Combine(DataDir, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>The calendar stand-in server on a free port, serving this data, with both plugins' base addresses pointed at it.</summary>
    public CalendarStandInServer StartCalendarServer(string data)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var server = new CalendarStandInServer(Write("calendars.json", data), port);
        Environment.SetEnvironmentVariable("GRAPH_BASE_URL", server.GraphBaseAddress);
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_BASE_URI", server.GoogleBaseUri);
        return server;
    }

    public void Dispose()
    {
        _host?.Dispose();
        Directory.Delete(DataDir, true);
    }
}
