/*
 * Hosts a minimal ASP.NET Core app on a free localhost port for the tunnel under test to publish.
 * The constructor picks the port, maps every endpoint and blocks until the app has started, so a
 * test can send requests as soon as the object exists. The endpoints return fixed text, echo a
 * posted body, set a cookie and report the Cookie header sent back, serve a 700 KiB patterned byte
 * body, and echo WebSocket messages until the peer closes. DisposeAsync stops and releases the
 * app.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// The local web service a test publishes: text, cookies, a large body and a WebSocket echo.
/// </summary>
internal sealed class LocalService : IAsyncDisposable
{
    public const int LargeSize = 700 * 1024;
    /// <summary>
    /// "gzip me please, " is 16 characters, so repeating it 2000 times gives a 32,000-character
    /// string built from one short phrase.
    /// </summary>
    public static readonly string Text = string.Concat(Enumerable.Repeat("gzip me please, ", 2000));

    private readonly WebApplication _app;

    public int Port { get; }

    public LocalService()
    {
        Port = FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        // Clearing the logging providers keeps the app's request logs out of the test output.
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://localhost:{Port}");
        _app = builder.Build();
        _app.UseWebSockets();
        _app.MapGet("/hello", () => "hello");
        _app.MapPost("/echo", async (HttpRequest request) => await new StreamReader(request.Body).ReadToEndAsync());
        _app.MapGet("/login", (HttpResponse response) => { response.Cookies.Append("token", "xyz"); return "ok"; });
        // Returns the whole Cookie header exactly as it arrived, which lets a test see what the
        // tunnel added to a request.
        _app.MapGet("/whoami", (HttpRequest request) => request.Headers.Cookie.ToString());
        _app.MapGet("/text", () => Results.Text(Text, "text/plain"));
        // Byte i is i % 251, so values run from 0 to 250 and then start over. For example, index
        // 251 is 0 and index 252 is 1. A receiver can check every position without keeping a copy
        // of the body.
        _app.MapGet("/large", () => Results.Bytes(Enumerable.Range(0, LargeSize).Select(i => (byte)(i % 251)).ToArray(), "application/octet-stream"));
        _app.Map("/ws", async (HttpContext context) =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var buffer = new byte[1024];
            while (true)
            {
                // The 1024-byte buffer limits each receive, so longer messages arrive in several
                // pieces.
                var received = await socket.ReceiveAsync(buffer, default);
                if (received.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                {
                    await socket.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, default);
                    return;
                }
                // Sends back exactly received.Count bytes with the same message type and
                // end-of-message flag, so a message split across receives is echoed as the same
                // sequence of pieces.
                await socket.SendAsync(buffer.AsMemory(0, received.Count), received.MessageType, received.EndOfMessage, default);
            }
        });
        // Blocking here means the port is already listening when the constructor returns.
        _app.StartAsync().Wait();
    }

    public static int FreePort()
    {
        // Port 0 lets the OS choose an unused loopback port. The listener is stopped straight
        // away, and only the number is returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();
}
