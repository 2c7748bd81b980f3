using System.Diagnostics;
using System.Net;
using Xunit;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// The bridge stand-in from stubs/ at https://localhost: used when already running (as after the
/// README's start command), else started from its build output for the test run.
/// </summary>
public sealed class StandIn : IDisposable
{
    public const string ApiKey = "standin-key";
    public const string ViewerKey = "standin-viewer-key";

    private readonly Process? _process;

    public StandIn()
    {
        if (Reachable()) return;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "EndpointBridgeClient.slnx")))
            root = Path.GetDirectoryName(root)!;
        var project = Path.Combine(root, "stubs", "BridgeStandIn");
        var dll = Directory.GetFiles(Path.Combine(project, "bin"), "BridgeStandIn.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        _process = Process.Start(new ProcessStartInfo("dotnet", [dll]) { WorkingDirectory = project, UseShellExecute = false, RedirectStandardOutput = true });
        // Reading the redirected output asynchronously keeps the pipe drained, so the child cannot
        // block on a full pipe.
        _process!.BeginOutputReadLine();
        for (var i = 0; i < 60 && !Reachable(); i++) Thread.Sleep(500);
    }

    private static bool Reachable()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            return http.GetAsync("https://localhost/Client/Validate").Result.StatusCode == HttpStatusCode.Unauthorized;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        try { _process?.Kill(true); } catch { }
    }
}

/// <summary>
/// Test classes tagged [Collection("StandIn")] share one StandIn instance for the whole run.
/// </summary>
[CollectionDefinition("StandIn")]
public class StandInCollection : ICollectionFixture<StandIn>;
