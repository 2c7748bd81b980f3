using System.Threading;

namespace EndpointBridgeClient.Transport.StreamHandlers;

/// <summary>
/// Base class for all stream handlers providing common lifecycle, cancellation, and error handling.
/// </summary>
internal abstract class StreamHandlerBase
{
    protected readonly string _sessionId;
    protected readonly int _localPort;
    protected readonly Action<string> _logError;
    protected readonly Action<string> _logVerbose;
    protected readonly CancellationTokenSource _cts = new();
    protected int _isClosed;

    protected StreamHandlerBase(string sessionId, int localPort,
        Action<string> logError, Action<string> logVerbose)
    {
        _sessionId = sessionId;
        _localPort = localPort;
        _logError = logError;
        _logVerbose = logVerbose;
    }

    /// <summary>
    /// Throws if the session id is shorter than 8 characters.
    /// </summary>
    protected string ShortId => _sessionId[..8];
    public bool IsClosed => _isClosed == 1;

    /// <summary>Start the handler.</summary>
    public abstract Task StartAsync();

    /// <summary>The main read loop.</summary>
    protected abstract Task ReadLoopAsync();

    /// <summary>Called when the handler is being closed. Override to add cleanup.</summary>
    protected abstract void OnClose();

    /// <summary>Close this handler and clean up resources.</summary>
    public virtual void Close()
    {
        // Atomic swap so that Close runs its work once even when the read loop and a caller close
        // at the same moment.
        if (Interlocked.Exchange(ref _isClosed, 1) == 1)
            return;

        try
        {
            // Cancel can throw if the source is already disposed; closing should not fail because
            // of that.
            _cts.Cancel();
        }
        catch { }

        // Runs after cancellation, so subclasses clean up while their read loops are already
        // stopping.
        OnClose();
    }
}
