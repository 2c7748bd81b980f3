namespace EndpointBridge.Models.SignalR;

/// <summary>
/// One datagram of a UDP session, either way; answers go back to SourceIp:SourcePort.
/// </summary>
public class UdpDataPacket
{
    public string SessionId { get; set; } = "";
    public string? TunnelKey { get; set; }
    public byte[] Data { get; set; } = [];
    public string SourceIp { get; set; } = "";
    public int SourcePort { get; set; }
}
