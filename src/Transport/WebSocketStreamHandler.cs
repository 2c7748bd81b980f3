using System.Buffers;
using System.Net.WebSockets;
using EndpointBridge.Models.SignalR;

namespace EndpointBridgeClient.Transport;

/// <summary>
/// Handles bidirectional WebSocket communication through SignalR relay.
/// Connects to local backend and forwards messages bidirectionally.
/// </summary>
internal class WebSocketStreamHandler {
    private readonly string _streamId;
    private readonly int _localPort;
    private readonly string _path;
    private readonly string _queryString;
    private readonly string? _subProtocol;
    private readonly Dictionary<string, string[]>? _headers;
    private readonly CookieStore? _cookieStore;
    private readonly Func<WebSocketMessageData, Task> _sendMessage;
    private readonly Action<string> _logInfo;
    private readonly Action<string> _logError;
    private readonly Action<string>? _logVerbose;

    private ClientWebSocket? _webSocket;
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public WebSocketStreamHandler(
        string streamId,
        int localPort,
        string path,
        string queryString,
        string? subProtocol,
        Dictionary<string, string[]>? headers,
        CookieStore? cookieStore,
        Func<WebSocketMessageData, Task> sendMessage,
        Action<string> logInfo,
        Action<string> logError,
        Action<string>? logVerbose) {
        _streamId = streamId;
        _localPort = localPort;
        _path = path;
        _queryString = queryString;
        _subProtocol = subProtocol;
        _headers = headers;
        _cookieStore = cookieStore;
        _sendMessage = sendMessage;
        _logInfo = logInfo;
        _logError = logError;
        _logVerbose = logVerbose;
    }

    /// <summary>
    /// Connect to the local WebSocket backend.
    /// </summary>
    public async Task<WebSocketConnectionResult> ConnectAsync() {
        try {
            _webSocket = new ClientWebSocket();

            // Set sub-protocol if requested (e.g., socket.io)
            if (!string.IsNullOrEmpty(_subProtocol))
            {
                _webSocket.Options.AddSubProtocol(_subProtocol);
                _logVerbose?.Invoke($"WebSocket using sub-protocol: {_subProtocol}");
            }

            // Forward headers if provided (e.g., Origin for Socket.IO CORS validation)
            if (_headers != null)
            {
                _logVerbose?.Invoke($"Forwarding {_headers.Count} headers to local WebSocket");
                foreach (var header in _headers)
                {
                    // Skip headers that are managed internally by ClientWebSocket
                    if (ExcludedHeaders.Contains(header.Key))
                    {
                        _logVerbose?.Invoke($"  Skipping excluded header: {header.Key}");
                        continue;
                    }

                    // Special handling for Cookie header - merge browser cookies with local cookies
                    if (header.Key.Equals("Cookie", StringComparison.OrdinalIgnoreCase))
                    {
                        // Several browser Cookie values are joined with "; ", the Cookie-header
                        // separator, not the ", " used for other headers. For example ["a=1",
                        // "b=2"] becomes "a=1; b=2".
                        var browserCookies = string.Join("; ", header.Value);
                        string cookieValue;

                        // With an empty store the browser's header is passed through unchanged.
                        // Merging only happens once at least one Set-Cookie value has been
                        // captured.
                        if (_cookieStore != null && _cookieStore.HasCookies)
                        {
                            // Merge browser cookies with our captured Set-Cookie cookies
                            cookieValue = _cookieStore.MergeWithBrowserCookies(browserCookies);
                            _logVerbose?.Invoke($"  Merged cookies for WebSocket (browser: {browserCookies.Length} chars, merged: {cookieValue.Length} chars)");
                        }
                        else
                        {
                            cookieValue = browserCookies;
                            _logVerbose?.Invoke($"  Set Cookie header from browser (length: {cookieValue.Length})");
                        }

                        _webSocket.Options.SetRequestHeader("Cookie", cookieValue);
                        continue;
                    }

                    // A rejected header is logged and skipped so that one bad name or value does
                    // not abort the whole connection attempt.
                    try
                    {
                        // Repeated header values are folded into one comma-separated value, e.g.
                        // ["a", "b"] becomes "a, b".
                        _webSocket.Options.SetRequestHeader(header.Key, string.Join(", ", header.Value));
                        _logVerbose?.Invoke($"  Set header: {header.Key}");
                    }
                    catch (Exception ex)
                    {
                        _logVerbose?.Invoke($"  Failed to set header {header.Key}: {ex.Message}");
                    }
                }
            }
            else
            {
                _logVerbose?.Invoke("No headers to forward to local WebSocket");
            }

            // If we have cookies and no Cookie header from browser, add our cookies
            if (_cookieStore != null && _cookieStore.HasCookies)
            {
                // The lookup ignores case like the loop above, so a browser header keyed "cookie"
                // keeps the merged value written for it there.
                if (_headers == null || !_headers.Keys.Any(k => k.Equals("Cookie", StringComparison.OrdinalIgnoreCase)))
                {
                    var cookieValue = _cookieStore.GetCookieHeader();
                    _webSocket.Options.SetRequestHeader("Cookie", cookieValue);
                    _logVerbose?.Invoke($"  Added local server cookies to WebSocket (length: {cookieValue.Length})");
                }
            }

            // Build WebSocket URL - use non-SSL since we're connecting to local server
            var wsUri = new Uri($"ws://localhost:{_localPort}{_path}{_queryString}");

            _logVerbose?.Invoke($"Connecting to local WebSocket: {wsUri}");

            // Add timeout for WebSocket connection (30 seconds)
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            connectCts.CancelAfter(TimeSpan.FromSeconds(30));

            await _webSocket.ConnectAsync(wsUri, connectCts.Token);

            _logVerbose?.Invoke($"WebSocket connected successfully: {_streamId}, State: {_webSocket.State}, SubProtocol: {_webSocket.SubProtocol ?? "none"}");

            return new WebSocketConnectionResult {
                Success = true,
                SubProtocol = _webSocket.SubProtocol
            };
        }
        catch (WebSocketException wsEx) {
            // Failures are returned as a result rather than thrown, so the caller can report the
            // error back through the relay.
            _logError?.Invoke($"WebSocket connection failed (WebSocketException): {wsEx.Message}, ErrorCode: {wsEx.WebSocketErrorCode}");
            return new WebSocketConnectionResult {
                Success = false,
                ErrorMessage = $"WebSocket error ({wsEx.WebSocketErrorCode}): {wsEx.Message}"
            };
        }
        catch (Exception ex) {
            _logError?.Invoke($"WebSocket connection failed: {ex.GetType().Name}: {ex.Message}");
            return new WebSocketConnectionResult {
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Start reading messages from local WebSocket and forwarding to relay.
    /// </summary>
    public async Task StartReadingAsync() {
        // The buffer comes from the shared pool and must be returned on every exit path. Each
        // receive fills at most 16 KiB, so larger messages arrive as several frames.
        var buffer = ArrayPool<byte>.Shared.Rent(16 * 1024);

        try {
            // The loop stops on a close frame, a cancel, any state other than Open, or an
            // exception.
            while (_webSocket?.State == WebSocketState.Open && !_cts.Token.IsCancellationRequested) {
                var result = await _webSocket.ReceiveAsync(
                    new ArraySegment<byte>(buffer, 0, 16 * 1024),
                    _cts.Token);

                // A close from the local server is forwarded with its status and description. The
                // loop then stops without completing the close handshake itself.
                if (result.MessageType == WebSocketMessageType.Close) {
                    await _sendMessage(new WebSocketMessageData {
                        StreamId = _streamId,
                        IsClose = true,
                        CloseStatus = (int?)result.CloseStatus,
                        CloseDescription = result.CloseStatusDescription
                    });
                    break;
                }

                // The data is copied out because the pooled buffer is reused by the next receive
                // and returned at the end. Zero-length frames are still forwarded.
                var data = new byte[result.Count];
                Array.Copy(buffer, data, result.Count);

                // Fragments keep their EndOfMessage flag, so the other side can rebuild messages
                // split across 16 KiB reads.
                await _sendMessage(new WebSocketMessageData {
                    StreamId = _streamId,
                    Data = data,
                    IsText = result.MessageType == WebSocketMessageType.Text,
                    IsEndOfMessage = result.EndOfMessage,
                    IsClose = false
                });
            }
        }
        catch (WebSocketException ex) {
            // Read errors that follow a Close() call are expected and not logged.
            if (!_cts.Token.IsCancellationRequested) {
                _logError?.Invoke($"WebSocket read error: {ex.Message}");
            }
        }
        catch (OperationCanceledException) {
            // Normal cancellation
        }
        finally {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Send a message to the local WebSocket.
    /// </summary>
    public void SendMessage(WebSocketMessageData message) {
        // Fire-and-forget: the caller does not wait, and send errors are only logged inside
        // SendMessageAsync.
        _ = SendMessageAsync(message);
    }

    private async Task SendMessageAsync(WebSocketMessageData message) {
        // Messages that arrive before connect or after close are dropped silently.
        if (_webSocket?.State != WebSocketState.Open) {
            return;
        }

        // ClientWebSocket allows only one send at a time, so concurrent fire-and-forget sends are
        // serialised here.
        await _sendLock.WaitAsync();
        try {
            var messageType = message.IsText ? WebSocketMessageType.Text : WebSocketMessageType.Binary;
            // Data is assumed non-null for every non-close message.
            await _webSocket.SendAsync(
                new ArraySegment<byte>(message.Data!),
                messageType,
                message.IsEndOfMessage,
                _cts.Token);
        }
        catch (Exception ex) {
            _logError?.Invoke($"WebSocket send error: {ex.Message}");
        }
        finally {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Close the WebSocket connection.
    /// </summary>
    public void Close(int? closeStatus = null, string? closeDescription = null) {
        // Cancelling first stops the read loop and any pending send or connect before the socket
        // is closed.
        _cts.Cancel();

        if (_webSocket?.State == WebSocketState.Open) {
            try {
                // A close status cast from the relayed int is used as given. Null falls back to
                // NormalClosure (1000).
                var status = (WebSocketCloseStatus?)closeStatus ?? WebSocketCloseStatus.NormalClosure;
                // Close waits synchronously for the close handshake. CancellationToken.None is
                // used because _cts is already cancelled, which would otherwise abort the close
                // straight away.
                _webSocket.CloseAsync(
                    status,
                    closeDescription ?? "",
                    CancellationToken.None).GetAwaiter().GetResult();
            }
            catch {
                // Ignore close errors
            }
        }

        // Dispose runs even when the socket was not Open or the close failed.
        _webSocket?.Dispose();

        _logVerbose?.Invoke($"WebSocket closed: {_streamId}");
    }

    // Headers managed internally by ClientWebSocket that cannot be set manually
    private static readonly HashSet<string> ExcludedHeaders = new(StringComparer.OrdinalIgnoreCase) {
        "Host",
        "Connection",
        "Upgrade",
        "Sec-WebSocket-Key",
        "Sec-WebSocket-Version",
        "Sec-WebSocket-Extensions",
        "Sec-WebSocket-Protocol",
        "Sec-WebSocket-Accept"
    };
}

/// <summary>
/// SubProtocol is the one the server accepted, which may be null even when one was requested.
/// </summary>
internal class WebSocketConnectionResult {
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string? SubProtocol { get; set; }
}

/// <summary>
/// Stores cookies captured from HTTP responses for use in WebSocket connections.
/// Cookies are stored thread-safely and can be retrieved for WebSocket authentication flows.
/// </summary>
internal class CookieStore {
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _cookies = new();

    /// <summary>
    /// The last time cookies were accessed or modified.
    /// </summary>
    public DateTime LastAccess { get; private set; } = DateTime.UtcNow;

    /// <summary>
    /// Add cookies from Set-Cookie response headers.
    /// </summary>
    public void AddFromSetCookieHeaders(IEnumerable<string> setCookieHeaders) {
        LastAccess = DateTime.UtcNow;
        foreach (var header in setCookieHeaders)
        {
            // Parse "name=value; Path=/; HttpOnly" format
            var parts = header.Split(';', 2);
            if (parts.Length > 0) {
                var nameValue = parts[0].Trim();
                var eqIndex = nameValue.IndexOf('=');
                // Entries without a name (no '=' or a leading '=') are ignored. A later Set-Cookie
                // for the same name overwrites the earlier value.
                if (eqIndex > 0) {
                    var name = nameValue.Substring(0, eqIndex);
                    var value = nameValue.Substring(eqIndex + 1);
                    _cookies[name] = value;
                }
            }
        }
    }

    /// <summary>
    /// Get all stored cookies as a Cookie header value.
    /// </summary>
    public string GetCookieHeader() {
        LastAccess = DateTime.UtcNow;
        // The order of the cookies follows the dictionary's enumeration order, which is not
        // guaranteed.
        return string.Join("; ", _cookies.Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>
    /// Merge browser-provided cookies with stored cookies.
    /// Stored cookies take precedence for overlapping names.
    /// </summary>
    public string MergeWithBrowserCookies(string? browserCookies) {
        LastAccess = DateTime.UtcNow;
        var merged = new Dictionary<string, string>();

        // First add browser cookies
        if (!string.IsNullOrEmpty(browserCookies)) {
            foreach (var cookie in browserCookies.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var trimmed = cookie.Trim();
                var eqIndex = trimmed.IndexOf('=');
                if (eqIndex > 0) {
                    var name = trimmed.Substring(0, eqIndex);
                    var value = trimmed.Substring(eqIndex + 1);
                    merged[name] = value;
                }
            }
        }

        // Then add/override with stored cookies
        foreach (var kv in _cookies)
        {
            merged[kv.Key] = kv.Value;
        }

        return string.Join("; ", merged.Select(kv => $"{kv.Key}={kv.Value}"));
    }

    /// <summary>
    /// Check if any cookies are stored.
    /// </summary>
    public bool HasCookies => !_cookies.IsEmpty;
}
