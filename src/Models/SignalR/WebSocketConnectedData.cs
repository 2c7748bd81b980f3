namespace EndpointBridge.Models.SignalR;

/// <summary>
/// The client's answer to WebSocketOpen: whether the local service took the upgrade.
/// </summary>
public class WebSocketConnectedData
{
    public string StreamId { get; set; } = "";
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SubProtocol { get; set; }
}
