namespace EndpointBridge.Models.SignalR;

/// <summary>
/// One WebSocket frame, either way; IsClose carries the close status instead of data.
/// </summary>
public class WebSocketMessageData
{
    public string StreamId { get; set; } = "";
    public byte[]? Data { get; set; }
    public bool IsText { get; set; }
    public bool IsEndOfMessage { get; set; }
    public bool IsClose { get; set; }
    public int? CloseStatus { get; set; }
    public string? CloseDescription { get; set; }
}
