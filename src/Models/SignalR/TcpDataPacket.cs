namespace EndpointBridge.Models.SignalR;

/// <summary>
/// Bytes of one TCP stream, either way; IsEndOfStream with empty Data ends the stream.
/// </summary>
public class TcpDataPacket
{
    public string StreamId { get; set; } = "";
    public byte[] Data { get; set; } = [];
    public bool IsEndOfStream { get; set; }
}
