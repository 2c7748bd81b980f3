/*
 * Holds the connection retry settings: a policy kind, an attempt count and the wait between
 * attempts. The wait is exposed to JSON as whole seconds through RetryIntervalSeconds, while the
 * serializer skips the TimeSpan itself. ParsePolicyType turns command-line text into the policy
 * kind.
 */
using System;
using System.Text.Json.Serialization;

namespace EndpointBridgeClient.Configuration
{
    /// <summary>
    /// Retry policy configuration
    /// </summary>
    public class RetryPolicyConfig
    {
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public RetryPolicyType PolicyType { get; set; } = RetryPolicyType.NoRetry;

        public int RetryCount { get; set; } = 3;

        [JsonIgnore]
        public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(30);

        /// <summary>
        /// JSON-facing view of RetryInterval: setting 45 stores a 45-second TimeSpan, and reading
        /// truncates fractional seconds, so 90.7 s reads back as 90.
        /// </summary>
        public int RetryIntervalSeconds
        {
            get => (int)RetryInterval.TotalSeconds;
            set => RetryInterval = TimeSpan.FromSeconds(value);
        }

        public static RetryPolicyType ParsePolicyType(string value)
        {
            // Lowercases first, then accepts three spellings per policy, so "Forever" maps to
            // Unlimited; any other text throws ArgumentException.
            return value.ToLower() switch
            {
                "noretry" or "no" or "none" => RetryPolicyType.NoRetry,
                "limited" or "count" or "finite" => RetryPolicyType.Limited,
                "forever" or "always" or "unlimited" => RetryPolicyType.Unlimited,
                _ => throw new ArgumentException($"Invalid retry policy '{value}'. Valid options: NoRetry, Limited, Unlimited")
            };
        }
    }
}
