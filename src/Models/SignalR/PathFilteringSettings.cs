namespace EndpointBridge.Models.SignalR;

/// <summary>
/// URL path patterns allowed or denied on the public side: exact "/a", one segment "/a/*",
/// any depth "/a/**"; a denied match wins.
/// </summary>
public class PathFilteringSettings
{
    public List<string>? AllowedPaths { get; set; }
    public List<string>? DeniedPaths { get; set; }
    public bool Enabled { get; set; }
}
