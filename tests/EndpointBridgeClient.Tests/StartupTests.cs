/*
 * Tests the parts of the client that finish before any tunnel opens: argument and settings-file
 * parsing with the rules applied after parsing, console and log output, the port prompt, SSH key
 * creation, storing the API key, and the bridge assignment call. Parse calls pass "-Config
 * /nonexistent" so that no settings file affects the result. Process runs point at "localhost:1",
 * where nothing answers, so they end at authentication. ApiKeyManager and BridgeAssignmentService
 * are called directly against a LoopbackManager.
 */
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Authentication;
using EndpointBridgeClient.Configuration;
using EndpointBridgeClient.Manager;
using Xunit;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// Jobs that end before a tunnel is opened: arguments, settings file, logging, prompts, keys and
/// the manager calls.
/// </summary>
public class StartupTests
{
    [Fact]
    public void Help_PrintsUsage_AndBadValueExitsWithRedError()
    {
        using (var help = ClientRun.Start("-Help"))
        {
            Assert.Equal(0, help.WaitForExit());
            Assert.Contains("USAGE:", help.Output);
        }
        using var bad = ClientRun.Start("-LogLevel", "loud");
        // An invalid option value makes the process exit with code 1, unlike the runs that fail
        // later and still exit with 0.
        Assert.Equal(1, bad.WaitForExit());
        Assert.Contains("[ERROR] Invalid log level 'loud'", bad.Output);
    }

    [Theory]
    [InlineData("-Output", "x")]
    [InlineData("-RetryPolicy", "x")]
    [InlineData("-Transport", "x")]
    public void Parse_RejectsUnknownValues(string option, string value)
    {
        var ex = Assert.Throws<ArgumentException>(() => CommandLineOptions.Parse([option, value, "-Config", "/nonexistent"]));
        Assert.Contains("Valid options", ex.Message);
    }

    [Fact]
    public void Parse_ReadsConfigFile_WithPostParseRules()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings.json");
        File.WriteAllText(path, """
            { "localPort": 5000, "managerUrl": "manager.test", "apiKey": "k", "tunnelType": "Udp",
              "transportMode": "Ssh", "webDebugEnabled": true, "output": "Log",
              "retryPolicy": { "policyType": "Limited", "retryCount": 2, "retryIntervalSeconds": 7 } }
            """);

        // Arguments other than -Config are ignored once a file is found.
        var options = CommandLineOptions.Parse(["-Config", path, "-LocalPort", "9"]);

        // The file's port wins over "-LocalPort 9". A Udp tunnel forces SignalR even though the
        // file says Ssh, and it turns web debug off. Output "Log" turns the log on.
        Assert.Equal(5000, options.LocalPort);
        Assert.Equal("manager.test", options.ManagerUrl);
        Assert.Equal(TransportMode.SignalR, options.TransportMode);
        Assert.False(options.WebDebugEnabled);
        Assert.True(options.LogEnabled);
        Assert.Equal(RetryPolicyType.Limited, options.RetryPolicy.PolicyType);
        // The file's retryIntervalSeconds of 7 becomes a seven-second TimeSpan.
        Assert.Equal(TimeSpan.FromSeconds(7), options.RetryPolicy.RetryInterval);
        Assert.Equal(path, options.LoadedConfigPath);
    }

    [Fact]
    public void Parse_AppliesPostParseRules()
    {
        // A Tcp tunnel turns off web debug, path filtering and the access key, but keeps IP
        // restriction. "-Debug" gives Verbose with timestamps even though "-LogLevel silent" is
        // also given. "-LogLocation" turns on logging, with output sent to both places.
        var tcp = CommandLineOptions.Parse(["-Config", "/nonexistent", "-Tcp", "-WebDebug", "-AllowedPaths", "/a", "-EnableTunnelAccessKey",
            "-DeniedIps", "10.0.0.1", "-ManagerUrl", "m.test", "-Debug", "-LogLevel", "silent", "-LogLocation", "x.log"]);
        Assert.Equal(TunnelType.Tcp, tcp.TunnelType);
        Assert.False(tcp.WebDebugEnabled);
        Assert.False(tcp.PathFilteringEnabled);
        Assert.False(tcp.EnableTunnelAccessKey);
        Assert.True(tcp.IpRestrictionEnabled);
        Assert.Equal("m.test", tcp.ManagerUrl);
        Assert.Equal(LogLevel.Verbose, tcp.Verbosity);
        Assert.True(tcp.ShowTimestamps);
        Assert.Equal(OutputType.Both, tcp.Output);
        Assert.True(tcp.LogEnabled);

        // A Udp tunnel overrides an explicit "-Transport ssh" and uses SignalR.
        var udp = CommandLineOptions.Parse(["-Config", "/nonexistent", "-Transport", "ssh", "-Udp"]);
        Assert.Equal(TransportMode.SignalR, udp.TransportMode);
    }

    [Fact]
    public void LogOutput_WritesMessagesToLogFileOnly()
    {
        using var run = ClientRun.Start("-Transport", "signalr", "-ApiKey", "k", "-LocalPort", "8080",
            "-Server", "localhost:1", "-Output", "log", "-LogLocation", "logs/client.log");
        Assert.Equal(0, run.WaitForExit());
        // The relative log location is resolved under the run's Home folder.
        var log = File.ReadAllText(Path.Combine(run.Home, "logs", "client.log"));
        Assert.Contains("ERROR Unable to authenticate", log);
        Assert.DoesNotContain("Unable to authenticate", run.Output);
    }

    [Fact]
    public void MissingPort_IsAskedInNormalMode_AndEndsQuietlyWhenSilent()
    {
        // With no port and silent logging, the client prints nothing and exits with 0 rather than
        // prompting.
        using (var silent = ClientRun.Start("-LogLevel", "silent", "-Server", "localhost:1", "-Transport", "signalr"))
        {
            Assert.Equal(0, silent.WaitForExit());
            Assert.Equal("", silent.Output.Trim());
        }

        using var asked = ClientRun.Start("-Server", "localhost:1", "-Transport", "signalr", "-ApiKey", "k");
        // This answers the "Enter Local Port:" prompt through standard input. The run then goes on
        // and fails at authentication.
        asked.Input.WriteLine("8081");
        asked.Input.Flush();
        Assert.Equal(0, asked.WaitForExit());
        Assert.Contains("Enter Local Port:", asked.Output);
        Assert.Contains("Local Port  : 8081", asked.Output);
        Assert.Contains("Unable to authenticate", asked.Output);
    }

    [Fact]
    public void SshMode_CreatesKeyPairInSshKeyPath()
    {
        var keyDir = Path.Combine(Directory.CreateTempSubdirectory().FullName, "keys");
        // No -Transport is passed, so SSH is used and the key pair is generated before
        // authentication fails.
        using var run = ClientRun.Start("-SshKeyPath", keyDir, "-ApiKey", "k", "-LocalPort", "8080", "-Server", "localhost:1");
        run.WaitForExit();
        // Passing run.Output as the message shows the client's output if the key file is missing.
        Assert.True(File.Exists(SshKeyManager.GetPrivateKeyPath(keyDir)), run.Output);
        Assert.StartsWith("ssh-ed25519 ", File.ReadAllText(SshKeyManager.GetPublicKeyPath(keyDir)));
        Assert.Contains("Unable to authenticate", run.Output);
    }

    [Fact]
    public async Task ApiKey_IsStoredWhenAccepted_ReusedAndDeletedWhenRefused()
    {
        var accepted = true;
        // The callback reads accepted on each request, so flipping it later turns the same manager
        // from accepting to refusing.
        using var manager = new LoopbackManager(_ => accepted ? (200, "") : (401, ""));
        var keyDir = Directory.CreateTempSubdirectory().FullName;
        var options = CommandLineOptions.Parse(["-Config", "/nonexistent", "-ManagerUrl", manager.Url,
            "-SshKeyPath", keyDir, "-ApiKey", "good", "-LogLevel", "silent"]);
        using var http = new HttpClient();

        Assert.Equal((true, "good"), await ApiKeyManager.ValidateAndSetupApiKeyAsync(http, options, null));
        Assert.Equal("good", File.ReadAllText(Path.Combine(keyDir, "apikey")));

        // Without -ApiKey the stored key is sent; once refused it is gone.
        options.ApiKey = "";
        accepted = false;
        // A refusal returns false together with the key that was sent, and the stored file is
        // removed.
        Assert.Equal((false, "good"), await ApiKeyManager.ValidateAndSetupApiKeyAsync(http, options, null));
        Assert.Equal("good", manager.ApiKeysSeen[^1]);
        Assert.False(File.Exists(Path.Combine(keyDir, "apikey")));
    }

    [Fact]
    public async Task BridgeAssignment_UsesManagerAnswer_ElseManagerHost()
    {
        var status = 200;
        // The reply echoes the request's query string, and the status variable can change the
        // status code between calls.
        using var manager = new LoopbackManager(request =>
            (status, $$"""{"success":true,"bridgeHost":"bridge.test","query":"{{request.Url!.Query}}"}"""));
        var service = new BridgeAssignmentService(new HttpClient());

        Assert.Equal("bridge.test", await service.GetAssignedBridgeAsync(manager.Url, "k", TunnelType.Tcp, TransportMode.SignalR));
        Assert.Equal("k", manager.ApiKeysSeen[^1]);

        status = 500;
        // On a 500 the method falls back to the host of the manager URL, which here is 127.0.0.1.
        Assert.Equal("127.0.0.1", await service.GetAssignedBridgeAsync(manager.Url, "k"));
    }
}
