namespace EndpointBridge.Models.SignalR;

/// <summary>
/// One part of a streamed response body, sent in ChunkIndex order.
/// </summary>
public class HttpResponseChunk
{
    public string RequestId { get; set; } = "";
    public byte[] Data { get; set; } = [];
    public int ChunkIndex { get; set; }
    public bool IsLastChunk { get; set; }
}
