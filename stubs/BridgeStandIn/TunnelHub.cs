// Stand-in for the bridge service: the SignalR hub that tunnel clients connect to.
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;
using Microsoft.AspNetCore.SignalR;

namespace BridgeStandIn;

/// <summary>
/// Server methods of /tunnelHub; public traffic goes the other way through <see cref="Bridge"/>.
/// </summary>
public class TunnelHub(Bridge bridge) : Hub
{
    public TunnelRegistrationResult RegisterTunnel(string apiKey, CreateTunnelRequest request)
    {
        var tunnel = new Tunnel
        {
            Key = request.Key,
            Request = request,
            Transport = TransportMode.SignalR,
            ConnectionId = Context.ConnectionId
        };
        var error = bridge.Register(tunnel, apiKey);
        if (error != null)
            return new TunnelRegistrationResult { Success = false, ErrorMessage = error };

        tunnel = bridge.Find(request.Key)!;
        var paths = tunnel.Request.PathFiltering;
        return new TunnelRegistrationResult
        {
            Success = true,
            SubDomain = tunnel.Host,
            PublicPort = tunnel.PublicPort,
            TunnelType = tunnel.Request.TunnelType,
            TunnelAccessKey = tunnel.AccessKey,
            PathFilteringEnabled = paths?.Enabled ?? false,
            AllowedPaths = paths?.AllowedPaths,
            DeniedPaths = paths?.DeniedPaths
        };
    }

    /// <summary>A tunnel lives as long as its connection, so a heartbeat needs no bookkeeping.</summary>
    public void Heartbeat(string key)
    {
    }

    public void CloseTunnel(string key) => bridge.Close(key);

    public void HttpResponse(HttpResponseData response) => bridge.OnHttpResponse(response);

    public void HttpResponseChunk(HttpResponseChunk chunk) => bridge.OnHttpResponseChunk(chunk);

    public Task TcpData(TcpDataPacket packet) => bridge.OnTcpDataAsync(Context.ConnectionId, packet);

    public Task UdpData(UdpDataPacket packet) => bridge.OnUdpDataAsync(Context.ConnectionId, packet);

    public void WebSocketConnected(WebSocketConnectedData data) => bridge.OnWebSocketConnected(data);

    public Task WebSocketMessage(WebSocketMessageData message) => bridge.OnWebSocketMessageAsync(message);

    /// <summary>A tunnel lives as long as its client's connection.</summary>
    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var tunnel in bridge.ForConnection(Context.ConnectionId).ToList())
            bridge.Close(tunnel.Key);
        return Task.CompletedTask;
    }
}
