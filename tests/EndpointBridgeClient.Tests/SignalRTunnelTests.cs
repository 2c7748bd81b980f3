using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// HTTP and WebSocket tunnels over SignalR, the client run as users start it against the stand-in.
/// </summary>
[Collection("StandIn")]
public class SignalRTunnelTests
{
    /// <summary>
    /// With UseCookies off, the handler never stores or replays cookies. A request carries only the
    /// Cookie header a test adds, so each simulated browser session is explicit.
    /// </summary>
    private static readonly HttpClient Public = new(new SocketsHttpHandler { UseCookies = false });

    internal static ClientRun StartTunnel(int port, params string[] extra) =>
        ClientRun.Start(["-Server", "localhost", "-ApiKey", StandIn.ApiKey, "-LocalPort", port.ToString(), "-LogLevel", "detailed", .. extra]);

    /// <summary>
    /// Takes the first run of non-space characters after "Public URL: " in the text WaitFor
    /// returns.
    /// </summary>
    internal static string PublicUrl(ClientRun run) => Regex.Match(run.WaitFor("Public URL: "), @"Public URL: (\S+)").Groups[1].Value;

    private static async Task<HttpResponseMessage> Get(string url, string? cookie = null, string? accessKey = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        if (accessKey != null) request.Headers.Add("X-Tunnel-Access-Key", accessKey);
        return await Public.SendAsync(request);
    }

    [Fact]
    public async Task Http_RelaysBodiesCookiesPerSessionLargeAndGzippedResponses()
    {
        await using var service = new LocalService();
        using var run = StartTunnel(service.Port, "-Transport", "signalr");
        var url = PublicUrl(run);

        var echo = await Public.PostAsync(url + "/echo", new StringContent("ping"));
        Assert.Equal("ping", await echo.Content.ReadAsStringAsync());

        // The cookie the service sets for one browser session is added to that session's later
        // requests only.
        var login = await Get(url + "/login", "session_id=1");
        // Set-Cookie must still reach the caller, and only one such header is expected.
        Assert.Contains("token=xyz", login.Headers.GetValues("Set-Cookie").Single());
        // Session 1 sent only "session_id=1", so the extra "token=xyz" can only have been added by
        // the tunnel. Session 2 gets nothing added.
        Assert.Equal("session_id=1; token=xyz", await (await Get(url + "/whoami", "session_id=1")).Content.ReadAsStringAsync());
        Assert.Equal("session_id=2", await (await Get(url + "/whoami", "session_id=2")).Content.ReadAsStringAsync());

        var large = await (await Get(url + "/large")).Content.ReadAsByteArrayAsync();
        Assert.Equal(LocalService.LargeSize, large.Length);
        // Checks every byte against the i % 251 pattern, so dropped, repeated or reordered chunks
        // fail the test even when the length is right.
        Assert.True(large.Select((b, i) => b == (byte)(i % 251)).All(ok => ok));

        Assert.Equal(LocalService.Text, await (await Get(url + "/text")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task NoCompression_AndEndpointFileHoldsPublicUrl()
    {
        await using var service = new LocalService();
        // The "out" folder does not exist yet, so the client has to create it before writing the
        // endpoint file.
        var endpointFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "endpoint.txt");
        using var run = StartTunnel(service.Port, "-Transport", "signalr", "-NoCompression", "-EndpointFile", endpointFile);
        var url = PublicUrl(run);

        // Waits for the message before reading the file, so the file is complete when it is
        // compared.
        run.WaitFor("Endpoint written to");
        Assert.Equal(url, File.ReadAllText(endpointFile));
        Assert.Equal(LocalService.Text, await (await Get(url + "/text")).Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task WebSocket_EchoesThroughTunnel()
    {
        await using var service = new LocalService();
        using var run = StartTunnel(service.Port, "-Transport", "signalr");
        var url = PublicUrl(run);

        using var socket = new ClientWebSocket();
        // The public URL uses https, so swapping the scheme to wss reaches the same host for the
        // WebSocket.
        await socket.ConnectAsync(new Uri(url.Replace("https://", "wss://") + "/ws"), default);
        await socket.SendAsync(Encoding.UTF8.GetBytes("hi there"), WebSocketMessageType.Text, true, default);
        var buffer = new byte[100];
        var received = await socket.ReceiveAsync(buffer, default);
        Assert.Equal("hi there", Encoding.UTF8.GetString(buffer, 0, received.Count));

        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
        Assert.Equal(WebSocketState.Closed, socket.State);
    }

    [Fact]
    public async Task TunnelOptions_SubdomainAccessKeyAndPaths_AndTakenSubdomainRetriesThenGivesUp()
    {
        await using var service = new LocalService();
        // A fresh "t" plus 10 hex characters per run keeps the subdomain from clashing with
        // tunnels left over from other runs.
        var name = "t" + Guid.NewGuid().ToString("N")[..10];
        using var run = StartTunnel(service.Port, "-Transport", "signalr", "-Subdomain", name, "-EnableTunnelAccessKey",
            "-AllowedPaths", "/hello,/api/**", "-DeniedPaths", "/api/internal/**");
        var url = PublicUrl(run);
        Assert.Equal($"https://{name}.localhost", url);
        // The denied list is waited for, and the returned output is then expected to hold the
        // allowed list and the access key as well.
        var output = run.WaitFor("Denied: /api/internal/**");
        Assert.Contains("Allowed: /hello, /api/**", output);
        var accessKey = Regex.Match(output, @"Tunnel Access Key: (\S+)").Groups[1].Value;

        Assert.Equal(HttpStatusCode.Unauthorized, (await Get(url + "/hello")).StatusCode);
        Assert.Equal("hello", await (await Get(url + "/hello", accessKey: accessKey)).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(url + "/whoami", accessKey: accessKey)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Get(url + "/api/internal/x", accessKey: accessKey)).StatusCode);

        // The first run still holds the subdomain, so this second run is refused and retries twice
        // at one-second intervals.
        using var second = StartTunnel(service.Port, "-Transport", "signalr", "-Subdomain", name,
            "-RetryPolicy", "Limited", "-RetryCount", "2", "-RetryInterval", "1");
        // The client exits with 0 even after giving up.
        Assert.Equal(0, second.WaitForExit());
        Assert.Contains("already in use", second.Output);
        Assert.Contains("Retry attempt 2 of 2", second.Output);
        // The output shows the final retry and the reconnection attempt as separate counters, 2 of
        // 2 and #3.
        Assert.Contains("Reconnection attempt #3", second.Output);
        Assert.Contains("Max retry attempts (2) exceeded", second.Output);
    }

    [Fact]
    public async Task WebDebug_ShowsDeniedIpRequest_AndCtrlCClosesTunnelOnBridge()
    {
        await using var service = new LocalService();
        using var run = StartTunnel(service.Port, "-Transport", "signalr", "-WebDebug", "-DeniedIps", "127.0.0.1");
        var url = PublicUrl(run);

        Assert.Equal(HttpStatusCode.Forbidden, (await Get(url + "/hello")).StatusCode);
        // With -WebDebug on, the refused request appears in the client's output.
        run.WaitFor("403 Forbid");

        run.Interrupt();
        Assert.Equal(0, run.WaitForExit());
        // The single refused request counts as an error in the summary printed on shutdown.
        Assert.Contains("Session Summary: 1 total | 0 success | 1 errors", run.Output);
        Assert.Contains("Tunnel closed", run.Output);
        // A 404 after the exit shows the bridge removed the tunnel rather than keeping the name.
        Assert.Equal(HttpStatusCode.NotFound, (await Get(url + "/hello")).StatusCode);
    }

    [Fact]
    public void ExpiresIn_WarnsAndClosesTunnelOnTime()
    {
        // Nothing listens on the free port, because this test only needs the tunnel to open, warn
        // and expire.
        using var run = StartTunnel(LocalService.FreePort(), "-Transport", "signalr", "-ExpiresIn", "0.001", "-WarnBeforeExpiry");
        Assert.Equal(0, run.WaitForExit());
        Assert.Contains("WARNING: Tunnel expires soon", run.Output);
        Assert.Contains("Tunnel expired at", run.Output);
    }

    [Fact]
    public void UnknownApiKey_EndsWithUnableToAuthenticate()
    {
        using var run = ClientRun.Start("-Server", "localhost", "-ApiKey", "wrong", "-LocalPort", "8080", "-Transport", "signalr");
        Assert.Equal(0, run.WaitForExit());
        Assert.Contains("Unable to authenticate", run.Output);
    }
}
