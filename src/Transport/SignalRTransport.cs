/*
 * Connects to a SignalR hub over WebSockets with MessagePack, registers a tunnel, and then serves
 * the hub's callbacks by forwarding each one to a service on localhost at the configured port.
 * HTTP requests are replayed through one shared HttpClient, with cookies kept per browser session
 * in stores keyed by a session id taken from the Cookie header. Response bodies of text-like types
 * may be gzipped, and bodies still over 512KB after that go out as a metadata message followed by
 * 64KB chunks. TCP, UDP and WebSocket traffic is routed by stream or session id to handler objects
 * held in concurrent dictionaries. ConnectAsync must run first because it sets the config and
 * connection that every handler dereferences. After a reconnect the tunnel is registered again and
 * the heartbeat restarted, and DisconnectAsync or CleanupAsync tear the handlers and connection
 * down.
 */
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using EndpointBridgeClient.Transport.StreamHandlers;

namespace EndpointBridgeClient.Transport;

/// <summary>
/// SignalR transport implementation for the tunnel client.
/// </summary>
public class SignalRTransport : IConnectionTransport, IAsyncDisposable
{
    /// <summary>
    /// Created by ConnectAsync and replaced on every call; the hub handlers dereference it with !,
    /// so they rely on ConnectAsync having run.
    /// </summary>
    private HubConnection? _connection;
    /// <summary>
    /// Set at the start of ConnectAsync; it supplies the local port, tunnel key, API key and
    /// compression switch read by later calls.
    /// </summary>
    private TransportConfig? _config;
    /// <summary>
    /// One client serves every forwarded HTTP request and the scheme probe; redirects and automatic
    /// cookies are off, so Location and Set-Cookie responses pass through to the browser and
    /// cookies are handled per session here.
    /// </summary>
    private readonly HttpClient _localClient;
    /// <summary>
    /// Keyed by the server's stream id; entries are added on open messages, removed on close
    /// messages and cleared on teardown, like the two dictionaries below.
    /// </summary>
    private readonly ConcurrentDictionary<string, TcpStreamHandler> _tcpStreams = new();
    private readonly ConcurrentDictionary<string, WebSocketStreamHandler> _webSocketStreams = new();
    private readonly ConcurrentDictionary<string, UdpStreamHandler> _udpSessions = new();
    /// <summary>
    /// Replaced whenever a heartbeat loop starts, so cancelling it stops the newest loop.
    /// </summary>
    private CancellationTokenSource? _heartbeatCts;
    /// <summary>
    /// Fires CleanupStaleSessions every five minutes once ConnectAsync has succeeded.
    /// </summary>
    private Timer? _sessionCleanupTimer;
    /// <summary>
    /// A cookie store whose LastAccess is older than this many minutes is dropped by the cleanup
    /// timer.
    /// </summary>
    private const int SessionCookieTimeoutMinutes = 30;
    /// <summary>
    /// Starts as "http" and is settled once by DetectLocalSchemeAsync; _schemeDetected and the lock
    /// below form a double-checked guard around that probe.
    /// </summary>
    private string _localScheme = "http";
    private bool _schemeDetected;
    private readonly SemaphoreSlim _schemeDetectionLock = new(1, 1);

    /// <summary>
    /// Cookie stores keyed by browser session (identified by cookie fingerprint).
    /// Each browser session gets its own CookieStore, ensuring that session cookies
    /// from one user don't leak to another user's requests on the local service.
    /// </summary>
    private readonly ConcurrentDictionary<string, CookieStore> _sessionCookies = new();

    // Streaming thresholds
    private const int StreamingThreshold = 512 * 1024; // 512KB
    /// <summary>
    /// Example: a 1,200,000-byte body gives ceil(1,200,000 / 65,536) = 19 chunks, the last holding
    /// 1,200,000 − 18 × 65,536 = 20,352 bytes.
    /// </summary>
    private const int ChunkSize = 64 * 1024; // 64KB chunks
    /// <summary>
    /// Bodies shorter than 1024 bytes are never compressed; a body of exactly 1024 bytes is still
    /// eligible.
    /// </summary>
    private const int CompressionThreshold = 1024; // Only compress responses > 1KB

    public TransportMode Mode => TransportMode.SignalR;
    /// <summary>
    /// False before ConnectAsync, when _connection is null, and during Reconnecting, which the
    /// heartbeat loop relies on to stop.
    /// </summary>
    public bool IsConnected => _connection?.State == HubConnectionState.Connected;
    /// <summary>
    /// A null connection and the hub's Disconnected state both map to Disconnected.
    /// </summary>
    public ConnectionState State => _connection?.State switch
    {
        HubConnectionState.Connected => ConnectionState.Connected,
        HubConnectionState.Connecting => ConnectionState.Connecting,
        HubConnectionState.Reconnecting => ConnectionState.Reconnecting,
        _ => ConnectionState.Disconnected
    };

    // Events
    public event EventHandler<string>? OnDisconnected;

    // Logging delegates
    public Action<string>? LogInfo { get; set; }
    /// <summary>
    /// Every call site uses ?.Invoke, so any of these sinks can be left unset.
    /// </summary>
    public Action<string>? LogError { get; set; }
    public Action<string>? LogWarning { get; set; }
    public Action<string>? LogSuccess { get; set; }
    public Action<string>? LogVerbose { get; set; }

    public SignalRTransport()
    {
        // Connections are reused for at most ten minutes and dropped after two idle minutes, with
        // up to 100 open to the local service and a ten-second limit on opening each.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false, // CRITICAL: Prevent redirect loops
            UseCookies = false, // CRITICAL: Don't auto-manage cookies - we forward them explicitly
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2),
            MaxConnectionsPerServer = 100,
            EnableMultipleHttp2Connections = true,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, _, _, _) => true // Accept any cert for localhost
            }
        };

        // The three-minute timeout covers sending the request and reading the whole body; HTTP/2
        // is asked for, but RequestVersionOrLower lets the request fall back when the local
        // service or scheme does not offer it.
        _localClient = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromMinutes(3),
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionOrLower
        };
    }

    /// <summary>
    /// Builds and starts the hub connection, registers the tunnel, then starts the heartbeat and
    /// cleanup timer; any exception, including cancellation, is returned as a failed TunnelResult
    /// rather than thrown.
    /// </summary>
    public async Task<TunnelResult> ConnectAsync(TransportConfig config, CancellationToken cancellationToken)
    {
        _config = config;
        // ServerUrl is used as host (and optional port) only; https and the hub path are added
        // here.
        var hubUrl = $"https://{config.ServerUrl}/tunnelHub";

        LogInfo?.Invoke($"Connecting to SignalR hub: {hubUrl}");

        // Build hub connection with stateful reconnect for better resilience
        _connection = new HubConnectionBuilder()
            .WithUrl(hubUrl, options =>
            {
                // The key travels as a connection header and again as an argument to
                // RegisterTunnel.
                options.Headers.Add("X-API-Key", config.ApiKey);
                // Force WebSockets only - skip HTTP negotiation for faster connection
                options.Transports = Microsoft.AspNetCore.Http.Connections.HttpTransportType.WebSockets;
            })
            .AddMessagePackProtocol() // Binary serialization
            .WithAutomaticReconnect(new[]
            {
                TimeSpan.Zero,
                TimeSpan.FromSeconds(1),
                TimeSpan.FromSeconds(2),
                TimeSpan.FromSeconds(5),
                TimeSpan.FromSeconds(10),
                TimeSpan.FromSeconds(15),
                TimeSpan.FromSeconds(30),
                TimeSpan.FromSeconds(60)
            })
            .WithStatefulReconnect() // Preserve messages during brief disconnections
            .Build();

        // Extend server timeout
        _connection.ServerTimeout = TimeSpan.FromSeconds(60);
        // The client pings every 15 seconds and treats the server as gone after 60 seconds without
        // any message.
        _connection.KeepAliveInterval = TimeSpan.FromSeconds(15);

        // Register handlers
        _connection.On<HttpRequestData>("HandleHttpRequest", HandleHttpRequestAsync);
        // Handlers are registered before StartAsync, so a message the server pushes right after
        // the connection opens already has a target.
        _connection.On<TcpStreamOpenedData>("TcpStreamOpened", HandleTcpStreamOpened);
        _connection.On<TcpDataPacket>("TcpData", HandleTcpData);
        _connection.On<string>("TcpStreamClosed", HandleTcpStreamClosed);
        // WebSocket forwarding support
        _connection.On<WebSocketOpenData>("WebSocketOpen", HandleWebSocketOpenAsync);
        _connection.On<WebSocketMessageData>("WebSocketMessage", HandleWebSocketMessage);
        // UDP forwarding support
        _connection.On<UdpSessionOpenedData>("UdpSessionOpened", HandleUdpSessionOpened);
        _connection.On<UdpDataPacket>("UdpData", HandleUdpData);
        _connection.On<string>("UdpSessionClosed", HandleUdpSessionClosed);

        // Connection state handlers
        _connection.Closed += OnConnectionClosed;
        // Reconnecting fires when the retry schedule of eight delays (0 s up to 60 s) begins and
        // Reconnected after a success; once the eighth attempt fails, Closed fires instead.
        _connection.Reconnecting += OnReconnecting;
        _connection.Reconnected += OnReconnected;

        try
        {
            // Start connection
            await _connection.StartAsync(cancellationToken);
            LogSuccess?.Invoke("SignalR connection established");

            // Register tunnel
            var result = await RegisterTunnelAsync(cancellationToken);
            // On a refusal the heartbeat and cleanup timer are not started, and the server's
            // message is passed back.
            if (!result.Success)
            {
                LogError?.Invoke($"Tunnel registration failed: {result.ErrorMessage}");
                return new TunnelResult { Success = false, ErrorMessage = result.ErrorMessage };
            }

            LogSuccess?.Invoke("Tunnel registered successfully");

            // Start heartbeat loop in background; a loop left from an earlier attempt is cancelled
            // first, as it would otherwise go on over the new connection.
            _heartbeatCts?.Cancel();
            _heartbeatCts?.Dispose();
            _heartbeatCts = new CancellationTokenSource();
            // Not awaited; the loop runs until its token is cancelled or the connection leaves the
            // Connected state.
            _ = HeartbeatLoopAsync(config.TunnelKey!, _heartbeatCts.Token);

            // Start session cleanup timer (every 5 minutes)
            _sessionCleanupTimer?.Dispose();
            // Disposing the previous timer keeps repeated ConnectAsync calls from leaving two
            // timers running; the first tick comes five minutes after success.
            _sessionCleanupTimer = new Timer(
                _ => CleanupStaleSessions(),
                null,
                TimeSpan.FromMinutes(5),
                TimeSpan.FromMinutes(5));

            // ExpiresAt is computed locally from the requested hours, not taken from the server;
            // ExpiresInHours = 2 gives two hours after this moment, and no value gives null.
            return new TunnelResult
            {
                Success = true,
                AssignedPort = result.AssignedPort,
                SubDomain = result.SubDomain,
                PublicPort = result.PublicPort,
                TunnelType = result.TunnelType,
                ExpiresAt = config.ExpiresInHours.HasValue
                    ? DateTime.UtcNow.AddHours(config.ExpiresInHours.Value)
                    : null,
                TunnelAccessKey = result.TunnelAccessKey,
                PathFilteringEnabled = result.PathFilteringEnabled,
                AllowedPaths = result.AllowedPaths,
                DeniedPaths = result.DeniedPaths
            };
        }
        catch (Exception ex)
        {
            LogError?.Invoke($"Failed to connect: {ex.Message}");
            return new TunnelResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Fails without calling the server when ConnectAsync has not set the config and connection;
    /// otherwise it awaits the server's result, and a failed hub call throws to the caller.
    /// </summary>
    private async Task<TunnelRegistrationResult> RegisterTunnelAsync(CancellationToken cancellationToken = default)
    {
        if (_config == null || _connection == null)
            return new TunnelRegistrationResult { Success = false, ErrorMessage = "Config or connection is null" };

        var request = _config.ToTunnelRequest();

        return await _connection.InvokeAsync<TunnelRegistrationResult>(
            "RegisterTunnel", _config.ApiKey, request, cancellationToken);
    }

    /// <summary>
    /// Sends Heartbeat every 30 seconds; the loop ends on cancellation, or when the connection is
    /// found not Connected at the top of an iteration, for example during a reconnect.
    /// </summary>
    private async Task HeartbeatLoopAsync(string tunnelKey, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && IsConnected)
        {
            try
            {
                // Waiting first means the first heartbeat goes out 30 seconds after the loop
                // starts.
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
                // Checked again because the connection can drop while the delay runs.
                if (IsConnected)
                {
                    await _connection!.InvokeAsync("Heartbeat", tunnelKey, cancellationToken);
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation from either the delay or the invoke ends the loop; other errors are
                // logged below and the loop carries on.
                break;
            }
            catch (Exception ex)
            {
                LogWarning?.Invoke($"Heartbeat failed: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Safely cancel and recreate the heartbeat loop after reconnection.
    /// This prevents multiple heartbeat loops from running simultaneously.
    /// </summary>
    private void RestartHeartbeatLoop(string tunnelKey)
    {
        // Cancelling before replacing makes the old loop's pending Delay throw
        // OperationCanceledException and exit, so at most one loop keeps sending.
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _heartbeatCts = new CancellationTokenSource();
        _ = HeartbeatLoopAsync(tunnelKey, _heartbeatCts.Token);
        LogInfo?.Invoke("Heartbeat loop restarted after reconnection");
    }

    /// <summary>
    /// Also raised by StopAsync in DisconnectAsync and CleanupAsync, where the exception is null
    /// and the reason falls back to the default text.
    /// </summary>
    private Task OnConnectionClosed(Exception? exception)
    {
        var reason = exception?.Message ?? "Connection closed";
        LogWarning?.Invoke($"SignalR connection closed: {reason}");
        OnDisconnected?.Invoke(this, reason);
        return Task.CompletedTask;
    }

    private Task OnReconnecting(Exception? exception)
    {
        LogWarning?.Invoke($"SignalR reconnecting: {exception?.Message}");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Re-registers the tunnel for the new connection id with up to three attempts. Only timeouts
    /// and exceptions are retried; a refusal from the server ends at once, and the heartbeat is
    /// restarted only after a success.
    /// </summary>
    private async Task OnReconnected(string? connectionId)
    {
        LogInfo?.Invoke($"SignalR reconnected: {connectionId}");

        // Re-register the tunnel to ensure it's active with the new connection
        if (_config == null || _connection == null)
        {
            LogError?.Invoke("Cannot re-register tunnel: config or connection is null");
            return;
        }

        // Small delay to ensure connection stabilizes before registration
        await Task.Delay(500);

        // Timeline when every attempt throws: 0.5 s wait, attempt 1, 2 s wait, attempt 2, 4 s
        // wait, attempt 3, then the final error with no further wait.
        var maxRetries = 3;
        var retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                LogInfo?.Invoke($"Re-registering tunnel after reconnection (attempt {retryCount + 1}/{maxRetries})...");

                // Use a timeout for the registration request
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The 30-second token turns a hung registration into an
                // OperationCanceledException, logged below as a timeout.
                var result = await RegisterTunnelAsync(cts.Token);

                if (result.Success)
                {
                    LogSuccess?.Invoke($"Tunnel re-registered successfully after reconnection");
                    // Restart heartbeat loop with safe cancellation
                    RestartHeartbeatLoop(_config.TunnelKey!);
                    return;
                }
                else
                {
                    LogError?.Invoke($"Tunnel re-registration failed: {result.ErrorMessage}");
                    // Don't retry on registration failure (e.g., invalid API key)
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                LogWarning?.Invoke($"Tunnel re-registration timed out (attempt {retryCount + 1}/{maxRetries})");
            }
            catch (Exception ex)
            {
                LogError?.Invoke($"Failed to re-register tunnel (attempt {retryCount + 1}/{maxRetries}): {ex.Message}");
            }

            retryCount++;
            if (retryCount < maxRetries)
            {
                // retryCount is 1 then 2 here, giving 2^1 = 2 s and 2^2 = 4 s; the loop ends
                // before 2^3 could be reached.
                var delay = TimeSpan.FromSeconds(Math.Pow(2, retryCount)); // 2s, 4s
                LogInfo?.Invoke($"Retrying in {delay.TotalSeconds} seconds...");
                await Task.Delay(delay);
            }
        }

        LogError?.Invoke("Failed to re-register tunnel after all retry attempts");
    }

    /// <summary>
    /// Stops the heartbeat and timer, closes every stream handler and drops all cookie stores, then
    /// asks the server to close the tunnel before stopping and disposing the connection; errors
    /// from those hub calls are swallowed so teardown runs to the end.
    /// </summary>
    public async Task DisconnectAsync()
    {
        _heartbeatCts?.Cancel();
        _heartbeatCts?.Dispose();
        _heartbeatCts = null;

        // Cleanup session cleanup timer
        _sessionCleanupTimer?.Dispose();
        _sessionCleanupTimer = null;

        // Cleanup all TCP streams
        foreach (var handler in _tcpStreams.Values)
        {
            handler.Close();
        }
        _tcpStreams.Clear();

        // Cleanup all WebSocket streams
        foreach (var handler in _webSocketStreams.Values)
        {
            handler.Close();
        }
        _webSocketStreams.Clear();

        // Cleanup all UDP sessions
        foreach (var handler in _udpSessions.Values)
        {
            handler.Close();
        }
        _udpSessions.Clear();

        // Cleanup session cookies
        _sessionCookies.Clear();

        if (_connection != null)
        {
            try
            {
                // Close tunnel on server
                if (_config != null)
                {
                    // Sent before StopAsync because the hub call needs the connection still open.
                    await _connection.InvokeAsync("CloseTunnel", _config.TunnelKey);
                }
            }
            catch { }

            try
            {
                await _connection.StopAsync();
                await _connection.DisposeAsync();
            }
            catch { }
        }

        LogSuccess?.Invoke("SignalR transport disconnected");
    }

    /// <summary>
    /// Cleans up all active sessions and streams before retry attempts.
    /// Unlike DisconnectAsync, this doesn't send CloseTunnel.
    /// </summary>
    public async Task CleanupAsync()
    {
        // Cleanup all TCP streams
        foreach (var handler in _tcpStreams.Values)
        {
            // Unlike DisconnectAsync, this leaves the heartbeat token, cleanup timer and cookie
            // stores as they are; the next ConnectAsync cancels and replaces the first two.
            handler.Close();
        }
        _tcpStreams.Clear();

        // Cleanup all WebSocket streams
        foreach (var handler in _webSocketStreams.Values)
        {
            handler.Close();
        }
        _webSocketStreams.Clear();

        // Cleanup all UDP sessions
        foreach (var handler in _udpSessions.Values)
        {
            handler.Close();
        }
        _udpSessions.Clear();

        // Close SignalR connection without calling CloseTunnel
        if (_connection != null)
        {
            try
            {
                await _connection.StopAsync();
                await _connection.DisposeAsync();
                LogVerbose?.Invoke("SignalR connection stopped for retry");
            }
            catch { }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Teardown runs first, then the local client and lock are disposed, after which requests
        // can no longer be forwarded.
        await DisconnectAsync();
        _localClient.Dispose();
        _schemeDetectionLock.Dispose();
    }

    /// <summary>
    /// Removes session cookies that haven't been used for a while.
    /// </summary>
    private void CleanupStaleSessions()
    {
        // Example: a store last used 31 minutes ago falls before the cutoff and is removed, while
        // one used 29 minutes ago is kept.
        var cutoff = DateTime.UtcNow.AddMinutes(-SessionCookieTimeoutMinutes);
        // The keys are copied to a list first, and TryRemove simply returns false for a key
        // another thread has already removed.
        var staleSessions = _sessionCookies
            .Where(kvp => kvp.Value.LastAccess < cutoff)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var sessionId in staleSessions)
        {
            if (_sessionCookies.TryRemove(sessionId, out _))
                LogVerbose?.Invoke($"Cleaned up stale session cookie: {DescribeSession(sessionId)}");
        }
    }

    private async Task HandleHttpRequestAsync(HttpRequestData request)
    {
        try
        {
            // The body returned here is already compressed where that helped, so the size check
            // below applies to the compressed size: a 2MB JSON body that gzips to 300KB goes out
            // as a single message.
            var response = await ForwardHttpRequestLocally(request);

            // Check if response needs streaming (large body)
            if (response.Body != null && response.Body.Length > StreamingThreshold)
            {
                await SendStreamingResponseAsync(request.RequestId, response);
                return;
            }

            // A failure to reach the local service arrives as a 502 response rather than an
            // exception, so it is sent here like any other response.
            await _connection!.SendAsync("HttpResponse", response);
        }
        catch (Exception ex)
        {
            LogError?.Invoke($"Error handling HTTP request: {ex.Message}");
            // Reached for exceptions other than HttpRequestException, such as the 3-minute
            // timeout, and reported to the server as a 502 with no body.
            var error = new HttpResponseData
            {
                RequestId = request.RequestId,
                StatusCode = 502,
                ErrorMessage = $"Client error: {ex.Message}"
            };
            await _connection!.SendAsync("HttpResponse", error);
        }
    }

    /// <summary>
    /// Streams large responses in chunks to avoid upload timeouts on slow connections.
    /// </summary>
    private async Task SendStreamingResponseAsync(string requestId, HttpResponseData response)
    {
        var body = response.Body!;
        var totalSize = body.Length;
        // Floating-point division then ceiling: 524,289 bytes gives 9 chunks, the ninth holding a
        // single byte.
        var totalChunks = (int)Math.Ceiling((double)totalSize / ChunkSize);

        LogVerbose?.Invoke($"Streaming response {requestId}: {totalSize} bytes in {totalChunks} chunks");

        // Send initial response with metadata (no body)
        var initialResponse = new HttpResponseData
        {
            RequestId = requestId,
            StatusCode = response.StatusCode,
            Headers = response.Headers,
            Body = null,
            TotalBodySize = totalSize,
            IsStreaming = true,
            IsCompressed = response.IsCompressed
        };

        // The first message carries status, headers, compression flag and total size with no body;
        // the body follows in HttpResponseChunk messages.
        await _connection!.SendAsync("HttpResponse", initialResponse);

        // Send body in chunks
        for (int i = 0; i < totalChunks; i++)
        {
            // Every chunk is 64KB except possibly the last, whose count is what remains after
            // offset.
            var offset = i * ChunkSize;
            var count = Math.Min(ChunkSize, totalSize - offset);
            var chunkData = new byte[count];
            Array.Copy(body, offset, chunkData, 0, count);

            // Chunk indexes run from 0, and only the final chunk has IsLastChunk set.
            var chunk = new HttpResponseChunk
            {
                RequestId = requestId,
                Data = chunkData,
                ChunkIndex = i,
                IsLastChunk = i == totalChunks - 1
            };

            // Each send is awaited before the next, so the chunks leave in index order.
            await _connection.SendAsync("HttpResponseChunk", chunk);
        }

        LogVerbose?.Invoke($"Streaming response {requestId} complete");
    }

    /// <summary>
    /// Detects whether the local service uses HTTP or HTTPS.
    /// </summary>
    private async Task DetectLocalSchemeAsync()
    {
        // Fast path without the lock; the flag is checked again under the lock so concurrent first
        // requests run one probe between them.
        if (_schemeDetected) return;

        await _schemeDetectionLock.WaitAsync();
        try
        {
            if (_schemeDetected) return;

            var port = _config!.LocalPort;
            LogVerbose?.Invoke($"Auto-detecting protocol for localhost:{port}...");

            // Try HTTPS first
            try
            {
                // The probe gets two seconds before it counts as a failure.
                using var testCts = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                var testUrl = $"https://localhost:{port}/";
                var testRequest = new HttpRequestMessage(HttpMethod.Head, testUrl);
                // Any response, even 404 or 500, proves TLS works and selects https; only the
                // exceptions below fall back.
                using var _ = await _localClient.SendAsync(testRequest,
                    HttpCompletionOption.ResponseHeadersRead, testCts.Token);
                _localScheme = "https";
                LogInfo?.Invoke($"Detected HTTPS for local service on port {port}");
            }
            catch (Exception ex) when (
                ex is HttpRequestException ||
                ex is TaskCanceledException ||
                ex is OperationCanceledException)
            {
                // A connection, handshake or timeout failure selects http; any other exception
                // type leaves _schemeDetected false, so the next request probes again.
                _localScheme = "http";
                LogVerbose?.Invoke($"HTTPS detection failed ({ex.GetType().Name}), using HTTP for port {port}");
            }

            // Nothing resets this flag, so the scheme chosen here stays for the life of the
            // object, across reconnects and later ConnectAsync calls.
            _schemeDetected = true;
        }
        finally
        {
            _schemeDetectionLock.Release();
        }
    }

    private async Task<HttpResponseData> ForwardHttpRequestLocally(HttpRequestData request)
    {
        // Auto-detect local service protocol on first request
        await DetectLocalSchemeAsync();

        var url = $"{_localScheme}://localhost:{_config!.LocalPort}{request.Path}{request.QueryString}";

        var httpRequest = new HttpRequestMessage(new HttpMethod(request.Method), url);

        // Get session ID from request headers to find/create the right cookie store
        var browserSessionId = GetSessionIdFromHeaders(request.Headers);
        CookieStore? cookieStore = null;

        // Without a session id there is no store, so Set-Cookie values in the response are not
        // captured for later requests.
        if (!string.IsNullOrEmpty(browserSessionId))
        {
            // The store for a session is created by its first HTTP request.
            cookieStore = _sessionCookies.GetOrAdd(browserSessionId, _ => new CookieStore());
        }

        // Add headers (except some)
        foreach (var header in request.Headers)
        {
            // Host is left for HttpClient to set from the localhost URL, and the two content
            // headers are left out because they belong on the request content set up below.
            if (!header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) &&
                !header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
            {
                // Merge cookies with local store
                if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase) && cookieStore != null && cookieStore.HasCookies)
                {
                    // Several Cookie values are joined with "; " into one string before the merge.
                    var browserCookies = string.Join("; ", header.Value);
                    var mergedCookies = cookieStore.MergeWithBrowserCookies(browserCookies);
                    // The merged value replaces the browser's Cookie header rather than being
                    // added beside it.
                    httpRequest.Headers.TryAddWithoutValidation("Cookie", mergedCookies);
                    LogVerbose?.Invoke($"Merged cookies for session {DescribeSession(browserSessionId)}: {mergedCookies.Length} chars");
                }
                else
                {
                    // TryAddWithoutValidation returns false instead of throwing when a header
                    // cannot go on the request collection.
                    httpRequest.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
        }

        // If no Cookie header from browser but we have stored cookies, add them; the lookup ignores
        // case like the loop above, which already merged them into a browser header keyed "cookie".
        if (cookieStore != null && cookieStore.HasCookies && !request.Headers.Keys.Any(k => k.Equals("Cookie", StringComparison.OrdinalIgnoreCase)))
        {
            var localCookies = cookieStore.GetCookieHeader();
            httpRequest.Headers.TryAddWithoutValidation("Cookie", localCookies);
            LogVerbose?.Invoke($"Added local cookies for session {DescribeSession(browserSessionId)}: {localCookies.Length} chars");
        }

        // Add body if present
        if (request.Body != null && request.Body.Length > 0)
        {
            // An empty body sends no content, so no Content-Type is sent either.
            httpRequest.Content = new ByteArrayContent(request.Body);
            if (!string.IsNullOrEmpty(request.ContentType))
            {
                httpRequest.Content.Headers.TryAddWithoutValidation("Content-Type", request.ContentType);
            }
        }

        try
        {
            // The default completion option buffers the whole response; a timeout throws
            // TaskCanceledException, which the catch below does not take, so it reaches
            // HandleHttpRequestAsync.
            var response = await _localClient.SendAsync(httpRequest);
            var bodyBytes = await response.Content.ReadAsByteArrayAsync();
            // MediaType drops parameters: "application/json; charset=utf-8" becomes
            // "application/json" for the compression check.
            var contentType = response.Content.Headers.ContentType?.MediaType ?? "";

            // Response and content headers go into one map; null values are filtered and names
            // left with no values are omitted.
            var headers = new Dictionary<string, string[]>();
            foreach (var header in response.Headers)
            {
                var values = header.Value.Where(v => v != null).ToArray();
                if (values.Length > 0)
                    headers[header.Key] = values!;

                // Capture Set-Cookie headers
                if (header.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase) && cookieStore != null)
                {
                    // Set-Cookie headers still go to the browser through the map above; the store
                    // also keeps them for merging into later requests of this session.
                    cookieStore.AddFromSetCookieHeaders(header.Value);
                    LogVerbose?.Invoke($"Captured {header.Value.Count()} Set-Cookie headers for session {DescribeSession(browserSessionId)}");
                }
            }
            // A name present in both collections ends up with the content header's values, since
            // these are written second.
            foreach (var header in response.Content.Headers)
            {
                var values = header.Value.Where(v => v != null).ToArray();
                if (values.Length > 0)
                    headers[header.Key] = values!;
            }

            // Compress large responses
            var (finalBody, isCompressed) = TryCompressResponse(bodyBytes, contentType);

            return new HttpResponseData
            {
                RequestId = request.RequestId,
                StatusCode = (int)response.StatusCode,
                Headers = headers,
                Body = finalBody,
                IsCompressed = isCompressed
            };
        }
        catch (HttpRequestException ex)
        {
            // Only connection-level failures land here; other exception types propagate to the
            // caller.
            return new HttpResponseData
            {
                RequestId = request.RequestId,
                StatusCode = 502,
                ErrorMessage = $"Could not connect to local service: {ex.Message}"
            };
        }
    }

    /// <summary>
    /// Compresses response body using GZip if beneficial.
    /// Returns original body if compression doesn't help or content is already compressed.
    /// </summary>
    private (byte[] body, bool isCompressed) TryCompressResponse(byte[] body, string? contentType)
    {
        // Respect client setting to disable compression
        if (_config != null && !_config.EnableCompression)
            return (body ?? [], false);

        // Null bodies become an empty array so callers always get a non-null body.
        if (body == null || body.Length < CompressionThreshold)
            return (body ?? [], false);

        // Skip already compressed content
        if (!IsCompressibleContentType(contentType))
            return (body, false);

        try
        {
            using var output = new MemoryStream();
            // The GZipStream is disposed in its own block before ToArray so its final block and
            // trailer are written into output.
            using (var gzip = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Fastest))
            {
                gzip.Write(body, 0, body.Length);
            }

            // Example: a 10,000-byte HTML page that gzips to 2,500 bytes is sent compressed, while
            // a 1,500-byte JSON reply that gzips to 1,520 bytes is sent as is.
            var compressed = output.ToArray();
            // Only use compression if it actually reduces size
            if (compressed.Length < body.Length)
            {
                return (compressed, true);
            }
        }
        catch
        {
            // Compression failed, use original
        }

        return (body, false);
    }

    /// <summary>
    /// Checks if content type is worth compressing (text-based content).
    /// </summary>
    private static bool IsCompressibleContentType(string? contentType)
    {
        // A response with no content type is never compressed.
        if (string.IsNullOrEmpty(contentType))
            return false;

        // Substring matching: "application/json", "application/problem+json" and "image/svg+xml"
        // qualify, while "image/png" and "application/zip" do not.
        return contentType.StartsWith("text/", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("json", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("xml", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("javascript", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("css", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("html", StringComparison.OrdinalIgnoreCase) ||
               contentType.Contains("svg", StringComparison.OrdinalIgnoreCase);
    }

    #region TCP Stream Handling

    /// <summary>
    /// The handler gets a callback that wraps outbound bytes into TcpData packets for the server;
    /// StartAsync is not awaited, so this hub callback returns at once.
    /// </summary>
    private void HandleTcpStreamOpened(TcpStreamOpenedData data)
    {
        LogVerbose?.Invoke($"TCP stream opened: {data.StreamId} from {data.RemoteIp}:{data.RemotePort}");

        var handler = new TcpStreamHandler(
            data.StreamId,
            _config!.LocalPort,
            async (streamId, tcpData, isEnd) =>
            {
                var packet = new TcpDataPacket
                {
                    StreamId = streamId,
                    Data = tcpData,
                    IsEndOfStream = isEnd
                };
                await _connection!.SendAsync("TcpData", packet);
            },
            LogError,
            LogVerbose
        );

        // Stored before StartAsync so data the server sends right after the open message finds the
        // handler; an existing entry with the same id is replaced.
        _tcpStreams[data.StreamId] = handler;
        handler.StartAsync();
    }

    private void HandleTcpData(TcpDataPacket packet)
    {
        // Data for an unknown stream id is dropped without a log entry.
        if (_tcpStreams.TryGetValue(packet.StreamId, out var handler))
        {
            handler.WriteData(packet.Data, packet.IsEndOfStream);
        }
    }

    private void HandleTcpStreamClosed(string streamId)
    {
        // Removed first, so any data arriving later for this id finds no handler.
        if (_tcpStreams.TryRemove(streamId, out var handler))
        {
            // Closes as an end of stream, after the data that came before it.
            handler.WriteData([], true);
            LogVerbose?.Invoke($"TCP stream closed: {streamId}");
        }
    }

    #endregion

    #region UDP Stream Handling

    /// <summary>
    /// Returns without a handler when ConnectAsync has not run; HandleUdpData then logs the packet
    /// as dropped.
    /// </summary>
    private void HandleUdpSessionOpened(UdpSessionOpenedData data)
    {
        LogVerbose?.Invoke($"UDP session opened: {data.SessionId} from {data.SourceIp}:{data.SourcePort}");

        if (_config == null)
        {
            LogError?.Invoke("Cannot create UDP handler: transport config is null");
            return;
        }

        var handler = new UdpStreamHandler(
            data.SessionId,
            _config.LocalPort,
            async (sessionId, responseData) =>
            {
                // Each reply carries the tunnel key and the source address captured when the
                // session opened, so every reply names the peer it belongs to.
                var packet = new UdpDataPacket
                {
                    SessionId = sessionId,
                    TunnelKey = _config.TunnelKey,
                    Data = responseData,
                    SourceIp = data.SourceIp,
                    SourcePort = data.SourcePort
                };
                await _connection!.SendAsync("UdpData", packet);
            },
            LogError,
            LogVerbose
        );

        // An existing session with the same id is replaced in the map.
        _udpSessions[data.SessionId] = handler;
        handler.StartAsync();
    }

    private void HandleUdpData(UdpDataPacket packet)
    {
        // Unlike TCP, data for an unknown session creates a handler, using the source address
        // carried in the packet.
        if (_udpSessions.TryGetValue(packet.SessionId, out var handler))
        {
            handler.SendData(packet.Data);
        }
        else
        {
            // Create handler if it doesn't exist (can happen if SessionOpened was missed)
            LogVerbose?.Invoke($"UDP data received for unknown session {packet.SessionId}, creating handler");
            // Goes through the normal open path, so the open is logged and the handler registered
            // as if the server had sent it.
            HandleUdpSessionOpened(new UdpSessionOpenedData
            {
                SessionId = packet.SessionId,
                SourceIp = packet.SourceIp,
                SourcePort = packet.SourcePort
            });

            // Send the data to the newly created handler
            if (_udpSessions.TryGetValue(packet.SessionId, out handler))
            {
                handler.SendData(packet.Data);
            }
            else
            {
                // Reached when the open path returned early, as it does when the config is null.
                LogError?.Invoke($"Failed to create UDP handler for session {packet.SessionId}, data dropped ({packet.Data.Length} bytes)");
            }
        }
    }

    /// <summary>
    /// The local socket is closed at once, whereas a TCP stream is ended with an end-of-stream
    /// write.
    /// </summary>
    private void HandleUdpSessionClosed(string sessionId)
    {
        if (_udpSessions.TryRemove(sessionId, out var handler))
        {
            handler.Close();
            LogVerbose?.Invoke($"UDP session closed: {sessionId}");
        }
    }

    #endregion

    #region WebSocket Forwarding

    /// <summary>
    /// Looks up the session's cookie store, registers a handler, connects it to the local service
    /// and reports the outcome with WebSocketConnected; reading from the local side starts only
    /// after a successful report.
    /// </summary>
    private async Task HandleWebSocketOpenAsync(WebSocketOpenData data)
    {
        LogVerbose?.Invoke($"WebSocket open request: {data.StreamId} -> {data.Path}{data.QueryString}");

        try
        {
            // Find cookie store for WebSocket upgrades (they come with cookies from browser)
            var sessionId = GetSessionIdFromHeaders(data.Headers);
            CookieStore? cookieStore = null;

            if (!string.IsNullOrEmpty(sessionId))
            {
                // Only a lookup: a WebSocket never creates a store, so a session with no earlier
                // HTTP request passes a null store.
                _sessionCookies.TryGetValue(sessionId, out cookieStore);
                if (cookieStore != null && cookieStore.HasCookies)
                    LogVerbose?.Invoke($"Found cookie store for WebSocket session {DescribeSession(sessionId)}");
            }

            // Create WebSocket stream handler
            var handler = new WebSocketStreamHandler(
                data.StreamId,
                _config!.LocalPort,
                data.Path,
                data.QueryString,
                data.SubProtocol,
                data.Headers,
                cookieStore,
                async (message) => await _connection!.SendAsync("WebSocketMessage", message),
                LogInfo,
                LogError,
                LogVerbose
            );

            // Registered before connecting, so messages the server sends during the connect are
            // routed to this handler.
            _webSocketStreams[data.StreamId] = handler;

            // Connect to local service
            var result = await handler.ConnectAsync();

            // Notify server of connection result
            await _connection!.InvokeAsync("WebSocketConnected", new WebSocketConnectedData
            {
                StreamId = data.StreamId,
                Success = result.Success,
                ErrorMessage = result.ErrorMessage,
                SubProtocol = result.SubProtocol
            });

            // The read loop's task is discarded; it starts only after the server has been told the
            // connection succeeded.
            if (result.Success)
            {
                // Start reading messages from local service
                _ = handler.StartReadingAsync();
            }
            else
            {
                // Remove failed handler
                _webSocketStreams.TryRemove(data.StreamId, out _);
            }
        }
        catch (Exception ex)
        {
            LogError?.Invoke($"WebSocket open error: {ex.Message}");
            // The handler is removed, as in the result-failure branch, and its local socket closed.
            if (_webSocketStreams.TryRemove(data.StreamId, out var failed))
                failed.Close();
            // The server is told of the failure in this path too, so each open request gets a
            // WebSocketConnected reply unless this call itself throws.
            await _connection!.InvokeAsync("WebSocketConnected", new WebSocketConnectedData
            {
                StreamId = data.StreamId,
                Success = false,
                ErrorMessage = ex.Message
            });
        }
    }

    /// <summary>
    /// Messages for unknown stream ids are ignored.
    /// </summary>
    private void HandleWebSocketMessage(WebSocketMessageData message)
    {
        if (_webSocketStreams.TryGetValue(message.StreamId, out var handler))
        {
            if (message.IsClose)
            {
                // The close status and description from the remote side are passed through to the
                // local socket before the entry is removed.
                handler.Close(message.CloseStatus, message.CloseDescription);
                _webSocketStreams.TryRemove(message.StreamId, out _);
            }
            else
            {
                handler.SendMessage(message);
            }
        }
    }

    #endregion

    #region Helper Methods

    /// <summary>
    /// Extracts a session identifier from request headers for cookie grouping.
    /// Prioritizes known HTTP session cookie names, falls back to cookie hash.
    /// </summary>
    private static string? GetSessionIdFromHeaders(Dictionary<string, string[]> headers)
    {
        // With no Cookie entry there is no session id, and the request gets no cookie store.
        if (!headers.TryGetValue("Cookie", out var cookieHeaders))
            return null;

        // Several Cookie values are joined with "; " so the patterns search one string.
        var cookieHeader = string.Join("; ", cookieHeaders);

        // Known session/auth cookie patterns (in priority order)
        var patterns = new[]
        {
            // ASP.NET Core patterns (both underscore and dot formats)
            @"(\.?AspNetCore[._]Session\w*)=([^;]+)",       // .AspNetCore.Session or AspNetCore_Session
            @"(\.?AspNetCore[._]Cookies\w*)=([^;]+)",       // .AspNetCore.Cookies or AspNetCore_Cookies
            @"(\.?AspNetCore[._]Identity\w*)=([^;]+)",      // .AspNetCore.Identity or AspNetCore_Identity
            @"(\.?ASP\.?NET[._]SessionId\w*)=([^;]+)",      // ASP.NET_SessionId or ASPNET.SessionId
            @"(\.?ASPX?AUTH\w*)=([^;]+)",                    // .ASPXAUTH, ASPAUTH
            // PHP
            @"(PHPSESSID)=([^;]+)",                          // PHPSESSID
            // Java
            @"(JSESSIONID)=([^;]+)",                         // JSESSIONID
            // Node.js / Express
            @"(connect\.sid)=([^;]+)",                       // connect.sid
            // Generic session indicators
            @"(session_?id)=([^;]+)",                        // session_id, sessionid
            @"(_session)=([^;]+)",                           // _session
            @"(laravel_session)=([^;]+)",                    // Laravel
            @"(django_session\w*)=([^;]+)",                  // Django
            @"(\.?auth[._]?token\w*)=([^;]+)",              // auth_token, .auth_token
            @"(\.?access[._]?token\w*)=([^;]+)",            // access_token, .access_token
            @"(\.?id[._]?token\w*)=([^;]+)",                // id_token, .id_token
            @"(\w*[Ss]ession\w*)=([^;]+)",                   // Any cookie with "Session" in name
            @"(\w*[Aa]uth\w*)=([^;]+)",                      // Any cookie with "Auth" in name
        };

        // The first pattern in array order that matches wins, not the first cookie in the header:
        // "theme=dark; PHPSESSID=abc; .AspNetCore.Session=xyz" gives ".AspNetCore.Session:xyz".
        // Names are not anchored, so "app_session=v" is caught by the "_session" pattern as
        // "_session:v".
        foreach (var pattern in patterns)
        {
            var match = System.Text.RegularExpressions.Regex.Match(
                cookieHeader, pattern, System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                var cookieName = match.Groups[1].Value;
                var cookieValue = match.Groups[2].Value;
                // The id holds both name and value, so a new value, such as one issued at login,
                // gives a new id and a new empty store.
                return $"{cookieName}:{cookieValue}";
            }
        }

        // Fallback: use hash of entire cookie header (less reliable but still works)
        // This groups all requests with the same cookies together
        if (!string.IsNullOrEmpty(cookieHeader))
        {
            // Any change to any cookie in the header gives a different hash and so a different
            // store.
            return $"hash:{cookieHeader.GetHashCode()}";
        }

        // Reached when the Cookie entry joins to an empty string, for example when it has no
        // values.
        return null;
    }

    /// <summary>
    /// Describes a session for logging without exposing the cookie value.
    /// </summary>
    private static string DescribeSession(string? sessionId)
    {
        if (string.IsNullOrEmpty(sessionId))
            return "(none)";

        // The part before the first colon is kept as a readable name: "PHPSESSID:abc" becomes
        // "PHPSESSID#" plus a hash, "hash:123" becomes "hash#…", and an id without a colon becomes
        // "session#…".
        var separator = sessionId.IndexOf(':');
        var name = separator >= 0 ? sessionId[..separator] : "session";
        // The cast to uint prints negative hash codes as eight hex digits without a sign, and the
        // cookie value appears only through that hash.
        return $"{name}#{(uint)sessionId.GetHashCode():X8}";
    }

    #endregion
}
