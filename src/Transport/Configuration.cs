/*
 * Holds what a transport needs to open a tunnel (TransportConfig) and what it reports back
 * afterwards (TunnelResult). ToTunnelRequest copies the tunnel settings into a
 * CreateTunnelRequest. In the request, the IP rules and path rules are grouped into their own
 * settings objects, each with its enabled flag.
 */
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Configuration;

namespace EndpointBridgeClient.Transport
{
    public class TransportConfig
    {
        // Server Configuration  
        public string ServerUrl { get; set; } = "";
        /// <summary>
        /// ServerUrl and ApiKey default to empty strings and are not copied into the request.
        /// </summary>
        public string ApiKey { get; set; } = "";

        // Tunnel Configuration  
        public int LocalPort { get; set; }
        public TunnelType TunnelType { get; set; }
        public bool WebDebugEnabled { get; set; }
        public double? ExpiresInHours { get; set; }
        /// <summary>
        /// Not carried into the request built by ToTunnelRequest.
        /// </summary>
        public bool WarnBeforeExpiry { get; set; }
        public string? CustomSubdomain { get; set; }

        // IP Restriction Configuration  
        public List<string>? AllowedIps { get; set; }
        public List<string>? DeniedIps { get; set; }
        /// <summary>
        /// The allow and deny lists may be null; the request gets the same list references, not
        /// copies, next to the separate Enabled flag.
        /// </summary>
        public bool IpRestrictionEnabled { get; set; }

        // Tunnel Access Key Configuration  
        public bool EnableTunnelAccessKey { get; set; }

        // Path Filtering Configuration  
        public List<string>? AllowedPaths { get; set; }
        public List<string>? DeniedPaths { get; set; }
        /// <summary>
        /// Path lists follow the same rule as the IP lists: nullable, passed by reference, with
        /// their own flag.
        /// </summary>
        public bool PathFilteringEnabled { get; set; }

        // Reconnection Configuration  
        public RetryPolicyConfig RetryPolicy { get; set; } = new();

        // SSH-specific Configuration  
        public string TunnelKey { get; set; } = "";
        /// <summary>
        /// TunnelKey above becomes the request's Key. This path and EnableCompression are not
        /// copied into the request. If RetryPolicy is set to null, the request's
        /// RetryIntervalSeconds falls back to 0.
        /// </summary>
        public string SshPrivateKeyPath { get; set; } = "";

        // Connection Options  
        public bool EnableCompression { get; set; } = true;

        /// <summary>
        /// The tunnel settings that the bridge receives, over SignalR and over SSH alike.
        /// </summary>
        public CreateTunnelRequest ToTunnelRequest() => new()
        {
            Key = TunnelKey,
            TunnelType = TunnelType,
            WebDebugEnabled = WebDebugEnabled,
            ExpiresInHours = ExpiresInHours,
            CustomSubdomain = CustomSubdomain,
            IpRestriction = new IpRestrictionSettings
            {
                AllowedIps = AllowedIps,
                DeniedIps = DeniedIps,
                Enabled = IpRestrictionEnabled
            },
            TunnelAccessKeyEnabled = EnableTunnelAccessKey,
            PathFiltering = new PathFilteringSettings
            {
                AllowedPaths = AllowedPaths,
                DeniedPaths = DeniedPaths,
                Enabled = PathFilteringEnabled
            },
            RetryIntervalSeconds = RetryPolicy?.RetryIntervalSeconds ?? 0
        };
    }

    /// <summary>
    /// Outcome of opening a tunnel; ErrorMessage is nullable, and the assigned values sit beside
    /// it.
    /// </summary>
    public class TunnelResult
    {
        public bool Success { get; set; }
        public string? ErrorMessage { get; set; }

        // Assigned values  
        public int AssignedPort { get; set; }
        public string? SubDomain { get; set; }
        /// <summary>
        /// PublicPort and SubDomain are nullable, unlike AssignedPort, which defaults to 0.
        /// </summary>
        public int? PublicPort { get; set; }

        // Tunnel Type & Expiration
        public TunnelType TunnelType { get; set; }
        public DateTime? ExpiresAt { get; set; }

        // Tunnel Access Key  
        public string? TunnelAccessKey { get; set; }

        // Path Filtering  
        public bool PathFilteringEnabled { get; set; }
        public List<string>? AllowedPaths { get; set; }
        /// <summary>
        /// The path lists may be null, like those in TransportConfig.
        /// </summary>
        public List<string>? DeniedPaths { get; set; }
    }
}
