using System.Diagnostics;
using EndpointBridgeClient.Logging;

namespace EndpointBridgeClient.Authentication;

/// <summary>
/// Locates the client's SSH folder and key pair, and makes the pair with the system ssh-keygen
/// when it is missing.
/// </summary>
public static class SshKeyManager
{
    private const string PrivateKeyFileName = "endpoint_bridge_ed25519";

    /// <summary>
    /// -SshKeyPath when given; else the client's own folder in the user's home, the same one the
    /// settings-file search uses.
    /// </summary>
    public static string GetSshDirectory(string? sshKeyPath)
    {
        if (!string.IsNullOrEmpty(sshKeyPath))
            return sshKeyPath;

        var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return Path.Combine(userHome, ".endpoint-bridge");
    }

    public static string GetPrivateKeyPath(string sshDir) => Path.Combine(sshDir, PrivateKeyFileName);

    /// <summary>
    /// ssh-keygen writes the public half beside the private key with ".pub" appended.
    /// </summary>
    public static string GetPublicKeyPath(string sshDir) => GetPrivateKeyPath(sshDir) + ".pub";

    /// <summary>
    /// Creates the folder and, where either half is missing, a new pair without a passphrase.
    /// A failure ends the run with exit code 1 before the manager is contacted.
    /// </summary>
    public static void EnsureKeysExist(string sshDir, string privateKeyPath, string publicKeyPath)
    {
        try
        {
            Directory.CreateDirectory(sshDir);
            if (File.Exists(privateKeyPath) && File.Exists(publicKeyPath))
            {
                ConsoleLogger.WriteVerbose($"Using SSH key: {privateKeyPath}");
                return;
            }

            // ssh-keygen asks before overwriting, so a lone half is removed first.
            File.Delete(privateKeyPath);
            File.Delete(publicKeyPath);

            ConsoleLogger.WriteInfo($"Generating SSH key pair in {sshDir}...");
            var startInfo = new ProcessStartInfo("ssh-keygen")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var arg in new[] { "-q", "-t", "ed25519", "-N", "", "-C", "endpoint-bridge-client", "-f", privateKeyPath })
                startInfo.ArgumentList.Add(arg);

            using var process = Process.Start(startInfo)!;
            var error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"ssh-keygen exited with code {process.ExitCode}: {error.Trim()}");

            ConsoleLogger.WriteSuccess("SSH key pair created");
        }
        catch (Exception ex)
        {
            ConsoleLogger.WriteError($"Failed to prepare SSH keys in '{sshDir}': {ex.Message}");
            Environment.Exit(1);
        }
    }
}
