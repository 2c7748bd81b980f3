namespace EndpointBridgeClient.Configuration
{
    /// <summary>
    /// Where messages go: the console, the log file, or both.
    /// </summary>
    public enum OutputType
    {
        Console,
        Log,
        Both
    }
}
