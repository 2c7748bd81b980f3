using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Xunit;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// The default SSH transport: the system ssh client with a reverse forward to the stand-in's sshd.
/// </summary>
[Collection("StandIn")]
public class SshTunnelTests
{
    /// <summary>
    /// No -Transport is passed, so the default SSH transport is used. The key folder comes from
    /// -SshKeyPath.
    /// </summary>
    private static ClientRun StartSsh(string keyDir, int port, params string[] extra) =>
        ClientRun.Start(["-Server", "localhost", "-LocalPort", port.ToString(), "-SshKeyPath", keyDir, "-LogLevel", "detailed", .. extra]);

    [Fact]
    public async Task Http_ThenTcpWithStoredKey_OverSsh()
    {
        var keyDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keys");
        await using var service = new LocalService();
        using var http = new HttpClient();
        string url;
        // The using block ends the first run before the 404 check below, so the tunnel has been
        // torn down by then.
        using (var run = StartSsh(keyDir, service.Port, "-ApiKey", StandIn.ApiKey, "-EnableTunnelAccessKey"))
        {
            url = SignalRTunnelTests.PublicUrl(run);
            Assert.Contains("Transport   : Ssh", run.Output);
            var accessKey = Regex.Match(run.WaitFor("Tunnel Access Key: "), @"Tunnel Access Key: (\S+)").Groups[1].Value;
            Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync(url + "/hello")).StatusCode);
            // Here the access key goes in the accessKey query parameter instead of the
            // X-Tunnel-Access-Key header.
            Assert.Equal("hello", await http.GetStringAsync(url + "/hello?accessKey=" + accessKey));
            // After the manager accepts it, the API key is written to "apikey" in the key folder.
            Assert.Equal(StandIn.ApiKey, File.ReadAllText(Path.Combine(keyDir, "apikey")));

            run.Interrupt();
            Assert.Equal(0, run.WaitForExit());
        }
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url + "/hello")).StatusCode);

        // The same key folder: the pair and the stored API key from the first run are used.
        var (localPort, _) = StreamTunnelTests.StartTcpEcho();
        // No -ApiKey is given, so this run only works if the key stored by the first run is read
        // back.
        using var tcp = StartSsh(keyDir, localPort, "-Tcp");
        var port = StreamTunnelTests.PublicPort(tcp, "Tcp");
        Assert.DoesNotContain("Generating SSH key pair", tcp.Output);
        using var outside = new TcpClient("127.0.0.1", port);
        Assert.Equal("over ssh", await StreamTunnelTests.Exchange(outside.GetStream(), "over ssh"));
    }

    [Fact]
    public void KeyThatMayNotCreateTunnels_IsRefusedAndStoredKeyDeleted()
    {
        var keyDir = Directory.CreateTempSubdirectory().FullName;
        using var run = StartSsh(keyDir, LocalService.FreePort(), "-ApiKey", StandIn.ViewerKey);
        Assert.Equal(0, run.WaitForExit());
        Assert.Contains("401 Unauthorized", run.Output);
        Assert.Contains("Your API key may not have permission to create tunnels.", run.Output);
        Assert.False(File.Exists(Path.Combine(keyDir, "apikey")));
    }

    [Fact]
    public void KilledSsh_IsLostConnection_AndRetryReconnects()
    {
        var keyDir = Directory.CreateTempSubdirectory().FullName;
        using var run = StartSsh(keyDir, LocalService.FreePort(), "-ApiKey", StandIn.ApiKey,
            "-RetryPolicy", "Limited", "-RetryCount", "1", "-RetryInterval", "1");
        SignalRTunnelTests.PublicUrl(run);

        // pkill -f matches against full command lines. Matching the known_hosts option that points
        // into this test's own key folder kills only this run's ssh process.
        Process.Start("pkill", ["-f", $"UserKnownHostsFile={keyDir}/known_hosts"])!.WaitForExit();
        run.WaitFor("SSH connection lost unexpectedly.");
        run.WaitFor("Retry attempt 1 of");
        // After the retry starts, this polls for up to 30 seconds for a second "Tunnel active",
        // which marks a successful reconnect.
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Regex.Matches(run.Output, "Tunnel active").Count < 2 && DateTime.UtcNow < deadline)
            Thread.Sleep(200);
        Assert.Equal(2, Regex.Matches(run.Output, "Tunnel active").Count);
    }
}
