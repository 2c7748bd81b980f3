// Stand-in for the bridge service: the tunnel registry shared by the hub, the public front and
// the SSH side.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;
using Microsoft.AspNetCore.SignalR;

namespace BridgeStandIn;

public record ApiKeySetting(string Key, bool CanCreateTunnels);

/// <summary>One line of the web-debug log, in the shape the client's monitor reads.</summary>
public record DebugLogEntry(DateTime Timestamp, string ClientIp, string Method, string Path, int StatusCode, long ResponseSize);

/// <summary>A registered tunnel and the public-side resources it owns.</summary>
public class Tunnel
{
    public required string Key { get; init; }
    public required CreateTunnelRequest Request { get; init; }
    public TransportMode Transport { get; init; }
    public string? ConnectionId { get; set; }
    public string? Host { get; set; }
    public string? AccessKey { get; set; }
    public int AssignedPort { get; set; }
    public int? PublicPort { get; set; }
    public List<DebugLogEntry> Logs { get; } = new();
    public CancellationTokenSource Closed { get; } = new();
    public ConcurrentDictionary<string, Socket> TcpStreams { get; } = new();
    public UdpClient? Udp { get; set; }
    public ConcurrentDictionary<string, (string Id, DateTime LastSeen)> UdpSessions { get; } = new();
}

/// <summary>
/// Keeps the tunnels, hands public traffic to their clients and waits for the answers.
/// </summary>
public class Bridge(IHubContext<TunnelHub> hub, IConfiguration configuration, ILogger<Bridge> logger)
{
    private readonly ConcurrentDictionary<string, Tunnel> _tunnels = new();
    private readonly ConcurrentDictionary<string, PendingResponse> _pending = new();
    private readonly ConcurrentDictionary<string, TaskCompletionSource<WebSocketConnectedData>> _pendingSockets = new();
    private readonly ConcurrentDictionary<string, System.Net.WebSockets.WebSocket> _sockets = new();
    private readonly object _lock = new();

    public List<ApiKeySetting> ApiKeys { get; } = configuration.GetSection("StandIn:ApiKeys").Get<List<ApiKeySetting>>() ?? [];

    public ApiKeySetting? FindApiKey(string? key) => ApiKeys.FirstOrDefault(k => k.Key == key);

    public Tunnel? Find(string key) => _tunnels.GetValueOrDefault(key);

    public Tunnel? FindByHost(string host) => _tunnels.Values.FirstOrDefault(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<Tunnel> ForConnection(string connectionId) => _tunnels.Values.Where(t => t.ConnectionId == connectionId);

    /// <summary>
    /// Registers a tunnel: its host for HTTP, a loopback listener for TCP and UDP over SignalR.
    /// Returns an error text when the key may not create tunnels or the subdomain is taken.
    /// </summary>
    public string? Register(Tunnel tunnel, string? apiKey)
    {
        if (FindApiKey(apiKey) is not { CanCreateTunnels: true })
            return "Invalid API key";

        lock (_lock)
        {
            // A re-registration after a reconnect keeps the tunnel it had.
            if (_tunnels.TryGetValue(tunnel.Key, out var existing) && existing.ConnectionId != null)
            {
                existing.ConnectionId = tunnel.ConnectionId;
                return null;
            }
            if (tunnel.Request.TunnelType == TunnelType.Http)
            {
                var name = string.IsNullOrWhiteSpace(tunnel.Request.CustomSubdomain)
                    ? Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant()
                    : tunnel.Request.CustomSubdomain.Trim().ToLowerInvariant();
                var host = $"{name}.localhost";
                if (FindByHost(host) != null)
                    return $"Subdomain '{name}' is already in use";
                tunnel.Host = host;
                if (tunnel.Request.TunnelAccessKeyEnabled)
                    tunnel.AccessKey = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            }
            _tunnels[tunnel.Key] = tunnel;
        }

        if (tunnel.Transport == TransportMode.SignalR && tunnel.Request.TunnelType == TunnelType.Tcp)
            StartTcp(tunnel);
        else if (tunnel.Request.TunnelType == TunnelType.Udp)
            StartUdp(tunnel);
        logger.LogInformation("Tunnel {Key} registered: {Type} {Host}{Port}", tunnel.Key, tunnel.Request.TunnelType, tunnel.Host, tunnel.PublicPort);
        return null;
    }

    public void Close(string key)
    {
        if (!_tunnels.TryRemove(key, out var tunnel)) return;
        tunnel.Closed.Cancel();
        foreach (var socket in tunnel.TcpStreams.Values) socket.Close();
        tunnel.Udp?.Close();
        logger.LogInformation("Tunnel {Key} closed", key);
    }

    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private IClientProxy Client(Tunnel tunnel) => hub.Clients.Client(tunnel.ConnectionId!);

    #region HTTP and WebSocket relay

    private class PendingResponse
    {
        public TaskCompletionSource<HttpResponseData> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public HttpResponseData? Head { get; set; }
        public MemoryStream Body { get; } = new();
    }

    /// <summary>Sends one public request to the tunnel's client and waits for the whole answer.</summary>
    public async Task<HttpResponseData> RelayHttpAsync(Tunnel tunnel, HttpRequestData request, CancellationToken cancellationToken)
    {
        var pending = new PendingResponse();
        _pending[request.RequestId] = pending;
        try
        {
            await Client(tunnel).SendAsync("HandleHttpRequest", request, cancellationToken);
            return await pending.Done.Task.WaitAsync(TimeSpan.FromSeconds(120), cancellationToken);
        }
        finally
        {
            _pending.TryRemove(request.RequestId, out _);
        }
    }

    public void OnHttpResponse(HttpResponseData response)
    {
        if (!_pending.TryGetValue(response.RequestId, out var pending)) return;
        if (response.IsStreaming)
            pending.Head = response;
        else
            pending.Done.TrySetResult(response);
    }

    public void OnHttpResponseChunk(HttpResponseChunk chunk)
    {
        if (!_pending.TryGetValue(chunk.RequestId, out var pending) || pending.Head == null) return;
        pending.Body.Write(chunk.Data);
        if (chunk.IsLastChunk)
        {
            pending.Head.Body = pending.Body.ToArray();
            pending.Done.TrySetResult(pending.Head);
        }
    }

    /// <summary>Asks the client to open the local WebSocket; the answer says whether it did.</summary>
    public async Task<WebSocketConnectedData> OpenWebSocketAsync(Tunnel tunnel, WebSocketOpenData open)
    {
        var done = new TaskCompletionSource<WebSocketConnectedData>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pendingSockets[open.StreamId] = done;
        try
        {
            await Client(tunnel).SendAsync("WebSocketOpen", open);
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            _pendingSockets.TryRemove(open.StreamId, out _);
        }
    }

    public void OnWebSocketConnected(WebSocketConnectedData data) => _pendingSockets.GetValueOrDefault(data.StreamId)?.TrySetResult(data);

    public void AddWebSocket(string streamId, System.Net.WebSockets.WebSocket socket) => _sockets[streamId] = socket;

    public void RemoveWebSocket(string streamId) => _sockets.TryRemove(streamId, out _);

    public Task SendWebSocketAsync(Tunnel tunnel, WebSocketMessageData message) => Client(tunnel).SendAsync("WebSocketMessage", message);

    /// <summary>A frame or close from the local service, passed on to the public socket.</summary>
    public async Task OnWebSocketMessageAsync(WebSocketMessageData message)
    {
        if (!_sockets.TryGetValue(message.StreamId, out var socket)) return;
        try
        {
            if (message.IsClose)
            {
                RemoveWebSocket(message.StreamId);
                await socket.CloseOutputAsync((System.Net.WebSockets.WebSocketCloseStatus?)message.CloseStatus ?? System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
                    message.CloseDescription, CancellationToken.None);
            }
            else
            {
                await socket.SendAsync(message.Data ?? [], message.IsText ? System.Net.WebSockets.WebSocketMessageType.Text : System.Net.WebSockets.WebSocketMessageType.Binary,
                    message.IsEndOfMessage, CancellationToken.None);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning("WebSocket {Stream}: {Error}", message.StreamId, ex.Message);
        }
    }

    #endregion

    #region TCP and UDP over SignalR

    private void StartTcp(Tunnel tunnel)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        tunnel.PublicPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        tunnel.Closed.Token.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!tunnel.Closed.IsCancellationRequested)
            {
                Socket socket;
                try { socket = await listener.AcceptSocketAsync(tunnel.Closed.Token); }
                catch { break; }
                _ = PumpTcpAsync(tunnel, socket);
            }
        });
    }

    private async Task PumpTcpAsync(Tunnel tunnel, Socket socket)
    {
        var streamId = Guid.NewGuid().ToString();
        tunnel.TcpStreams[streamId] = socket;
        var remote = (IPEndPoint)socket.RemoteEndPoint!;
        await Client(tunnel).SendAsync("TcpStreamOpened", new TcpStreamOpenedData
        {
            StreamId = streamId, RemoteIp = remote.Address.ToString(), RemotePort = remote.Port
        });
        var buffer = new byte[16384];
        try
        {
            int read;
            while ((read = await socket.ReceiveAsync(buffer, SocketFlags.None, tunnel.Closed.Token)) > 0)
                await Client(tunnel).SendAsync("TcpData", new TcpDataPacket { StreamId = streamId, Data = buffer[..read] });
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { }

        // The outside peer went (or the client ended the stream): both sides close.
        if (tunnel.TcpStreams.TryRemove(streamId, out _) && !tunnel.Closed.IsCancellationRequested)
            await Client(tunnel).SendAsync("TcpStreamClosed", streamId);
        socket.Close();
    }

    public async Task OnTcpDataAsync(string connectionId, TcpDataPacket packet)
    {
        var tunnel = ForConnection(connectionId).FirstOrDefault(t => t.TcpStreams.ContainsKey(packet.StreamId));
        if (tunnel == null || !tunnel.TcpStreams.TryGetValue(packet.StreamId, out var socket)) return;
        try
        {
            if (packet.Data.Length > 0)
                await socket.SendAsync(packet.Data, SocketFlags.None);
            if (packet.IsEndOfStream && tunnel.TcpStreams.TryRemove(packet.StreamId, out _))
            {
                socket.Shutdown(SocketShutdown.Both);
                socket.Close();
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private void StartUdp(Tunnel tunnel)
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        tunnel.Udp = udp;
        tunnel.PublicPort = ((IPEndPoint)udp.Client.LocalEndPoint!).Port;
        var idleTimeout = TimeSpan.FromSeconds(configuration.GetValue("StandIn:UdpIdleSeconds", 60));
        _ = Task.Run(async () =>
        {
            while (!tunnel.Closed.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try { received = await udp.ReceiveAsync(tunnel.Closed.Token); }
                catch (SocketException) { continue; }
                catch { break; }

                var source = received.RemoteEndPoint;
                var isNew = !tunnel.UdpSessions.TryGetValue(source.ToString(), out var known);
                var session = (Id: isNew ? Guid.NewGuid().ToString() : known.Id, LastSeen: DateTime.UtcNow);
                tunnel.UdpSessions[source.ToString()] = session;
                if (isNew)
                {
                    await Client(tunnel).SendAsync("UdpSessionOpened", new UdpSessionOpenedData
                    {
                        SessionId = session.Id, SourceIp = source.Address.ToString(), SourcePort = source.Port
                    });
                }
                await Client(tunnel).SendAsync("UdpData", new UdpDataPacket
                {
                    SessionId = session.Id, TunnelKey = tunnel.Key, Data = received.Buffer,
                    SourceIp = source.Address.ToString(), SourcePort = source.Port
                });
            }
        });
        _ = Task.Run(async () =>
        {
            // Sessions that stay idle are closed on both sides.
            while (!tunnel.Closed.IsCancellationRequested)
            {
                try { await Task.Delay(TimeSpan.FromSeconds(5), tunnel.Closed.Token); }
                catch { break; }
                foreach (var (source, session) in tunnel.UdpSessions)
                {
                    if (DateTime.UtcNow - session.LastSeen > idleTimeout && tunnel.UdpSessions.TryRemove(source, out _))
                        await Client(tunnel).SendAsync("UdpSessionClosed", session.Id);
                }
            }
        });
    }

    public async Task OnUdpDataAsync(string connectionId, UdpDataPacket packet)
    {
        var tunnel = ForConnection(connectionId).FirstOrDefault(t => t.Udp != null && (packet.TunnelKey == null || t.Key == packet.TunnelKey));
        if (tunnel?.Udp == null) return;
        var target = new IPEndPoint(IPAddress.Parse(packet.SourceIp), packet.SourcePort);
        if (tunnel.UdpSessions.TryGetValue(target.ToString(), out var session))
            tunnel.UdpSessions[target.ToString()] = (session.Id, DateTime.UtcNow);
        await tunnel.Udp.SendAsync(packet.Data, target);
    }

    #endregion
}
