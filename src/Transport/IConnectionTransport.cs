using EndpointBridge.Models.Tunnel;

namespace EndpointBridgeClient.Transport;

/// <summary>
/// State of a transport's link to the bridge; the orchestrator polls it to notice a lost tunnel.
/// </summary>
public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Reconnecting
}

/// <summary>
/// One way of carrying a tunnel to the bridge. A fresh instance is built for every attempt.
/// </summary>
public interface IConnectionTransport
{
    TransportMode Mode { get; }
    bool IsConnected { get; }
    ConnectionState State { get; }

    /// <summary>
    /// Raised with the reason when the link to the bridge ends.
    /// </summary>
    event EventHandler<string>? OnDisconnected;

    /// <summary>
    /// Opens the tunnel; failures come back in the result rather than as exceptions.
    /// </summary>
    Task<TunnelResult> ConnectAsync(TransportConfig config, CancellationToken cancellationToken);

    /// <summary>
    /// Closes the tunnel on the bridge and ends the link.
    /// </summary>
    Task DisconnectAsync();

    /// <summary>
    /// Ends the link before a retry, without closing the tunnel on the bridge.
    /// </summary>
    Task CleanupAsync();
}
