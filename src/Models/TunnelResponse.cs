namespace EndpointBridgeClient.Models;

public class TunnelResponse
{
    public string SubDomain { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to "http" when the response omits the field.
    /// </summary>
    public string TunnelType { get; set; } = "http";
    public string ConnectionString { get; set; } = string.Empty;
    public int AssignedPort { get; set; }
    public int? PublicPort { get; set; }
    /// <summary>
    /// The key that the tunnel's visitors must send; null when none was asked for.
    /// </summary>
    public string? TunnelAccessKey { get; set; }
}
