namespace EndpointBridge.Models.Tunnel;

/// <summary>
/// Kind of traffic a tunnel carries; serialized by name in the settings file.
/// </summary>
public enum TunnelType
{
    Http,
    Tcp,
    Udp
}
