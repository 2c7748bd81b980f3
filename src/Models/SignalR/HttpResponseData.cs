namespace EndpointBridge.Models.SignalR;

/// <summary>
/// The client's answer to one HttpRequestData. When IsStreaming is set the body follows in
/// HttpResponseChunk messages, TotalBodySize bytes in all.
/// </summary>
public class HttpResponseData
{
    public string RequestId { get; set; } = "";
    public int StatusCode { get; set; }
    public Dictionary<string, string[]>? Headers { get; set; }
    public byte[]? Body { get; set; }
    /// <summary>
    /// The body is gzipped; the bridge unpacks it before answering the public caller.
    /// </summary>
    public bool IsCompressed { get; set; }
    public bool IsStreaming { get; set; }
    public long TotalBodySize { get; set; }
    public string? ErrorMessage { get; set; }
}
