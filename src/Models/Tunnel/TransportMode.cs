namespace EndpointBridge.Models.Tunnel;

/// <summary>
/// How the client reaches the bridge: the system ssh client, or a SignalR hub connection.
/// </summary>
public enum TransportMode
{
    Ssh,
    SignalR
}
