using System.Net;
using System.Net.Sockets;
using EndpointBridgeClient.Logging;

namespace EndpointBridgeClient.Transport.StreamHandlers;

/// <summary>
/// Handles UDP streams over SignalR.
/// For UDP, we send the datagrams directly as binary payloads since it's session-based.
/// </summary>
internal class UdpStreamHandler : StreamHandlerBase
{
    /// <summary>
    /// Callback args are session id and one datagram; each local datagram becomes one response.
    /// </summary>
    private readonly Func<string, byte[], Task> _sendResponse;
    private UdpClient? _client;
    private IPEndPoint? _localEndpoint;

    public UdpStreamHandler(
        string sessionId,
        int localPort,
        Func<string, byte[], Task> sendResponse,
        Action<string>? logError = null,
        Action<string>? logVerbose = null)
        : base(sessionId, localPort, logError, logVerbose)
    {
        _sendResponse = sendResponse;
        // Port 0 lets the OS pick an ephemeral port; replies from the local service come back to
        // this socket, which listens on loopback only.
        _client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)); // Bind to random port
        // Datagrams always go to the loopback address on the configured port.
        _localEndpoint = new IPEndPoint(IPAddress.Loopback, _localPort);
    }

    public override Task StartAsync()
    {
        if (IsClosed)
        {
            return Task.CompletedTask;
        }

        _logVerbose?.Invoke($"[UDP:{ShortId}] UDP client ready for local port {_localPort}");

        // Start receive loop
        _ = ReadLoopAsync();

        return Task.CompletedTask;
    }

    /// <summary>
    /// Receive UDP datagrams from local service and send to server.
    /// </summary>
    protected override async Task ReadLoopAsync()
    {
        try
        {
            // Ends when the handler closes, the token is cancelled, or the client is gone.
            while (!IsClosed && !_cts.Token.IsCancellationRequested && _client != null)
            {
                try
                {
                    var result = await _client.ReceiveAsync(_cts.Token);
                    // Only the local service's datagrams belong to this session.
                    if (!result.RemoteEndPoint.Equals(_localEndpoint))
                    {
                        continue;
                    }

                    _logVerbose?.Invoke($"[UDP:{ShortId}] Received {result.Buffer.Length} bytes from local service");

                    if (!IsClosed)
                    {
                        // Send back to server
                        await _sendResponse(_sessionId, result.Buffer);

                        _logVerbose?.Invoke($"[UDP:{ShortId}] Sent {result.Buffer.Length} bytes response to server");
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.OperationAborted)
                {
                    break;
                }
                catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionReset)
                {
                    // An earlier datagram found no listener on the local port; later replies
                    // still belong to this session, so the loop goes on.
                }
            }
        }
        catch (Exception ex)
        {
            if (!IsClosed && !_cts.Token.IsCancellationRequested)
            {
                _logError?.Invoke($"UDP read error: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Send a UDP datagram to the local service.
    /// </summary>
    public void SendData(byte[] data)
    {
        // Sending after close or before setup is a silent no-op.
        if (IsClosed || _client == null || _localEndpoint == null)
        {
            return;
        }

        // Send errors are logged but leave the handler open; a single lost datagram is acceptable
        // for UDP.
        try
        {
            _logVerbose?.Invoke($"[UDP:{ShortId}] Sending {data.Length} bytes to local service at port {_localPort}");

            // Send datagram to local service
            _client.Send(data, data.Length, _localEndpoint);

            _logVerbose?.Invoke($"[UDP:{ShortId}] Sent {data.Length} bytes to local service");
        }
        catch (Exception ex)
        {
            if (!IsClosed)
            {
                _logError?.Invoke($"UDP send error: {ex.Message}");
            }
        }
    }

    protected override void OnClose()
    {
        try { _client?.Close(); } catch { }
    }
}
