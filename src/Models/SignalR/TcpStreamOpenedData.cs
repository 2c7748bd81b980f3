namespace EndpointBridge.Models.SignalR;

/// <summary>
/// A connection accepted on a TCP tunnel's public port.
/// </summary>
public class TcpStreamOpenedData
{
    public string StreamId { get; set; } = "";
    public string RemoteIp { get; set; } = "";
    public int RemotePort { get; set; }
}
