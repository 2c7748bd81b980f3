namespace EndpointBridgeClient.Configuration
{
    /// <summary>
    /// What happens after a failed connect or a lost connection.
    /// </summary>
    public enum RetryPolicyType
    {
        NoRetry,
        Limited,
        Unlimited
    }
}
