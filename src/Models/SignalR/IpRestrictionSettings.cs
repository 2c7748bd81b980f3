namespace EndpointBridge.Models.SignalR;

/// <summary>
/// IP addresses or CIDR ranges allowed or denied on the public side; a denied match wins.
/// </summary>
public class IpRestrictionSettings
{
    public List<string>? AllowedIps { get; set; }
    public List<string>? DeniedIps { get; set; }
    public bool Enabled { get; set; }
}
