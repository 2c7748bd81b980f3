using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// TCP and UDP tunnels: bytes through the public port reach a local echo service and come back.
/// </summary>
[Collection("StandIn")]
public class StreamTunnelTests
{
    internal static int PublicPort(ClientRun run, string type) =>
        int.Parse(Regex.Match(run.WaitFor($"{type} Tunnel Ready!") + run.WaitFor("   Port: "), @"Port: (\d+)").Groups[1].Value);

    /// <summary>
    /// Echoes each connection; "bye" makes the local side close it. Completes a connection's
    /// task with the text it received when the outside peer's close reaches the local side.
    /// </summary>
    internal static (int port, List<Task<string>> closed) StartTcpEcho()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closed = new List<Task<string>>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                lock (closed) closed.Add(Task.Run(async () =>
                {
                    using var stream = client.GetStream();
                    var buffer = new byte[1024];
                    var received = new StringBuilder();
                    int read;
                    try
                    {
                        while ((read = await stream.ReadAsync(buffer)) > 0)
                        {
                            if (Encoding.UTF8.GetString(buffer, 0, read) == "bye") break;
                            received.Append(Encoding.UTF8.GetString(buffer, 0, read));
                            await stream.WriteAsync(buffer.AsMemory(0, read));
                        }
                    }
                    // The echo of data whose sender has gone may meet a closed connection.
                    catch (IOException) { }
                    client.Close();
                    return received.ToString();
                }));
            }
        });
        return (((IPEndPoint)listener.LocalEndpoint).Port, closed);
    }

    internal static async Task<string> Exchange(NetworkStream stream, string text)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(text));
        var buffer = new byte[1024];
        var read = await stream.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    [Fact]
    public async Task Tcp_EchoesThroughPublicPort_AndClosingOneSideClosesTheOther()
    {
        var (localPort, closed) = StartTcpEcho();
        var endpointFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "endpoint.txt");
        using var run = SignalRTunnelTests.StartTunnel(localPort, "-Tcp", "-Transport", "signalr", "-EndpointFile", endpointFile);
        var port = PublicPort(run, "Tcp");
        run.WaitFor("Endpoint written to");
        Assert.Equal($"localhost:{port}", File.ReadAllText(endpointFile));

        using (var outside = new TcpClient("127.0.0.1", port))
        {
            Assert.Equal("hello", await Exchange(outside.GetStream(), "hello"));
        }
        // The outside close reaches the local service.
        await closed[0].WaitAsync(TimeSpan.FromSeconds(10));

        using var second = new TcpClient("127.0.0.1", port);
        Assert.Equal("again", await Exchange(second.GetStream(), "again"));
        // The local close reaches the outside peer as end of stream.
        Assert.Equal("", await Exchange(second.GetStream(), "bye"));

        // Data sent just before the outside close still reaches the local service.
        using (var sender = new TcpClient("127.0.0.1", port))
        {
            await sender.GetStream().WriteAsync(Encoding.UTF8.GetBytes("last words"));
        }
        Assert.True(SpinWait.SpinUntil(() => closed.Count > 2, TimeSpan.FromSeconds(10)));
        Assert.Equal("last words", await closed[2].WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Udp_DatagramReachesLocalServiceAndAnswerComesBack()
    {
        using var local = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var received = await local.ReceiveAsync();
                await local.SendAsync(Encoding.UTF8.GetBytes("echo:" + Encoding.UTF8.GetString(received.Buffer)), received.RemoteEndPoint);
            }
        });
        using var run = SignalRTunnelTests.StartTunnel(((IPEndPoint)local.Client.LocalEndPoint!).Port, "-Udp");
        var port = PublicPort(run, "Udp");

        using var outside = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        await outside.SendAsync(Encoding.UTF8.GetBytes("ping"), new IPEndPoint(IPAddress.Loopback, port));
        var answer = await outside.ReceiveAsync().WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("echo:ping", Encoding.UTF8.GetString(answer.Buffer));
    }
}
