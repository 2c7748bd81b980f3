// Stand-in for the bridge service: the SSH side, Debian's OpenSSH server on a loopback port.
using System.Diagnostics;

namespace BridgeStandIn;

/// <summary>
/// Runs sshd with its own config, host key and authorized-keys file. Each SSH tunnel adds one
/// key line that allows nothing but a remote forward on its assigned port.
/// </summary>
public class SshServer(IConfiguration configuration, ILogger<SshServer> logger) : IHostedService
{
    private readonly string _dataDirectory = Path.GetFullPath(configuration["StandIn:DataDirectory"] ?? "../.local");
    private readonly object _lock = new();
    private Process? _sshd;

    public int Port { get; private set; }

    private string AuthorizedKeysPath => Path.Combine(_dataDirectory, "authorized_keys");

    public Task StartAsync(CancellationToken cancellationToken)
    {
        var hostKey = Path.Combine(_dataDirectory, "ssh_host_ed25519_key");
        if (!File.Exists("/usr/sbin/sshd") || !File.Exists(hostKey))
        {
            logger.LogWarning("sshd or its host key is missing (run stubs/setup.sh); the SSH transport is off");
            return Task.CompletedTask;
        }

        Port = Bridge.FreeLoopbackPort();
        File.WriteAllText(AuthorizedKeysPath, "");
        var config = Path.Combine(_dataDirectory, "sshd_config");
        File.WriteAllLines(config,
        [
            $"Port {Port}",
            "ListenAddress 127.0.0.1",
            "ListenAddress ::1",
            $"HostKey {hostKey}",
            $"PidFile {Path.Combine(_dataDirectory, "sshd.pid")}",
            $"AuthorizedKeysFile {AuthorizedKeysPath}",
            // The data folder may sit under a group-writable path; the keys file is ours alone.
            "StrictModes no",
            "PasswordAuthentication no",
            "KbdInteractiveAuthentication no",
            "UsePAM no",
            "PermitRootLogin prohibit-password",
            "AllowTcpForwarding remote",
            "GatewayPorts no",
            "X11Forwarding no",
            "PermitTTY no",
            "LogLevel ERROR"
        ]);
        _sshd = Process.Start(new ProcessStartInfo("/usr/sbin/sshd", ["-D", "-e", "-f", config]) { UseShellExecute = false });
        logger.LogInformation("sshd listening on localhost:{Port}", Port);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        try { _sshd?.Kill(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Lets <paramref name="publicKey"/> listen on <paramref name="port"/> only; an earlier line
    /// for the same key is replaced, since sshd applies the first line that matches.
    /// </summary>
    public void Allow(string tunnelKey, string publicKey, int port)
    {
        var keyText = string.Join(' ', publicKey.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2));
        lock (_lock)
        {
            var lines = File.ReadAllLines(AuthorizedKeysPath).Where(l => !l.Contains(keyText)).ToList();
            lines.Add($"restrict,port-forwarding,permitlisten=\"localhost:{port}\" {keyText} tunnel:{tunnelKey}");
            File.WriteAllLines(AuthorizedKeysPath, lines);
        }
    }

    public void Revoke(string tunnelKey)
    {
        lock (_lock)
        {
            if (!File.Exists(AuthorizedKeysPath)) return;
            File.WriteAllLines(AuthorizedKeysPath, File.ReadAllLines(AuthorizedKeysPath).Where(l => !l.EndsWith($" tunnel:{tunnelKey}")));
        }
    }
}
