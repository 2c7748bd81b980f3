namespace EndpointBridgeClient.Configuration
{
    /// <summary>
    /// Console output level, from nothing at all to every debug line.
    /// </summary>
    public enum LogLevel
    {
        Silent,
        Normal,
        Detailed,
        Verbose
    }
}
