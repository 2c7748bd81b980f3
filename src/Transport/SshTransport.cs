/*
 * Opens a reverse SSH tunnel in two steps: ConnectAsync posts a tunnel request that carries the
 * client's public key, and StartSshAsync then launches ssh against the connection string the
 * bridge returns. ConnectAsync must run first, because it stores the config that SshDirectory,
 * StartSshAsync and DisconnectAsync read. The tunnel counts as up only after ssh prints its
 * forward-success debug line, which _forwardEstablished records. StopSsh sets _stopping before it
 * kills the process, so the Exited handler of a killed ssh raises no OnDisconnected.
 * DisconnectAsync also frees the tunnel on the bridge, while CleanupAsync only ends the local
 * process.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Authentication;
using EndpointBridgeClient.Models;

namespace EndpointBridgeClient.Transport;

/// <summary>
/// SSH transport: asks the bridge for a tunnel over HTTPS, then runs the system ssh client with a
/// reverse forward from the bridge's assigned port to the local service.
/// </summary>
public class SshTransport : IConnectionTransport
{
    /// <summary>
    /// One static client serves both the create and the close request for every instance.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading of the bridge's
    /// JSON.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new(System.Text.Json.JsonSerializerDefaults.Web);

    private TransportConfig? _config;
    private Process? _sshProcess;
    /// <summary>
    /// Only the stderr handler sets this, on the forward-success line; StopSsh and a later ssh exit
    /// clear it.
    /// </summary>
    private bool _forwardEstablished;
    private bool _stopping;

    /// <summary>
    /// The key pair's folder, which also holds the known-hosts file for the bridge's SSH host.
    /// </summary>
    private string SshDirectory => Path.GetDirectoryName(_config!.SshPrivateKeyPath)!;

    public TransportMode Mode => TransportMode.Ssh;
    /// <summary>
    /// ssh still running without the success line is reported as Connecting by State, not as
    /// connected.
    /// </summary>
    public bool IsConnected => _forwardEstablished && _sshProcess is { HasExited: false };
    public ConnectionState State => IsConnected
        ? ConnectionState.Connected
        : _sshProcess is { HasExited: false } ? ConnectionState.Connecting : ConnectionState.Disconnected;

    // Events
    public event EventHandler<string>? OnDisconnected;

    // Logging delegates
    public Action<string>? LogInfo { get; set; }
    public Action<string>? LogError { get; set; }
    public Action<string>? LogWarning { get; set; }
    public Action<string>? LogSuccess { get; set; }
    public Action<string>? LogVerbose { get; set; }

    public async Task<TunnelResult> ConnectAsync(TransportConfig config, CancellationToken cancellationToken)
    {
        _config = config;
        try
        {
            var request = config.ToTunnelRequest();
            // The public key comes from the same folder as the private key and is trimmed of its
            // trailing newline. A missing file throws here and ends in the general catch as a
            // failed result.
            request.PublicKey = (await File.ReadAllTextAsync(SshKeyManager.GetPublicKeyPath(SshDirectory), cancellationToken)).Trim();

            var createUrl = $"https://{config.ServerUrl}/Connection/Create";
            LogInfo?.Invoke($"Requesting SSH tunnel: {createUrl}");
            var httpRequest = new HttpRequestMessage(HttpMethod.Post, createUrl)
            {
                Content = JsonContent.Create(request, options: JsonOptions)
            };
            httpRequest.Headers.Add("X-API-Key", config.ApiKey);
            using var response = await Http.SendAsync(httpRequest, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The status text is kept, so a refused key reads "Unauthorized" for the
                // orchestrator's authentication handler.
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                return Fail($"Bridge returned {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
            }

            var tunnel = await response.Content.ReadFromJsonAsync<TunnelResponse>(JsonOptions, cancellationToken);
            if (tunnel == null || string.IsNullOrEmpty(tunnel.ConnectionString))
                return Fail("Bridge returned no SSH connection string");

            LogVerbose?.Invoke($"SSH destination {tunnel.ConnectionString}, remote port {tunnel.AssignedPort}");
            // The result is null once the forward is up; otherwise it is ssh's own error text.
            var sshError = await StartSshAsync(tunnel, cancellationToken);
            if (sshError != null)
                return Fail(sshError);

            LogSuccess?.Invoke("SSH tunnel established");
            return new TunnelResult
            {
                Success = true,
                AssignedPort = tunnel.AssignedPort,
                SubDomain = tunnel.SubDomain,
                PublicPort = tunnel.PublicPort,
                TunnelAccessKey = tunnel.TunnelAccessKey,
                TunnelType = Enum.TryParse<TunnelType>(tunnel.TunnelType, true, out var type) ? type : config.TunnelType,
                ExpiresAt = config.ExpiresInHours.HasValue
                    ? DateTime.UtcNow.AddHours(config.ExpiresInHours.Value)
                    : null,
                PathFilteringEnabled = config.PathFilteringEnabled,
                AllowedPaths = config.AllowedPaths,
                DeniedPaths = config.DeniedPaths
            };
        }
        catch (OperationCanceledException)
        {
            // A cancel can come after ssh has started, so the process is killed before the
            // cancellation is passed on to the caller.
            StopSsh();
            throw;
        }
        catch (Exception ex)
        {
            // Any other error, such as a network failure or no ssh executable on the PATH, also
            // stops the process and becomes a failed result instead of an exception.
            StopSsh();
            return Fail(ex.Message);
        }
    }

    private TunnelResult Fail(string message)
    {
        LogError?.Invoke($"SSH tunnel failed: {message}");
        return new TunnelResult { Success = false, ErrorMessage = message };
    }

    /// <summary>
    /// Starts ssh and waits until it reports the remote forward (null) or exits first (its own
    /// error text).
    /// </summary>
    private async Task<string?> StartSshAsync(TunnelResponse tunnel, CancellationToken cancellationToken)
    {
        // ssh is looked up on the PATH. UseShellExecute must be false for the redirections to
        // work. With BatchMode, ssh fails instead of prompting. With ExitOnForwardFailure, ssh
        // exits when the remote port can't be bound, which resolves the wait below with an error.
        // accept-new records the host key on first contact and refuses it if it later changes.
        var startInfo = new ProcessStartInfo("ssh")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        // -v is needed because ssh reports the established forward only as a debug line.
        foreach (var arg in new[]
        {
            "-v", "-N", "-T",
            "-i", _config!.SshPrivateKeyPath,
            "-o", "IdentitiesOnly=yes",
            "-o", "BatchMode=yes",
            "-o", "ExitOnForwardFailure=yes",
            "-o", "ServerAliveInterval=15",
            "-o", "StrictHostKeyChecking=accept-new",
            "-o", $"UserKnownHostsFile={Path.Combine(SshDirectory, "known_hosts")}",
            "-R", $"{tunnel.AssignedPort}:localhost:{_config.LocalPort}",
            tunnel.ConnectionString
        })
        {
            // Each entry goes to ssh as its own argument, so a key path with spaces needs no
            // quoting. For example, AssignedPort 40123 and LocalPort 8080 give "-R
            // 40123:localhost:8080".
            startInfo.ArgumentList.Add(arg);
        }

        // The task resolves once: null on success, error text on an early exit, or cancelled.
        // Continuations run asynchronously, so ConnectAsync does not resume on ssh's event thread.
        var established = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The stderr handler and the Exited handler can run on different threads, so this list is
        // only used under its lock.
        var errors = new List<string>();
        var process = new Process { StartInfo = startInfo, EnableRaisingEvents = true };
        process.ErrorDataReceived += (_, e) =>
        {
            // Null data marks the end of the stream.
            if (e.Data == null) return;
            // Debug lines are dropped, apart from the one that reports the forward. All other
            // stderr lines are logged and kept as error text.
            if (e.Data.StartsWith("debug", StringComparison.Ordinal))
            {
                if (e.Data.Contains("remote forward success"))
                {
                    _forwardEstablished = true;
                    established.TrySetResult(null);
                }
                return;
            }
            LogVerbose?.Invoke($"ssh: {e.Data}");
            lock (errors) errors.Add(e.Data);
        };
        process.Exited += (_, _) =>
        {
            string message;
            // With no stderr lines kept, an exit code of 255 gives "ssh exited with code 255".
            lock (errors) message = errors.Count > 0 ? string.Join(" ", errors) : $"ssh exited with code {process.ExitCode}";
            // TrySetResult succeeds only if the forward was never reported, and then this text
            // becomes ConnectAsync's error. After success it fails, and the exit counts as a lost
            // connection unless StopSsh caused it.
            if (established.TrySetResult(message) || _stopping)
                return;
            // An exit after the forward was up is a lost connection; the orchestrator's retry
            // policy decides what follows.
            _forwardEstablished = false;
            OnDisconnected?.Invoke(this, message);
        };

        // The process is stored before Start so that StopSsh, called from ConnectAsync's catch
        // blocks, can kill it even while the wait below is pending.
        _sshProcess = process;
        process.Start();
        process.BeginErrorReadLine();
        // stdout is redirected but unused; reading it asynchronously keeps its pipe drained.
        process.BeginOutputReadLine();

        // Cancelling makes the await throw TaskCanceledException, which ConnectAsync's catch
        // handles. Disposing the registration detaches the callback once the wait ends.
        using (cancellationToken.Register(() => established.TrySetCanceled(cancellationToken)))
        {
            return await established.Task;
        }
    }

    private void StopSsh()
    {
        _stopping = true;
        _forwardEstablished = false;
        try
        {
            if (_sshProcess is { HasExited: false })
            {
                // Kill ends the ssh process and then waits up to five seconds for it to exit.
                // Errors, such as the process exiting between the check and the kill, are ignored.
                _sshProcess.Kill();
                _sshProcess.WaitForExit(5000);
            }
        }
        catch { }
    }

    /// <summary>
    /// The local process is stopped first. The bridge is then told to close the tunnel; that call
    /// is limited to ten seconds, and its failure is only logged as a warning.
    /// </summary>
    public async Task DisconnectAsync()
    {
        StopSsh();
        if (_config != null)
        {
            try
            {
                // Ends the tunnel on the bridge at once instead of leaving its port assigned.
                var request = new HttpRequestMessage(HttpMethod.Get,
                    $"https://{_config.ServerUrl}/Connection/Close?key={Uri.EscapeDataString(_config.TunnelKey)}");
                request.Headers.Add("X-API-Key", _config.ApiKey);
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                // The response is disposed without looking at its status code.
                using var _ = await Http.SendAsync(request, cts.Token);
            }
            catch (Exception ex)
            {
                LogWarning?.Invoke($"Failed to close tunnel on bridge: {ex.Message}");
            }
        }
        LogSuccess?.Invoke("SSH transport disconnected");
    }

    /// <summary>
    /// Only the local ssh process ends here; the bridge-side tunnel stays, and the next
    /// ConnectAsync asks for a new one.
    /// </summary>
    public Task CleanupAsync()
    {
        StopSsh();
        LogVerbose?.Invoke("SSH process stopped for retry");
        return Task.CompletedTask;
    }
}
