// Stand-in for the bridge service: the public side of HTTP tunnels at https://<name>.localhost.
using System.IO.Compression;
using System.Net;
using System.Net.WebSockets;
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;

namespace BridgeStandIn;

/// <summary>
/// Checks a public request against its tunnel's IP, access-key and path rules, relays it over
/// SignalR or to the SSH forward, and logs it for web debug.
/// </summary>
public static class PublicFront
{
    private static readonly HttpClient SshForward = new(new SocketsHttpHandler { AllowAutoRedirect = false, UseCookies = false });
    private static readonly HashSet<string> HopHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Connection", "Keep-Alive", "Transfer-Encoding", "Upgrade", "Content-Length", "Host"
    };

    public static async Task HandleAsync(HttpContext context, Bridge bridge)
    {
        var tunnel = bridge.FindByHost(context.Request.Host.Host);
        if (tunnel == null)
        {
            await Answer(context, 404, "No tunnel at this host");
            return;
        }

        // <name>.localhost resolves to ::1 as well; on this machine both loopbacks are 127.0.0.1.
        var remote = context.Connection.RemoteIpAddress ?? IPAddress.Loopback;
        var clientIp = IPAddress.IsLoopback(remote) ? IPAddress.Loopback : remote.MapToIPv4();
        var request = tunnel.Request;
        int status;
        long size = 0;
        if (request.IpRestriction is { Enabled: true } ips && !IsAllowed(ips.AllowedIps, ips.DeniedIps, p => IpMatches(clientIp, p)))
            status = await Answer(context, 403, "Your IP address may not use this tunnel");
        else if (tunnel.AccessKey != null && (context.Request.Headers["X-Tunnel-Access-Key"].FirstOrDefault() ?? context.Request.Query["accessKey"].FirstOrDefault()) != tunnel.AccessKey)
            status = await Answer(context, 401, "This tunnel needs its access key (header X-Tunnel-Access-Key or ?accessKey=)");
        else if (request.PathFiltering is { Enabled: true } paths && !IsAllowed(paths.AllowedPaths, paths.DeniedPaths, p => PathMatches(context.Request.Path.Value ?? "/", p)))
            status = await Answer(context, 403, "This path is not exposed");
        else if (context.WebSockets.IsWebSocketRequest && tunnel.Transport == TransportMode.SignalR)
            status = await RelayWebSocketAsync(context, bridge, tunnel);
        else
            (status, size) = await RelayHttpAsync(context, bridge, tunnel);

        if (request.WebDebugEnabled)
        {
            lock (tunnel.Logs)
                tunnel.Logs.Add(new DebugLogEntry(DateTime.UtcNow, clientIp.ToString(), context.Request.Method, context.Request.Path + context.Request.QueryString, status, size));
        }
    }

    /// <summary>A denied match wins; with an allow list, only its matches pass.</summary>
    private static bool IsAllowed(List<string>? allowed, List<string>? denied, Func<string, bool> matches)
    {
        if (denied?.Any(matches) == true) return false;
        return allowed is not { Count: > 0 } || allowed.Any(matches);
    }

    private static bool IpMatches(IPAddress ip, string pattern)
    {
        if (!pattern.Contains('/'))
            return IPAddress.TryParse(pattern, out var single) && single.MapToIPv4().Equals(ip);
        return IPNetwork.TryParse(pattern, out var network) && network.Contains(ip);
    }

    /// <summary>Exact "/a", one more segment "/a/*", any depth below "/a/**".</summary>
    private static bool PathMatches(string path, string pattern)
    {
        path = path.TrimEnd('/');
        if (pattern.EndsWith("/**"))
        {
            var prefix = pattern[..^3];
            return path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase) || path.Equals(prefix, StringComparison.OrdinalIgnoreCase);
        }
        if (pattern.EndsWith("/*"))
        {
            var prefix = pattern[..^2] + "/";
            return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && !path[prefix.Length..].Contains('/') && path.Length > prefix.Length;
        }
        return path.Equals(pattern.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
    }

    private static async Task<int> Answer(HttpContext context, int status, string text)
    {
        context.Response.StatusCode = status;
        await context.Response.WriteAsync(text);
        return status;
    }

    private static async Task<(int, long)> RelayHttpAsync(HttpContext context, Bridge bridge, Tunnel tunnel)
    {
        using var body = new MemoryStream();
        await context.Request.Body.CopyToAsync(body);
        var headers = context.Request.Headers.ToDictionary(h => h.Key, h => h.Value.Select(v => v ?? "").ToArray());

        int status;
        Dictionary<string, string[]> responseHeaders;
        byte[] responseBody;
        if (tunnel.Transport == TransportMode.SignalR)
        {
            var response = await bridge.RelayHttpAsync(tunnel, new HttpRequestData
            {
                RequestId = Guid.NewGuid().ToString(),
                Method = context.Request.Method,
                Path = context.Request.Path.Value ?? "/",
                QueryString = context.Request.QueryString.Value ?? "",
                Headers = headers,
                Body = body.Length > 0 ? body.ToArray() : null,
                ContentType = context.Request.ContentType
            }, context.RequestAborted);
            status = response.StatusCode;
            responseHeaders = response.Headers ?? new();
            responseBody = response.Body ?? [];
            if (response.IsCompressed)
            {
                using var gzip = new GZipStream(new MemoryStream(responseBody), CompressionMode.Decompress);
                using var plain = new MemoryStream();
                await gzip.CopyToAsync(plain);
                responseBody = plain.ToArray();
            }
            if (responseBody.Length == 0 && response.ErrorMessage != null)
                responseBody = System.Text.Encoding.UTF8.GetBytes(response.ErrorMessage);
        }
        else
        {
            // Over SSH the client's reverse forward listens on the assigned port of this machine.
            var forward = new HttpRequestMessage(new HttpMethod(context.Request.Method),
                $"http://127.0.0.1:{tunnel.AssignedPort}{context.Request.Path}{context.Request.QueryString}");
            if (body.Length > 0)
                forward.Content = new ByteArrayContent(body.ToArray());
            foreach (var (name, values) in headers)
            {
                if (HopHeaders.Contains(name)) continue;
                if (!forward.Headers.TryAddWithoutValidation(name, values))
                    forward.Content?.Headers.TryAddWithoutValidation(name, values);
            }
            try
            {
                using var response = await SshForward.SendAsync(forward, context.RequestAborted);
                status = (int)response.StatusCode;
                responseHeaders = response.Headers.Concat(response.Content.Headers).ToDictionary(h => h.Key, h => h.Value.ToArray());
                responseBody = await response.Content.ReadAsByteArrayAsync();
            }
            catch (HttpRequestException ex)
            {
                return (await Answer(context, 502, $"SSH forward unreachable: {ex.Message}"), 0);
            }
        }

        context.Response.StatusCode = status;
        foreach (var (name, values) in responseHeaders)
        {
            if (!HopHeaders.Contains(name))
                context.Response.Headers[name] = values;
        }
        await context.Response.Body.WriteAsync(responseBody);
        return (status, responseBody.Length);
    }

    private static async Task<int> RelayWebSocketAsync(HttpContext context, Bridge bridge, Tunnel tunnel)
    {
        var streamId = Guid.NewGuid().ToString();
        var connected = await bridge.OpenWebSocketAsync(tunnel, new WebSocketOpenData
        {
            StreamId = streamId,
            Path = context.Request.Path.Value ?? "/",
            QueryString = context.Request.QueryString.Value ?? "",
            SubProtocol = context.WebSockets.WebSocketRequestedProtocols.FirstOrDefault(),
            Headers = context.Request.Headers
                .Where(h => !h.Key.StartsWith("Sec-WebSocket", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(h => h.Key, h => h.Value.Select(v => v ?? "").ToArray())
        });
        if (!connected.Success)
            return await Answer(context, 502, $"Local WebSocket failed: {connected.ErrorMessage}");

        using var socket = await context.WebSockets.AcceptWebSocketAsync(connected.SubProtocol);
        bridge.AddWebSocket(streamId, socket);
        var buffer = new byte[16384];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(buffer, context.RequestAborted);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await bridge.SendWebSocketAsync(tunnel, new WebSocketMessageData
                    {
                        StreamId = streamId, IsClose = true,
                        CloseStatus = (int?)received.CloseStatus, CloseDescription = received.CloseStatusDescription
                    });
                    break;
                }
                await bridge.SendWebSocketAsync(tunnel, new WebSocketMessageData
                {
                    StreamId = streamId, Data = buffer[..received.Count],
                    IsText = received.MessageType == WebSocketMessageType.Text, IsEndOfMessage = received.EndOfMessage
                });
            }
            // Completes the close handshake that either side started.
            if (socket.State is WebSocketState.CloseReceived or WebSocketState.CloseSent or WebSocketState.Open)
                await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException) { }
        finally
        {
            bridge.RemoveWebSocket(streamId);
        }
        return 101;
    }
}
