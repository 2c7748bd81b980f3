namespace EndpointBridge.Models.SignalR;

/// <summary>
/// A new outside source address on a UDP tunnel's public port.
/// </summary>
public class UdpSessionOpenedData
{
    public string SessionId { get; set; } = "";
    public string SourceIp { get; set; } = "";
    public int SourcePort { get; set; }
}
