/*
 * Runs one tunnel session from connect to shutdown. RunAsync picks the SSH or SignalR transport
 * and hands it to a retry loop. The loop builds a TransportConfig from the command-line options,
 * connects, reports the endpoint, starts expiry timers, then polls the transport state every 500
 * ms. One CancellationTokenSource, kept in _mainCts, is shared by the Ctrl+C handler, the
 * disconnect handler and the expiry timers, and cancelling it ends the wait. _shouldRetry decides
 * whether a lost connection goes through TryRetryAsync for another attempt, and the loop's exits
 * all call CloseAsync with exitProcess true.
 */
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Authentication;
using EndpointBridgeClient.Configuration;
using EndpointBridgeClient.Debug;
using EndpointBridgeClient.Logging;
using System.Net.Http.Json;

namespace EndpointBridgeClient.Transport;

public class TransportOrchestrator
{
    private readonly HttpClient _http;
    private readonly CommandLineOptions _options;
    private readonly WebDebugMonitor _debugMonitor;
    private readonly string _sshDir;
    private readonly string _privateKeyPath;

    /// <summary>
    /// Replaced with a fresh instance on every connection attempt and set to null by
    /// CleanupTransportAsync, so CloseAsync only disconnects a transport that was not already
    /// cleaned up.
    /// </summary>
    private IConnectionTransport? _transport;
    private System.Threading.Timer? _expirationWarningTimer;
    private System.Threading.Timer? _expirationTimer;
    /// <summary>
    /// Stored in a field so the expiration timer callbacks, which run outside
    /// RunWithTransportAsync, can cancel the same token the wait loop watches.
    /// </summary>
    private CancellationTokenSource? _mainCts;
    /// <summary>
    /// Guard for CloseAsync; it is reset at the start of each attempt.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Cleared by Ctrl+C, by cancellation while waiting and by expiry; once false, TryRetryAsync
    /// refuses every further retry.
    /// </summary>
    private bool _shouldRetry;
    /// <summary>
    /// Counts approved retries for the whole session and is never reset, unlike the per-run
    /// attemptCount.
    /// </summary>
    private int _totalRetryCount;
    private string _apiCloseUrl = "";

    public TransportOrchestrator(HttpClient http, CommandLineOptions options)
    {
        _http = http;
        _options = options;
        _debugMonitor = new WebDebugMonitor(http);
        _sshDir = SshKeyManager.GetSshDirectory(_options.SshKeyPath);
        _privateKeyPath = SshKeyManager.GetPrivateKeyPath(_sshDir);
    }

    /// <summary>
    /// Run the tunnel with the appropriate transport.
    /// </summary>
    public async Task RunAsync(string tunnelKey)
    {
        _apiCloseUrl = $"https://{_options.Server}/Connection/Close?key={tunnelKey}";

        // Any TransportMode other than SignalR falls through to the SSH transport.
        if (_options.TransportMode == TransportMode.SignalR)
        {
            // SignalR passes the config through unchanged and has no error handler, so its
            // connection failures are only logged.
            await RunWithTransportAsync(
                tunnelKey,
                () => new SignalRTransport(),
                "SignalR",
                config => config);
        }
        else
        {
            await RunWithTransportAsync(
                tunnelKey,
                () => new SshTransport(),
                "SSH",
                config =>
                {
                    // The SSH transport also needs the private key path, which the constructor
                    // resolved from the configured SSH directory.
                    config.SshPrivateKeyPath = _privateKeyPath;
                    return config;
                },
                HandleSshAuthenticationError);
        }
    }

    private async Task RunWithTransportAsync(
        string tunnelKey,
        Func<IConnectionTransport> transportFactory,
        string transportName,
        Func<TransportConfig, TransportConfig> configModifier,
        Action<string>? errorHandler = null)
    {
        // The local copy is what the lambdas below capture, so they keep cancelling this run's
        // source.
        _mainCts = new CancellationTokenSource();
        var cts = _mainCts;
        var retryPolicy = _options.RetryPolicy;
        var attemptCount = 0;
        _shouldRetry = true;

        // Handle Ctrl+C (only set once, outside retry loop)
        Console.CancelKeyPress += (_, e) =>
        {
            // Setting Cancel stops Ctrl+C from ending the process at once, so the loop can still
            // run CloseAsync and disconnect the transport in order.
            e.Cancel = true;
            _shouldRetry = false; // User wants to quit, don't retry
            cts.Cancel();
        };

        while (true)
        {
            attemptCount++;
            // Cleared so that a CloseAsync call during this attempt is not skipped by its guard.
            _isClosing = false;

            // Create fresh transport for each connection attempt
            _transport = transportFactory();
            // Retry counts as enabled for every policy except NoRetry. With NoRetry, a disconnect
            // cancels cts directly. Otherwise the wait loop notices the Disconnected state and
            // decides about retrying.
            SetupTransportLogging(_transport, cts, retryPolicy.PolicyType != RetryPolicyType.NoRetry);

            var config = new TransportConfig
            {
                ServerUrl = _options.Server,
                ApiKey = _options.ApiKey,
                TunnelKey = tunnelKey,
                LocalPort = _options.LocalPort,
                TunnelType = _options.TunnelType,
                WebDebugEnabled = _options.WebDebugEnabled,
                RetryPolicy = retryPolicy,
                ExpiresInHours = _options.ExpiresInHours,
                WarnBeforeExpiry = _options.WarnBeforeExpiry,
                CustomSubdomain = _options.Subdomain,
                AllowedIps = _options.AllowedIps,
                DeniedIps = _options.DeniedIps,
                IpRestrictionEnabled = _options.IpRestrictionEnabled,
                EnableTunnelAccessKey = _options.EnableTunnelAccessKey,
                AllowedPaths = _options.AllowedPaths,
                DeniedPaths = _options.DeniedPaths,
                PathFilteringEnabled = _options.PathFilteringEnabled,
                EnableCompression = _options.EnableCompression,
            };

            // Applied last so the transport-specific change can override or add to the shared
            // fields.
            config = configModifier(config);

            Console.WriteLine();
            if (attemptCount > 1)
            {
                ConsoleLogger.WriteInfo($"Reconnection attempt #{attemptCount}...");
            }
            ConsoleLogger.WriteInfo($"Connecting via {transportName}...");

            TunnelResult result;
            try
            {
                // Cancellation during connect, for example Ctrl+C, closes and exits without
                // consulting the retry policy.
                result = await _transport.ConnectAsync(config, cts.Token);
            }
            catch (OperationCanceledException)
            {
                await CloseAsync(exitProcess: true);
                return;
            }

            if (!result.Success)
            {
                ConsoleLogger.WriteError($"Failed to establish tunnel: {result.ErrorMessage}");
                // A null error message is passed as an empty string, so the handler can call
                // Contains without a null check.
                errorHandler?.Invoke(result.ErrorMessage ?? "");

                // Check if we should retry after initial connection failure
                if (await TryRetryAsync(retryPolicy, attemptCount, cts.Token))
                {
                    continue; // Retry the whole connection
                }

                await CloseAsync(exitProcess: true);
                return;
            }

            // Success - the attempt that succeeded is the one that counts for future disconnects
            attemptCount = 1;

            // At this point attemptCount has just been reset to 1, so a later disconnect starts
            // counting retries afresh. With Limited and RetryCount 3, TryRetryAsync approves calls
            // with 1, 2 and 3 and refuses 4. That allows four connects in a row before giving up.
            ConsoleLogger.WriteSuccess("Tunnel active");
            Console.WriteLine();

            // SubDomain is only read for HTTP-style tunnels; TCP and UDP endpoints are built from
            // the server and PublicPort instead.
            var endpointUrl = BuildEndpointUrl(result.SubDomain!, result.PublicPort, tunnelKey);
            await WriteEndpointFileAsync(endpointUrl);

            // The access key is printed only when the server returned a non-empty one.
            if (!string.IsNullOrEmpty(result.TunnelAccessKey))
            {
                ConsoleLogger.WriteEssential($"Tunnel Access Key: {result.TunnelAccessKey}");
                ConsoleLogger.WriteInfo("(Share this key with authorized users to access the tunnel)");
                Console.WriteLine();
            }

            if (result.PathFilteringEnabled)
            {
                ConsoleLogger.WriteInfo("Path Filtering: Enabled");
                if (result.AllowedPaths?.Count > 0)
                {
                    ConsoleLogger.WriteInfo($"   Allowed: {string.Join(", ", result.AllowedPaths)}");
                }
                if (result.DeniedPaths?.Count > 0)
                {
                    ConsoleLogger.WriteInfo($"   Denied: {string.Join(", ", result.DeniedPaths)}");
                }
                Console.WriteLine();
            }

            if (result.ExpiresAt.HasValue)
            {
                // The timer helpers subtract DateTime.UtcNow from this value, so ExpiresAt is
                // treated as UTC and converted to local time only for display.
                var localExpiry = result.ExpiresAt.Value.ToLocalTime();
                ConsoleLogger.WriteInfo($"Expires at: {localExpiry:yyyy-MM-dd HH:mm:ss} (in {FormatTimeRemaining(result.ExpiresAt.Value)})");

                // If the expiry has already passed, this cancels the token at once, and the wait
                // loop below exits on its first check.
                StartExpirationTimer(result.ExpiresAt.Value);

                if (_options.WarnBeforeExpiry)
                {
                    StartExpirationWarningTimer(result.ExpiresAt.Value);
                }
            }

            Console.WriteLine();
            ConsoleLogger.WriteEssential("Press Ctrl+C to close tunnel...");
            Console.WriteLine();

            // Wait for cancellation or disconnect
            try
            {
                // A dropped connection is noticed within about 500 ms, when the state check runs
                // again after the delay.
                while (!cts.Token.IsCancellationRequested && _transport.State != ConnectionState.Disconnected)
                {
                    await Task.Delay(500, cts.Token);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation here comes from Ctrl+C, expiry or the NoRetry disconnect handler,
                // and none of these should lead to a reconnect.
                _shouldRetry = false; // User wants to quit, don't retry
            }

            // Check if we should retry after unexpected disconnect
            if (_transport.State == ConnectionState.Disconnected && _shouldRetry)
            {
                // Connection was lost unexpectedly - attempt reconnection
                ConsoleLogger.WriteWarning($"{transportName} connection lost unexpectedly.");
                ConsoleLogger.WriteVerbose($"Total reconnection attempts this session: {_totalRetryCount}");
                // Cleanup stops debug polling as well; BuildEndpointUrl starts it again after the
                // next successful connect.
                await CleanupTransportAsync();

                if (await TryRetryAsync(retryPolicy, attemptCount, cts.Token))
                {
                    continue; // Retry the whole connection
                }

                // _transport is already null here, so the final CloseAsync skips DisconnectAsync
                // for the transport that was cleaned up.
                break; // No more retries, break to final close
            }

            // Reached when cancellation ended the wait, which set _shouldRetry to false.
            break; // Normal exit - break out of while loop
        }

        // Clean exit (user Ctrl+C or normal disconnect)
        await CloseAsync(exitProcess: true);
    }

    /// <summary>
    /// Check if we should retry based on policy and handle the retry wait.
    /// Returns true if reconnection should proceed, false if should give up.
    /// </summary>
    private async Task<bool> TryRetryAsync(
        RetryPolicyConfig policy,
        int currentAttempt,
        CancellationToken cancellationToken)
    {
        // Don't retry if user requested exit
        if (cancellationToken.IsCancellationRequested || !_shouldRetry)
        {
            // Exit requests take priority over the retry policy, so even Unlimited stops here.
            return false;
        }

        // Check if we should retry based on policy
        var shouldRetry = policy.PolicyType switch
        {
            RetryPolicyType.NoRetry => false,
            RetryPolicyType.Unlimited => true,
            RetryPolicyType.Limited => currentAttempt <= policy.RetryCount,
            _ => false
        };

        // Under Limited, a RetryCount of 0 never retries, because currentAttempt is always at
        // least 1.
        if (!shouldRetry)
        {
            if (policy.PolicyType == RetryPolicyType.Limited)
            {
                ConsoleLogger.WriteWarning($"Max retry attempts ({policy.RetryCount}) exceeded. Giving up.");
            }
            ConsoleLogger.WriteVerbose($"Total reconnection attempts this session: {_totalRetryCount}");
            return false;
        }

        // Incremented only after the policy approves, so refused retries are not counted.
        _totalRetryCount++;

        // Log retry info
        if (policy.PolicyType == RetryPolicyType.Limited)
        {
            ConsoleLogger.WriteInfo($"Retry attempt {currentAttempt} of {policy.RetryCount}");
        }
        ConsoleLogger.WriteVerbose($"Session retry #{_totalRetryCount}");

        // Wait before retry
        if (policy.RetryInterval > TimeSpan.Zero)
        {
            // F0 prints whole seconds, so a 30-second interval shows as "30".
            ConsoleLogger.WriteInfo($"Waiting {policy.RetryInterval.TotalSeconds:F0} seconds before retry...");
            try
            {
                // Ctrl+C during the wait cancels the delay, and the handler below turns that into
                // a final refusal.
                await Task.Delay(policy.RetryInterval, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                _shouldRetry = false;
                return false;
            }
        }

        // An interval of zero or less skips the wait and reconnects immediately.
        return true;
    }

    /// <summary>
    /// Clean up transport resources before reconnection.
    /// </summary>
    private async Task CleanupTransportAsync()
    {
        if (_transport != null)
        {
            try
            {
                // Cleanup errors are swallowed and the reference is dropped either way, so a
                // failed cleanup never blocks the next attempt.
                await _transport.CleanupAsync();
            }
            catch
            {
                // Ignore cleanup errors - we're reconnecting anyway
            }
            _transport = null;
        }

        // Stop debug monitoring - will be restarted on new connection
        if (_debugMonitor != null)
        {
            await _debugMonitor.StopPollingAsync();
        }
    }

    private static void SetupTransportLogging(IConnectionTransport transport, CancellationTokenSource cts, bool retryEnabled = false)
    {
        // These properties are bound at runtime rather than through IConnectionTransport, so every
        // concrete transport must expose settable LogInfo, LogError, LogWarning, LogSuccess and
        // LogVerbose members of type Action<string>.
        dynamic dynTransport = transport;
        dynTransport.LogInfo = (Action<string>)ConsoleLogger.WriteInfo;
        dynTransport.LogError = (Action<string>)ConsoleLogger.WriteError;
        dynTransport.LogWarning = (Action<string>)ConsoleLogger.WriteWarning;
        dynTransport.LogSuccess = (Action<string>)ConsoleLogger.WriteSuccess;
        dynTransport.LogVerbose = (Action<string>)ConsoleLogger.WriteVerbose;

        // Subscribed once per transport instance; since each attempt creates a new transport,
        // handlers do not pile up on one object.
        transport.OnDisconnected += (_, msg) =>
        {
            ConsoleLogger.WriteWarning($"Disconnected: {msg}");
            // Only cancel if retry is disabled - otherwise let the retry logic handle it
            if (!retryEnabled)
            {
                // Cancelling ends the wait loop and, by way of its catch, clears _shouldRetry, so
                // NoRetry sessions close on the first disconnect.
                cts.Cancel();
            }
        };
    }

    private void HandleSshAuthenticationError(string errorMessage)
    {
        // The match is case-sensitive on fixed substrings; on a match, the API key stored under
        // the SSH directory is deleted.
        if (errorMessage.Contains("Unauthorized") || errorMessage.Contains("Invalid API key"))
        {
            ConsoleLogger.WriteError("Authentication failed!");
            ConsoleLogger.WriteWarning("Your API key may not have permission to create tunnels.");
            ApiKeyManager.DeleteApiKey(_sshDir);
        }
    }

    private string BuildEndpointUrl(string subDomain, int? publicPort, string tunnelKey)
    {
        string endpointUrl;

        // TCP and UDP endpoints are host:port; for example, a server named tunnel-host and public
        // port 40001 give "tunnel-host:40001".
        if (_options.TunnelType == TunnelType.Tcp || _options.TunnelType == TunnelType.Udp)
        {
            endpointUrl = $"{_options.Server}:{publicPort}";
            ConsoleLogger.WriteEssential($"{_options.TunnelType} Tunnel Ready!");
            ConsoleLogger.WriteEssential($"   Host: {_options.Server}");
            ConsoleLogger.WriteEssential($"   Port: {publicPort}");
            Console.WriteLine();
        }
        else
        {
            // The subdomain value is used as the whole host name after the scheme, with nothing
            // appended.
            endpointUrl = $"https://{subDomain}";
            ConsoleLogger.WriteEssential($"Public URL: {endpointUrl}");
            Console.WriteLine();

            // Debug log polling runs only for non-TCP/UDP tunnels, and only when web debugging is
            // enabled.
            if (_options.WebDebugEnabled)
            {
                var debugLogsApiUrl = $"https://{_options.Server}/Connection/DebugLogs?key={tunnelKey}";
                _debugMonitor?.StartPolling(debugLogsApiUrl);
            }
        }

        return endpointUrl;
    }

    private async Task WriteEndpointFileAsync(string endpointUrl)
    {
        // Without an endpoint file option nothing is written.
        if (!string.IsNullOrEmpty(_options.EndpointFile))
        {
            try
            {
                // A bare file name yields an empty directory, which skips creation and writes
                // relative to the current directory.
                var directory = Path.GetDirectoryName(_options.EndpointFile);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                await File.WriteAllTextAsync(_options.EndpointFile, endpointUrl);
                ConsoleLogger.WriteSuccess($"Endpoint written to: {_options.EndpointFile}");
            }
            catch (Exception ex)
            {
                // Write failures are logged and not rethrown, so the tunnel keeps running without
                // the file.
                ConsoleLogger.WriteError($"Failed to write endpoint file: {ex.Message}");
            }
        }
    }

    public async Task CloseAsync(bool exitProcess = false)
    {
        // Repeated calls within one attempt are no-ops; the flag is set before any await, so a
        // second call that comes in during the shutdown returns at once.
        if (_isClosing) return;
        _isClosing = true;

        Console.WriteLine();
        ConsoleLogger.WriteInfo("Closing tunnel...");

        StopExpirationTimer();
        StopExpirationWarningTimer();

        if (_debugMonitor != null)
        {
            await _debugMonitor.StopPollingAsync();
        }

        if (_transport != null)
        {
            try
            {
                // Disconnect errors are logged so the remaining shutdown steps and the exit still
                // happen.
                await _transport.DisconnectAsync();
                ConsoleLogger.WriteSuccess("Transport disconnected");
            }
            catch (Exception ex)
            {
                ConsoleLogger.WriteError($"Failed to disconnect transport: {ex.Message}");
            }
        }

        ConsoleLogger.WriteInfo("Tunnel closed");

        // Show reconnection stats if there were any retries
        if (_totalRetryCount > 0)
        {
            Console.WriteLine();
            ConsoleLogger.WriteVerbose($"Total reconnection attempts this session: {_totalRetryCount}");
        }

        if (exitProcess)
        {
            // The exit code is 0 whether the tunnel closed normally, failed to connect or ran out
            // of retries.
            Environment.Exit(0);
        }
    }

    private void StartExpirationTimer(DateTime expiresAt)
    {
        StopExpirationTimer();

        // The remaining time is measured against UtcNow, so expiresAt is treated as UTC.
        var timeUntilExpiry = expiresAt - DateTime.UtcNow;
        var localExpiresAt = expiresAt.ToLocalTime();

        if (timeUntilExpiry > TimeSpan.Zero)
        {
            // This is a one-shot timer, because the infinite period stops it from repeating. Its
            // callback runs on a thread-pool thread, blocks further retries and cancels the
            // session token.
            _expirationTimer = new System.Threading.Timer(_ =>
            {
                ConsoleLogger.WriteWarning($"Tunnel expired at {localExpiresAt:yyyy-MM-dd HH:mm:ss}");
                _shouldRetry = false; // Don't retry expired tunnels
                _mainCts?.Cancel();
            }, null, timeUntilExpiry, System.Threading.Timeout.InfiniteTimeSpan);
        }
        else
        {
            // An expiry already in the past is handled without a timer, by cancelling straight
            // away.
            ConsoleLogger.WriteWarning($"Tunnel already expired at {localExpiresAt:yyyy-MM-dd HH:mm:ss}");
            _shouldRetry = false;
            _mainCts?.Cancel();
        }
    }

    private void StopExpirationTimer()
    {
        _expirationTimer?.Dispose();
        _expirationTimer = null;
    }

    private void StartExpirationWarningTimer(DateTime expiresAt)
    {
        StopExpirationWarningTimer();

        // The warning is due five minutes before expiry; with expiry at 12:00 UTC and now 11:50,
        // the timer fires in five minutes, at 11:55.
        var warningTime = expiresAt.AddMinutes(-5);
        var timeUntilWarning = warningTime - DateTime.UtcNow;
        var localExpiresAt = expiresAt.ToLocalTime();

        if (timeUntilWarning > TimeSpan.Zero)
        {
            _expirationWarningTimer = new System.Threading.Timer(_ =>
            {
                ConsoleLogger.WriteWarning($"WARNING: Tunnel expires in 5 minutes at {localExpiresAt:yyyy-MM-dd HH:mm:ss}");
            }, null, timeUntilWarning, System.Threading.Timeout.InfiniteTimeSpan);
        }
        else if (expiresAt > DateTime.UtcNow)
        {
            ConsoleLogger.WriteWarning($"WARNING: Tunnel expires soon at {localExpiresAt:yyyy-MM-dd HH:mm:ss}");
        }
    }

    private void StopExpirationWarningTimer()
    {
        _expirationWarningTimer?.Dispose();
        _expirationWarningTimer = null;
    }

    private static string FormatTimeRemaining(DateTime expiresAt)
    {
        var remaining = expiresAt - DateTime.UtcNow;

        // Each branch truncates to the largest unit and shows the next one down. For example, 1
        // day 3 h 20 min gives "1 day(s) 3 hour(s)", and 2 h 5 min gives "2 hour(s) 5 minute(s)".
        if (remaining.TotalDays >= 1)
            return $"{(int)remaining.TotalDays} day(s) {remaining.Hours} hour(s)";
        if (remaining.TotalHours >= 1)
            return $"{(int)remaining.TotalHours} hour(s) {remaining.Minutes} minute(s)";
        if (remaining.TotalMinutes >= 1)
            return $"{(int)remaining.TotalMinutes} minute(s)";

        // Under a minute, including any negative remainder, falls through to this text.
        return "less than a minute";
    }
}
