namespace EndpointBridge.Models.SignalR;

/// <summary>
/// A public HTTP request that the bridge hands to the client with HandleHttpRequest.
/// </summary>
public class HttpRequestData
{
    public string RequestId { get; set; } = "";
    public string Method { get; set; } = "GET";
    public string Path { get; set; } = "/";
    /// <summary>
    /// Empty or starting with "?".
    /// </summary>
    public string QueryString { get; set; } = "";
    public Dictionary<string, string[]> Headers { get; set; } = new();
    public byte[]? Body { get; set; }
    public string? ContentType { get; set; }
}
