/*
 * Asks the manager service which bridge host this client should use, and falls back to the
 * manager's own host whenever that answer cannot be obtained. GetAssignedBridgeAsync normalizes
 * the manager URL, sends a GET with the API key header, and deserializes the JSON body into
 * BridgeAssignmentResponse. A non-success status, a null or unsuccessful body, or a caught
 * exception each lead to GetFallbackHost instead.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using EndpointBridgeClient.Logging;
using EndpointBridge.Models;
using EndpointBridge.Models.Tunnel;

namespace EndpointBridgeClient.Manager;

/// <summary>
/// Response from Manager containing assigned Bridge information
/// </summary>
public class BridgeAssignmentResponse
{
    /// <summary>
    /// GetAssignedBridgeAsync reads Success, Error and BridgeHost; when Success is false, Error
    /// goes into the warning text.
    /// </summary>
    public bool Success { get; set; }
    public string? BridgeId { get; set; }
    public string? BridgeHost { get; set; }
    public int BridgePort { get; set; }
    public string? BridgeUrl { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Service to communicate with Manager for Bridge assignment
/// </summary>
public class BridgeAssignmentService
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON names such as bridgeHost bind to these
    /// Pascal-case properties.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public BridgeAssignmentService(HttpClient httpClient)
    {
        _httpClient = httpClient;
    }

    /// <summary>
    /// Request Bridge assignment for given client API key.
    /// Manager returns an assigned Bridge host; on any failure the manager host is returned as fallback.
    /// </summary>
    public async Task<string?> GetAssignedBridgeAsync(
        string managerUrl,
        string apiKey,
        TunnelType? tunnelType = null,
        TransportMode? transportMode = null)
    {
        try
        {
            ConsoleLogger.WriteInfo("Requesting Bridge assignment from Manager...");

            // Ensure Manager URL has protocol
            if (!managerUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !managerUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                managerUrl = "https://" + managerUrl;
            }

            // Build assignment URL with optional query parameters
            string assignUrl = $"{managerUrl.TrimEnd('/')}/Client/Assign";

            var queryParams = new System.Collections.Generic.List<string>();
            if (tunnelType.HasValue)
                queryParams.Add($"tunnelType={tunnelType.Value}");
            if (transportMode.HasValue)
                queryParams.Add($"transportMode={transportMode.Value}");

            // The query string is added only when at least one option is set; enum values appear
            // by member name, joined with ampersands.
            if (queryParams.Count > 0)
            {
                assignUrl += "?" + string.Join("&", queryParams);
            }

            // Include API key in header
            var request = new HttpRequestMessage(HttpMethod.Get, assignUrl);
            request.Headers.Add("X-API-Key", apiKey);

            var response = await _httpClient.SendAsync(request);

            if (!response.IsSuccessStatusCode)
            {
                ConsoleLogger.WriteWarning($"Manager returned {response.StatusCode}, using manager URL as fallback");
                return GetFallbackHost(managerUrl);
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            var assignment = System.Text.Json.JsonSerializer.Deserialize<BridgeAssignmentResponse>(responseContent, JsonOptions);

            // A body of the JSON literal null deserializes to null rather than throwing, while
            // malformed JSON is caught below as JsonException.
            if (assignment == null || !assignment.Success)
            {
                ConsoleLogger.WriteWarning($"Manager assignment failed: {assignment?.Error ?? "Unknown error"}, using manager URL as fallback");
                return GetFallbackHost(managerUrl);
            }

            ConsoleLogger.WriteSuccess($"Assigned to Bridge: {assignment.BridgeHost}");
            // A successful response with no host returns null, which the string? signature allows.
            return assignment.BridgeHost;
        }
        catch (HttpRequestException ex)
        {
            ConsoleLogger.WriteWarning($"Failed to connect to Manager: {ex.Message}, using manager URL as fallback");
            return GetFallbackHost(managerUrl);
        }
        catch (System.Text.Json.JsonException ex)
        {
            ConsoleLogger.WriteWarning($"Invalid response from Manager: {ex.Message}, using manager URL as fallback");
            return GetFallbackHost(managerUrl);
        }
        catch (Exception ex)
        {
            ConsoleLogger.WriteWarning($"Error getting Bridge assignment: {ex.Message}, using manager URL as fallback");
            return GetFallbackHost(managerUrl);
        }
    }

    /// <summary>
    /// Extract host from manager URL as fallback
    /// </summary>
    private static string GetFallbackHost(string managerUrl)
    {
        var uri = new Uri(managerUrl);
        return uri.Host;
    }
}
