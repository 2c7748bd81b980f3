/*
 * Polls an HTTP debug-logs endpoint from a background task and prints each newly seen request
 * entry as one colored, column-aligned console line. When polling stops, it fetches and prints a
 * session summary from a sibling stats URL. StartPolling creates the cancellation source and the
 * loop. StopPollingAsync cancels that source, waits for the loop to end, then requests the
 * summary. The loop counts how many entries it has shown and prints only those past that count, so
 * it relies on the server returning the whole list each time, oldest first. The four small classes
 * at the end are the JSON shapes, whose property names are matched case-insensitively.
 */
using EndpointBridgeClient.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace EndpointBridgeClient.Debug
{
    public class WebDebugMonitor
    {
        private readonly HttpClient _http;
        /// <summary>
        /// Created by StartPolling and read by both the loop and StopPollingAsync; while it is
        /// null, StopPollingAsync does nothing.
        /// </summary>
        private CancellationTokenSource? _cancellation;
        /// <summary>
        /// Kept so StopPollingAsync can derive the stats URL from it.
        /// </summary>
        private string? _apiDebugLogsUrl;
        private Task? _polling;

        public WebDebugMonitor(HttpClient http)
        {
            _http = http;
        }

        public void StartPolling(string apiDebugLogsUrl)
        {
            _cancellation = new CancellationTokenSource();
            // Set before the task starts so the URL is in place for StopPollingAsync, which waits
            // for the task and then reads this field.
            _apiDebugLogsUrl = apiDebugLogsUrl;

            // Start background task to poll logs
            _polling = Task.Run(async () =>
            {
                // Local to one loop run; if a fetched list is no longer than this count, nothing
                // prints. For example, with 3 shown and 5 fetched, indices 3 and 4 print and the
                // count becomes 5.
                var lastDisplayedCount = 0;

                while (!_cancellation.Token.IsCancellationRequested)
                {
                    try
                    {
                        // Fetch logs
                        var response = await _http.GetAsync(apiDebugLogsUrl, _cancellation.Token);
                        // A non-success status prints nothing, and the loop retries after the
                        // usual delay.
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            var result = JsonSerializer.Deserialize<DebugLogsResponse>(content, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            if (result?.Logs != null && result.Logs.Count > lastDisplayedCount)
                            {
                                // Display new entries
                                for (int i = lastDisplayedCount; i < result.Logs.Count; i++)
                                {
                                    DisplayLogEntry(result.Logs[i]);
                                }
                                lastDisplayedCount = result.Logs.Count;
                            }
                        }

                        // Cancelling during this delay, or during GetAsync, raises
                        // TaskCanceledException, which is caught below.
                        await Task.Delay(2000, _cancellation.Token); // Poll every 2 seconds
                    }
                    catch (TaskCanceledException)
                    {
                        // Leaves the loop quietly so that awaiting the task completes without an
                        // exception; HttpClient also reports a request timeout this way.
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Stop debug monitoring without disrupting the main connection
                        if (!_cancellation.Token.IsCancellationRequested)
                        {
                            // Any other failure, such as a network error or malformed JSON, is
                            // logged once unless a stop was already requested, and polling does
                            // not resume.
                            ConsoleLogger.WriteError($"Debug polling error: {ex.Message}");
                        }
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Each segment sets its own colour before it is written, and ResetColor at the end
        /// restores the console colours for later output.
        /// </summary>
        private static void DisplayLogEntry(DebugLogEntry log)
        {
            // A timestamp parsed without an offset has Kind Unspecified, which ToLocalTime treats
            // as UTC.
            var localTime = log.Timestamp.ToLocalTime();
            var timeStr = localTime.ToString("HH:mm:ss.fff");
            var statusCode = log.StatusCode;

            // Color based on status code
            var statusColor = GetStatusCodeColor(statusCode);

            var sizeStr = FormatBytes(log.ResponseSize);

            // Format: [HH:mm:ss.fff] GET  200 OK      /path                        ResponseBytes: 1.23 K
            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"[{timeStr}] ");

            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(log.Method.PadRight(5)); // GET/POST aligned

            // A StatusCode of 0, the default when the JSON omits it, takes the placeholder branch.
            if (statusCode > 0)
            {
                Console.ForegroundColor = statusColor;
                // A three-digit code plus a space plus 7 padded characters gives 11 characters,
                // the same width as the placeholder below; a longer text such as NoContent widens
                // the column.
                Console.Write($"{statusCode} {GetStatusText(statusCode),-7}"); // 200 OK     , 404 NotFnd , 500 Error
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.Write("---        "); // For entries without status (like Initialized)
            }

            Console.ForegroundColor = ConsoleColor.Cyan;
            // A path longer than 45 characters keeps its first 42 and adds "...", so a
            // 50-character path still takes 45 columns.
            var path = log.Path.Length > 45 ? log.Path.Substring(0, 42) + "..." : log.Path.PadRight(45);
            Console.Write($" {path}");

            Console.ForegroundColor = ConsoleColor.DarkGray;
            Console.Write($"   ResponseBytes:");

            Console.ForegroundColor = ConsoleColor.Magenta;
            Console.Write($" {sizeStr}");

            Console.ResetColor();
            Console.WriteLine();
        }

        /// <summary>
        /// Codes below 200, including 1xx and negative values, fall to White.
        /// </summary>
        private static ConsoleColor GetStatusCodeColor(int statusCode)
        {
            return statusCode switch
            {
                >= 200 and < 300 => ConsoleColor.Green,      // 2xx Success
                >= 300 and < 400 => ConsoleColor.Yellow,     // 3xx Redirect
                >= 400 and < 500 => ConsoleColor.Red,        // 4xx Client Error
                >= 500 => ConsoleColor.DarkRed,              // 5xx Server Error
                _ => ConsoleColor.White
            };
        }

        /// <summary>
        /// Codes not listed return an empty string, which the caller pads into a blank column.
        /// </summary>
        private static string GetStatusText(int statusCode)
        {
            return statusCode switch
            {
                200 => "OK",
                201 => "Created",
                204 => "NoContent",
                301 => "Moved",
                302 => "Found",
                304 => "NotMod",
                400 => "BadReq",
                401 => "Unauth",
                403 => "Forbid",
                404 => "NotFnd",
                500 => "Error",
                502 => "BadGW",
                503 => "Unavail",
                _ => ""
            };
        }

        /// <summary>
        /// Uses 1024-based thresholds. For example, 1260 bytes gives "1.23 K" and 1048576 gives
        /// "1.00 M". Values below 1024, negatives included, print as raw bytes.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";
            else if (bytes < 1048576)
                return $"{bytes / 1024.0:F2} K";
            else
                return $"{bytes / 1048576.0:F2} M";
        }

        public async Task StopPollingAsync()
        {
            if (_cancellation != null)
            {
                try
                {
                    // Cancelling first ends the poll loop's pending GetAsync or Delay, and waiting
                    // for the loop lets entries it is printing finish, so no further log lines
                    // print under the summary; the summary request itself runs without a token.
                    _cancellation.Cancel();
                    // StartPolling sets _polling together with _cancellation, and the loop catches
                    // its own exceptions, so this await normally completes without throwing.
                    await _polling!;

                    // Fetch and display final stats
                    if (!string.IsNullOrEmpty(_apiDebugLogsUrl))
                    {
                        // If the URL lacks that segment, Replace leaves it unchanged and the logs
                        // URL is requested again; its JSON has no stats property, so Stats stays
                        // null and no summary prints.
                        var statsUrl = _apiDebugLogsUrl.Replace("/Connection/DebugLogs", "/Connection/DebugStats");
                        // Called without the cancelled token, because a cancelled token would make
                        // this request fail at once.
                        var response = await _http.GetAsync(statsUrl);
                        if (response.IsSuccessStatusCode)
                        {
                            var content = await response.Content.ReadAsStringAsync();
                            var result = JsonSerializer.Deserialize<DebugStatsResponse>(content, new JsonSerializerOptions
                            {
                                PropertyNameCaseInsensitive = true
                            });

                            if (result?.Stats != null)
                            {
                                Console.WriteLine();
                                Console.ForegroundColor = ConsoleColor.DarkYellow;
                                Console.Write($"Session Summary: ");
                                Console.ForegroundColor = ConsoleColor.White;
                                Console.Write($"{result.Stats.TotalRequestCount} total");
                                Console.ForegroundColor = ConsoleColor.Green;
                                Console.Write($" | {result.Stats.SuccessCount} success");
                                Console.ForegroundColor = ConsoleColor.Red;
                                Console.Write($" | {result.Stats.ErrorCount} errors");
                                // The "other" segment appears only when its count is above zero.
                                if (result.Stats.OtherCount > 0)
                                {
                                    Console.ForegroundColor = ConsoleColor.DarkGray;
                                    Console.Write($" | {result.Stats.OtherCount} other");
                                }
                                Console.ForegroundColor = ConsoleColor.Magenta;
                                Console.WriteLine($" | {FormatBytes(result.Stats.TotalResponseBytes)} transferred");
                                Console.ResetColor();
                            }
                        }
                    }
                }
                catch
                {
                    // Ignore errors during shutdown
                }
            }
        }
    }

    public class DebugLogsResponse
    {
        /// <summary>
        /// The empty default covers a missing property, but an explicit JSON null sets this to
        /// null, which the loop checks for.
        /// </summary>
        public List<DebugLogEntry> Logs { get; set; } = new();
    }

    public class DebugStatsResponse
    {
        /// <summary>
        /// Null when the response has no stats object; the summary is then skipped.
        /// </summary>
        public DebugStats? Stats { get; set; }
    }

    public class DebugLogEntry
    {
        /// <summary>
        /// Converted to local time before it is printed.
        /// </summary>
        public DateTime Timestamp { get; set; }
        public string ClientIp { get; set; } = "";
        public string Method { get; set; } = "";
        public string Path { get; set; } = "";
        /// <summary>
        /// Stays 0 when the JSON omits it, and the display then shows the placeholder.
        /// </summary>
        public int StatusCode { get; set; }
        public long ResponseSize { get; set; }
    }

    public class DebugStats
    {
        public long TotalResponseBytes { get; set; }
        public int TotalRequestCount { get; set; }
        public int SuccessCount { get; set; }
        public int ErrorCount { get; set; }
        public int OtherCount { get; set; }
    }
}
