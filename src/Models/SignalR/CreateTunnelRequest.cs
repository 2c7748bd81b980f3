using EndpointBridge.Models.Tunnel;

namespace EndpointBridge.Models.SignalR;

/// <summary>
/// Tunnel settings sent to the bridge: by RegisterTunnel over SignalR, and as the JSON body of
/// /Connection/Create over SSH.
/// </summary>
public class CreateTunnelRequest
{
    public string Key { get; set; } = "";
    public TunnelType TunnelType { get; set; }
    public bool WebDebugEnabled { get; set; }
    public double? ExpiresInHours { get; set; }
    public string? CustomSubdomain { get; set; }
    public IpRestrictionSettings? IpRestriction { get; set; }
    public bool TunnelAccessKeyEnabled { get; set; }
    public PathFilteringSettings? PathFiltering { get; set; }
    public int RetryIntervalSeconds { get; set; }

    /// <summary>
    /// The client's public key text; only the SSH transport sends it, so the bridge can let that
    /// key open the reverse forward.
    /// </summary>
    public string? PublicKey { get; set; }
}
