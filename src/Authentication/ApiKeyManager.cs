using EndpointBridgeClient.Configuration;
using EndpointBridgeClient.Logging;

namespace EndpointBridgeClient.Authentication;

/// <summary>
/// Finds the API key (argument, stored key, or prompt), checks it with the manager and keeps a
/// good one in the SSH folder for the next run.
/// </summary>
public static class ApiKeyManager
{
    private const string ApiKeyFileName = "apikey";

    /// <summary>
    /// Returns whether the manager accepted the key, and the key that was checked. A refused key
    /// is not kept; an unreachable manager leaves the stored key alone. The log file is written
    /// through ConsoleLogger, which already holds <paramref name="log"/>.
    /// </summary>
    public static async Task<(bool, string)> ValidateAndSetupApiKeyAsync(HttpClient http, CommandLineOptions options, log4net.ILog? log)
    {
        string sshDir = SshKeyManager.GetSshDirectory(options.SshKeyPath);
        string keyPath = Path.Combine(sshDir, ApiKeyFileName);

        string apiKey = options.ApiKey;
        if (string.IsNullOrEmpty(apiKey) && File.Exists(keyPath))
        {
            apiKey = File.ReadAllText(keyPath).Trim();
            ConsoleLogger.WriteVerbose($"Using stored API key from {keyPath}");
        }

        // Same rule as the port prompt: silent and log-only runs never wait on input.
        if (string.IsNullOrEmpty(apiKey) && options.Verbosity != LogLevel.Silent && options.Output != OutputType.Log)
        {
            Console.Write("\nEnter API Key: ");
            apiKey = Console.ReadLine()?.Trim() ?? "";
        }

        if (string.IsNullOrEmpty(apiKey))
        {
            ConsoleLogger.WriteError("No API key given. Use -ApiKey <key>.");
            return (false, "");
        }

        string managerUrl = options.ManagerUrl;
        if (!managerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !managerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            managerUrl = "https://" + managerUrl;
        }

        try
        {
            ConsoleLogger.WriteInfo("Validating API key with Manager...");
            var request = new HttpRequestMessage(HttpMethod.Get, $"{managerUrl.TrimEnd('/')}/Client/Validate");
            request.Headers.Add("X-API-Key", apiKey);
            using var response = await http.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                ConsoleLogger.WriteError($"API key rejected by Manager ({(int)response.StatusCode} {response.ReasonPhrase})");
                if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    DeleteApiKey(sshDir);
                return (false, apiKey);
            }
        }
        catch (Exception ex)
        {
            ConsoleLogger.WriteError($"Failed to reach Manager for API key check: {ex.Message}");
            return (false, apiKey);
        }

        ConsoleLogger.WriteSuccess("API key validated");
        try
        {
            Directory.CreateDirectory(sshDir);
            File.WriteAllText(keyPath, apiKey);
        }
        catch (Exception ex)
        {
            // Not fatal: the key only has to be given again next time.
            ConsoleLogger.WriteWarning($"Could not store API key: {ex.Message}");
        }
        return (true, apiKey);
    }

    /// <summary>
    /// Removes the stored key, so the next run asks for a new one.
    /// </summary>
    public static void DeleteApiKey(string sshDir)
    {
        string keyPath = Path.Combine(sshDir, ApiKeyFileName);
        if (File.Exists(keyPath))
        {
            File.Delete(keyPath);
            ConsoleLogger.WriteWarning($"Stored API key deleted: {keyPath}");
        }
    }
}
