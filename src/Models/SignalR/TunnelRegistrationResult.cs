using EndpointBridge.Models.Tunnel;

namespace EndpointBridge.Models.SignalR;

/// <summary>
/// The bridge's answer to RegisterTunnel; ErrorMessage says why when Success is false.
/// </summary>
public class TunnelRegistrationResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public int AssignedPort { get; set; }
    public string? SubDomain { get; set; }
    public int? PublicPort { get; set; }
    public TunnelType TunnelType { get; set; }
    public string? TunnelAccessKey { get; set; }
    public bool PathFilteringEnabled { get; set; }
    public List<string>? AllowedPaths { get; set; }
    public List<string>? DeniedPaths { get; set; }
}
