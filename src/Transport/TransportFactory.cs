using EndpointBridge.Models.Tunnel;

namespace EndpointBridgeClient.Transport;

/// <summary>
/// Maps the -Transport argument to a transport mode.
/// </summary>
public static class TransportFactory
{
    /// <summary>
    /// Matching ignores case; anything else throws ArgumentException with the valid options.
    /// </summary>
    public static TransportMode ParseMode(string value)
    {
        return value.ToLower() switch
        {
            "ssh" => TransportMode.Ssh,
            "signalr" => TransportMode.SignalR,
            _ => throw new ArgumentException($"Invalid transport '{value}'. Valid options: ssh, signalr")
        };
    }
}
