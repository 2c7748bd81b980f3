namespace EndpointBridge.Models.SignalR;

/// <summary>
/// A public WebSocket upgrade that the client is to open on the local service.
/// </summary>
public class WebSocketOpenData
{
    public string StreamId { get; set; } = "";
    public string Path { get; set; } = "/";
    public string QueryString { get; set; } = "";
    public string? SubProtocol { get; set; }
    public Dictionary<string, string[]> Headers { get; set; } = new();
}
