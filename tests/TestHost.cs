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

    public void Dispose()
    {
        _host?.Dispose();
        Directory.Delete(DataDir, true);
    }
}
