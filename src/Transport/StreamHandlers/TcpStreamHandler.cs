using System.Buffers;
using System.Net.Sockets;
using EndpointBridgeClient.Logging;

namespace EndpointBridgeClient.Transport.StreamHandlers;

/// <summary>
/// Handles TCP streams over SignalR.
/// Bridges data between a SignalR session and a local TCP service.
/// </summary>
internal class TcpStreamHandler : StreamHandlerBase
{
    /// <summary>
    /// Callback args are stream id, payload, end-of-stream flag; an empty payload with true signals
    /// end of stream.
    /// </summary>
    private readonly Func<string, byte[], bool, Task> _sendData;
    private TcpClient? _client;
    private NetworkStream? _stream;

    // Serializes writes to local service
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    // Track connection state - don't send data until connected
    private int _isConnected;
    /// <summary>
    /// Holds server data that arrives before the local connection is up; drained by
    /// FlushPendingDataAsync in arrival order until it stays empty.
    /// </summary>
    private readonly Queue<(byte[] data, bool isEnd)> _pendingData = new();

    public TcpStreamHandler(
        string streamId,
        int localPort,
        Func<string, byte[], bool, Task> sendData,
        Action<string>? logError = null,
        Action<string>? logVerbose = null)
        : base(streamId, localPort, logError, logVerbose)
    {
        _sendData = sendData;
    }

    /// <summary>
    /// Connect to local service and start the bridge.
    /// </summary>
    public override async Task StartAsync()
    {
        // A stream closed before start never opens a local connection.
        if (IsClosed)
        {
            return;
        }

        try
        {
            _logVerbose?.Invoke($"[TCP:{ShortId}] Connecting to local port {_localPort}...");

            _client = new TcpClient();
            await _client.ConnectAsync("127.0.0.1", _localPort);

            _logVerbose?.Invoke($"[TCP:{ShortId}] Connected to local port {_localPort}");

            // Close can run while ConnectAsync is pending; this drops the just-opened socket
            // instead of bridging a closed stream.
            if (IsClosed)
            {
                _client?.Close();
                return;
            }

            // Configure for low latency
            _client.NoDelay = true;
            // Keepalive probes after 30 s idle, every 5 s, 3 retries, so a dead local peer is
            // noticed in about 45 s.
            _client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5);
            _client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);

            _stream = _client.GetStream();

            // The flush sets the flag once the queue is empty, so WriteData calls queue until then
            // and none overtakes buffered data.
            await FlushPendingDataAsync();

            _logVerbose?.Invoke($"[TCP:{ShortId}] Starting read loop from local service");

            // Start reading from local service (async, don't block StartAsync)
            _ = ReadLoopAsync();
        }
        catch (Exception ex)
        {
            // Only a stream that was not deliberately closed reports the failure and sends end of
            // stream to the server.
            if (!IsClosed)
            {
                _logError?.Invoke($"Failed to connect to local port {_localPort}: {ex.Message}");

                // Send EOS if we can
                try
                {
                    await _sendData(_sessionId, Array.Empty<byte>(), true);
                }
                catch { }
            }

            Close();
        }
    }

    /// <summary>
    /// Read from local service and send to server via SignalR.
    /// </summary>
    protected override async Task ReadLoopAsync()
    {
        var pool = ArrayPool<byte>.Shared;
        // The rented array may be larger than requested, so reads are capped at 16384 bytes.
        byte[] buffer = pool.Rent(16384);

        try
        {
            while (!IsClosed && !_cts.Token.IsCancellationRequested && _stream != null)
            {
                int bytesRead = await _stream.ReadAsync(buffer.AsMemory(0, 16384), _cts.Token);

                // Zero bytes means the local side shut down; end of stream is forwarded once and
                // the loop ends.
                if (bytesRead == 0)
                {
                    // Local service closed connection
                    _logVerbose?.Invoke($"[TCP:{ShortId}] Local service closed connection (0 bytes read)");

                    if (!IsClosed)
                    {
                        // Local service closed, send EOS
                        await _sendData(_sessionId, [], true);
                    }
                    break;
                }

                _logVerbose?.Invoke($"[TCP:{ShortId}] Read {bytesRead} bytes from local service, sending to server");

                if (!IsClosed)
                {
                    // A fresh copy is sent because the pooled buffer is reused by the next
                    // read and returned in finally.
                    byte[] data = new byte[bytesRead];
                    Array.Copy(buffer, data, bytesRead);

                    // Send to server via SignalR
                    await _sendData(_sessionId, data, false);

                    _logVerbose?.Invoke($"[TCP:{ShortId}] Sent {bytesRead} bytes to server via SignalR");
                }
            }
        }
        catch (Exception ex)
        {
            if (!IsClosed && !_cts.Token.IsCancellationRequested)
            {
                _logError?.Invoke($"TCP read error: {ex.Message}");
            }
        }
        finally
        {
            pool.Return(buffer);
            // Any exit from the loop, normal or error, closes the whole stream.
            Close();
        }
    }

    /// <summary>
    /// Write data from SignalR session to local service.
    /// </summary>
    public void WriteData(byte[] data, bool isEndOfStream)
    {
        if (IsClosed)
        {
            return;
        }

        // If we're not connected yet, buffer the data; the flag is read under the lock that the
        // flush sets it under, so nothing is queued after the flush has finished.
        lock (_pendingData)
        {
            if (_isConnected == 0)
            {
                _logVerbose?.Invoke($"[TCP:{ShortId}] Not connected yet, buffering {data.Length} bytes (isEnd={isEndOfStream})");
                _pendingData.Enqueue((data, isEndOfStream));
                return;
            }
        }

        // Handle connection close
        if (isEndOfStream)
        {
            _logVerbose?.Invoke($"[TCP:{ShortId}] Received end-of-stream from server, closing");
            // Closes behind the write lock, so writes already waiting for it reach the local
            // service first.
            _ = _writeLock.WaitAsync().ContinueWith(_ => { Close(); _writeLock.Release(); });
            return;
        }

        _logVerbose?.Invoke($"[TCP:{ShortId}] Received {data.Length} bytes from server, writing to local service");

        // Fire and forget write
        _ = WriteDataAsync(data);
    }

    private async Task WriteDataAsync(byte[] data)
    {
        if (IsClosed)
        {
            return;
        }

        // Only one write runs at a time so chunks from different calls do not interleave on the
        // stream.
        await _writeLock.WaitAsync();
        try
        {
            if (!IsClosed && _stream != null && _stream.CanWrite)
            {
                await _stream.WriteAsync(data);
                await _stream.FlushAsync();
                _logVerbose?.Invoke($"[TCP:{ShortId}] Wrote {data.Length} bytes to local service successfully");
            }
        }
        catch (Exception ex)
        {
            if (!IsClosed)
            {
                _logError?.Invoke($"TCP write error: {ex.Message}");
            }
            // A failed write tears down the stream rather than leaving it half-written.
            Close();
        }
        finally
        {
            _writeLock.Release();
        }
    }

    private async Task FlushPendingDataAsync()
    {
        List<(byte[] data, bool isEnd)> pending;
        lock (_pendingData)
        {
            if (_pendingData.Count == 0)
            {
                // WriteData writes directly from here on, after all buffered data.
                Interlocked.Exchange(ref _isConnected, 1);
                return;
            }

            // Copied under the lock and written outside it, so WriteData is not blocked while
            // awaiting writes.
            pending = _pendingData.ToList();

            _pendingData.Clear();
        }

        _logVerbose?.Invoke($"[TCP:{ShortId}] Flushing {pending.Count} buffered packets");

        foreach (var (data, isEnd) in pending)
        {
            if (IsClosed)
            {
                break;
            }

            // A buffered end of stream closes the stream and discards anything queued after it.
            if (isEnd)
            {
                _logVerbose?.Invoke($"[TCP:{ShortId}] Processing buffered end-of-stream, closing");
                Close();
                return;
            }

            // Empty payloads are skipped; an empty non-end packet has nothing to write.
            if (data.Length > 0)
            {
                await WriteDataAsync(data);
            }
        }

        // Data queued while these were written is drained by the next pass.
        await FlushPendingDataAsync();
    }

    /// <summary>
    /// Stream and client are closed separately and errors ignored so one failure does not skip the
    /// other.
    /// </summary>
    protected override void OnClose()
    {
        try { _stream?.Close(); } catch { }
        try { _client?.Close(); } catch { }
    }
}
