/*
 * Builds the client's run settings from one of two sources, a JSON config file or the command-line
 * arguments, and never merges the two. Parse first returns a help-only instance if any help flag
 * appears. Otherwise it takes an explicit -Config path, or else the first existing file from the
 * search list, and deserializes it with the shared case-insensitive, camel-case JSON options. Only
 * when no file is loaded does ParseCliArgs walk the arguments. Both routes end in
 * ApplyPostParseLogic, which derives LogEnabled and forces settings that depend on tunnel type,
 * log output and debug mode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EndpointBridgeClient.Configuration
{
    /// <summary>
    /// Command-line options and configuration file support for CLI-only mode
    /// </summary>
    public class CommandLineOptions
    {
        /// <summary>
        /// File name probed in each directory that GetSearchPaths returns; the home-directory entry
        /// places it inside a .endpoint-bridge subfolder.
        /// </summary>
        private const string DefaultConfigFileName = "endpoint-bridge.config";

        /// <summary>
        /// Kept when neither a file nor -Server/-ManagerUrl gives a URL; a config file that omits
        /// managerUrl also keeps it, because deserialization starts from the property initializers.
        /// </summary>
        public string ManagerUrl { get; set; } = "bridge-manager.example";

        /// <summary>
        /// Zero means no port was given yet; ParseCliArgs relies on this to take the first bare
        /// integer argument as the port.
        /// </summary>
        public int LocalPort { get; set; }

        [JsonIgnore]
        public string Server { get; set; } = "";

        public string ApiKey { get; set; } = "";

        public string EndpointFile { get; set; } = null;

        public string SshKeyPath { get; set; } = null;

        /// <summary>
        /// Marked JsonIgnore, so a config file cannot set it; ApplyPostParseLogic derives it from
        /// Output and LogLocation on both routes.
        /// </summary>
        [JsonIgnore]
        public bool LogEnabled { get; set; } = false;

        /// <summary>
        /// Read from JSON as an enum name such as "Tcp"; on the command line only -Tcp or -Udp
        /// change it.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EndpointBridge.Models.Tunnel.TunnelType TunnelType { get; set; } = EndpointBridge.Models.Tunnel.TunnelType.Http;

        public bool WebDebugEnabled { get; set; } = false;

        /// <summary>
        /// ApplyPostParseLogic forces this to SignalR for UDP tunnels, whatever the file or
        /// -Transport said.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter))]
        public EndpointBridge.Models.Tunnel.TransportMode TransportMode { get; set; } = EndpointBridge.Models.Tunnel.TransportMode.Ssh;

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public LogLevel Verbosity { get; set; } = LogLevel.Normal;

        [JsonConverter(typeof(JsonStringEnumConverter))]
        public OutputType Output { get; set; } = OutputType.Console;

        /// <summary>
        /// A non-empty value while Output is still Console upgrades Output to Both in
        /// ApplyPostParseLogic.
        /// </summary>
        public string LogLocation { get; set; } = null;

        /// <summary>
        /// Created up front so the -RetryPolicy, -RetryCount and -RetryInterval branches can write
        /// into it directly; a file that supplies retryPolicy replaces the whole object, and
        /// members it omits keep RetryPolicyConfig's defaults.
        /// </summary>
        public RetryPolicyConfig RetryPolicy { get; set; } = new RetryPolicyConfig();

        /// <summary>
        /// On by default; -NoCompression is the only command-line switch that changes it.
        /// </summary>
        public bool EnableCompression { get; set; } = true;

        /// <summary>
        /// Set only by Parse's help scan, which returns an otherwise default instance without
        /// reading any file.
        /// </summary>
        [JsonIgnore]
        public bool ShowHelp { get; set; } = false;

        [JsonIgnore]
        public string ConfigFile { get; set; } = null;

        /// <summary>
        /// Parse sets this to the path of the file it loaded; it stays null when the options came
        /// from the command line, so the two routes can be told apart.
        /// </summary>
        [JsonIgnore]
        public string LoadedConfigPath { get; set; } = null;

        /// <summary>
        /// Tunnel expiration time in hours (null or 0 = never expires)
        /// </summary>
        public double? ExpiresInHours { get; set; } = null;

        /// <summary>
        /// Enable expiration warning (5 minutes before expiry)
        /// </summary>
        public bool WarnBeforeExpiry { get; set; } = false;

        /// <summary>
        /// Custom subdomain name (HTTP mode only)
        /// </summary>
        public string Subdomain { get; set; } = null;

        /// <summary>
        /// Whitelist of allowed IPs/CIDRs for tunnel access
        /// </summary>
        public List<string> AllowedIps { get; set; } = null;

        /// <summary>
        /// Blacklist of denied IPs/CIDRs for tunnel access
        /// </summary>
        public List<string> DeniedIps { get; set; } = null;

        /// <summary>
        /// Enable IP restriction (auto-enabled when AllowedIps or DeniedIps specified)
        /// </summary>
        public bool IpRestrictionEnabled { get; set; } = false;

        /// <summary>
        /// Enable tunnel access key protection (user must enter key to access tunnel)
        /// </summary>
        public bool EnableTunnelAccessKey { get; set; } = false;

        /// <summary>
        /// Whitelist of allowed URL path patterns (e.g., "/api/webhook/**")
        /// </summary>
        public List<string> AllowedPaths { get; set; } = null;

        /// <summary>
        /// Blacklist of denied URL path patterns (e.g., "/admin/**")
        /// </summary>
        public List<string> DeniedPaths { get; set; } = null;

        /// <summary>
        /// Enable path filtering (auto-enabled when AllowedPaths or DeniedPaths specified)
        /// </summary>
        public bool PathFilteringEnabled { get; set; } = false;

        /// <summary>
        /// Show timestamps in console output
        /// </summary>
        public bool ShowTimestamps { get; set; } = false;

        /// <summary>
        /// Enable debug mode (shortcut for verbose logging with timestamps)
        /// </summary>
        [JsonIgnore]
        public bool DebugMode { get; set; } = false;

        /// <summary>
        /// Find the config file by searching in default locations
        /// </summary>
        private static string FindConfigFile()
        {
            // Probes in GetSearchPaths order and stops at the first existing file, so a file in
            // the working directory hides one beside the executable or in the user's home folder.
            foreach (var searchPath in GetSearchPaths())
            {
                if (File.Exists(searchPath))
                {
                    return searchPath;
                }
            }
            // Null makes Parse fall back to command-line parsing.
            return null;
        }

        /// <summary>
        /// Get list of paths to search for config file
        /// </summary>
        private static IEnumerable<string> GetSearchPaths()
        {
            // 1. Current working directory
            yield return Path.Combine(Directory.GetCurrentDirectory(), DefaultConfigFileName);

            // 2. Executable directory
            yield return Path.Combine(AppContext.BaseDirectory, DefaultConfigFileName);

            // 3. User home directory
            var userHome = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // With the profile folder as the base this gives
            // ~/.endpoint-bridge/endpoint-bridge.config.
            yield return Path.Combine(userHome, ".endpoint-bridge", DefaultConfigFileName);
        }

        /// <summary>
        /// Load options from config file
        /// </summary>
        private static CommandLineOptions LoadConfigFile(string configPath)
        {
            // Wraps read and JSON failures in an InvalidOperationException that carries the path,
            // so Parse's caller sees one exception type for both; other exception types, such as
            // access denials, pass through unwrapped.
            try
            {
                var json = File.ReadAllText(configPath);
                // Returns null when the file holds the JSON literal null, and Parse then falls
                // back to command-line parsing. Names match case-insensitively, so "LocalPort" and
                // "localPort" both bind.
                return JsonSerializer.Deserialize<CommandLineOptions>(json, JsonOptions);
            }
            catch (JsonException ex)
            {
                throw new InvalidOperationException($"Invalid JSON in config file '{configPath}': {ex.Message}", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidOperationException($"Could not read config file '{configPath}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// JSON serializer options
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault
        };

        /// <summary>
        /// Parse command line arguments or config file
        /// </summary>
        public static CommandLineOptions Parse(string[] args)
        {
            // Check for help first
            foreach (var arg in args)
            {
                // Checked first and against every argument, values included, so "-ApiKey -h" also
                // shows help; no config file is read in that case.
                if (arg.Equals("-Help", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--Help", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("-h", StringComparison.OrdinalIgnoreCase))
                {
                    return new CommandLineOptions { ShowHelp = true };
                }
            }

            // Check for explicit config file path
            string specifiedConfigPath = null;
            // Only the first -Config that has a following value is taken; a trailing -Config with
            // nothing after it is skipped, and auto-discovery runs instead.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("-Config", StringComparison.OrdinalIgnoreCase) ||
                    args[i].Equals("--Config", StringComparison.OrdinalIgnoreCase))
                {
                    if (i + 1 < args.Length)
                    {
                        specifiedConfigPath = args[++i];
                        break;
                    }
                }
            }

            // Try to find config file
            string configPath = specifiedConfigPath ?? FindConfigFile();

            // An explicit path that does not exist is not replaced by discovery, because ?? falls
            // back only on null; the run then uses the command-line arguments alone.
            if (!string.IsNullOrEmpty(configPath) && File.Exists(configPath))
            {
                // Once a file loads, every other command-line argument is ignored; exceptions from
                // LoadConfigFile propagate out of Parse.
                var fileOptions = LoadConfigFile(configPath);
                if (fileOptions != null)
                {
                    fileOptions.LoadedConfigPath = configPath;
                    // Apply post-parse logic
                    ApplyPostParseLogic(fileOptions);
                    return fileOptions;
                }
            }

            // Fall back to command line parsing
            return ParseCliArgs(args);
        }

        /// <summary>
        /// Parse command line arguments
        /// </summary>
        private static CommandLineOptions ParseCliArgs(string[] args)
        {
            // Starts from the property initializers, so any option not given keeps its default,
            // for example the Http tunnel type and the Ssh transport.
            var options = new CommandLineOptions();

            // Flags match case-insensitively in single- or double-dash form, and repeated options
            // overwrite earlier values. Value-taking flags need a following argument (i + 1 <
            // args.Length) and consume it with ++i; without one, the flag falls through the whole
            // chain and, not being an integer, is ignored like any unknown argument.
            for (int i = 0; i < args.Length; i++)
            {
                var arg = args[i];

                if (arg.Equals("-WebDebug", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--WebDebug", StringComparison.OrdinalIgnoreCase))
                {
                    options.WebDebugEnabled = true;
                }
                else if (arg.Equals("-Tcp", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--Tcp", StringComparison.OrdinalIgnoreCase))
                {
                    // -Tcp and -Udp write the same property, so whichever appears last wins.
                    options.TunnelType = EndpointBridge.Models.Tunnel.TunnelType.Tcp;
                }
                else if (arg.Equals("-Udp", StringComparison.OrdinalIgnoreCase) ||
                    arg.Equals("--Udp", StringComparison.OrdinalIgnoreCase))
                {
                    options.TunnelType = EndpointBridge.Models.Tunnel.TunnelType.Udp;
                }
                else if ((arg.Equals("-LocalPort", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--LocalPort", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // A non-numeric value is still consumed by ++i but leaves LocalPort at 0; for
                    // example "-LocalPort abc 5000" ends with 5000, taken by the positional
                    // branch.
                    if (int.TryParse(args[++i], out int port))
                    {
                        options.LocalPort = port;
                    }
                }
                else if ((arg.Equals("-Server", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Server", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("-ManagerUrl", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--ManagerUrl", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // "-Server" and "-ManagerUrl" fill ManagerUrl, not the Server property.
                    options.ManagerUrl = args[++i];
                }
                else if ((arg.Equals("-ApiKey", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--ApiKey", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.ApiKey = args[++i];
                }
                else if ((arg.Equals("-EndpointFile", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--EndpointFile", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.EndpointFile = args[++i];
                }
                else if ((arg.Equals("-LogLevel", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--LogLevel", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Throws ArgumentException for an unknown level, and the exception propagates
                    // out of Parse. A -Debug anywhere in the arguments later overrides the chosen
                    // level.
                    options.Verbosity = ParseVerbosity(args[++i]);
                }
                else if ((arg.Equals("-Output", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Output", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Throws ArgumentException for an unknown type; ApplyPostParseLogic may still
                    // change Output when LogLocation is set.
                    options.Output = ParseOutputType(args[++i]);
                }
                else if ((arg.Equals("-LogLocation", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--LogLocation", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.LogLocation = args[++i];
                }
                else if ((arg.Equals("-SshKeyPath", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--SshKeyPath", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.SshKeyPath = args[++i];
                }
                else if ((arg.Equals("-Transport", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Transport", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // TransportFactory.ParseMode interprets the mode text; for UDP tunnels the
                    // result is overwritten with SignalR after the loop.
                    options.TransportMode = EndpointBridgeClient.Transport.TransportFactory.ParseMode(args[++i]);
                }
                else if ((arg.Equals("-RetryPolicy", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--RetryPolicy", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Accepts the aliases in RetryPolicyConfig.ParsePolicyType and throws
                    // ArgumentException on anything else.
                    options.RetryPolicy.PolicyType = RetryPolicyConfig.ParsePolicyType(args[++i]);
                }
                else if ((arg.Equals("-RetryCount", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--RetryCount", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // A non-numeric count is consumed and ignored, keeping the default of 3; the
                    // count is stored whatever the policy type.
                    if (int.TryParse(args[++i], out int count))
                    {
                        options.RetryPolicy.RetryCount = count;
                    }
                }
                else if ((arg.Equals("-RetryInterval", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--RetryInterval", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    if (int.TryParse(args[++i], out int intervalSeconds))
                    {
                        // Whole seconds only: "45" gives a 45-second interval, while "1.5" fails
                        // int.TryParse and the 30-second default stays.
                        options.RetryPolicy.RetryInterval = TimeSpan.FromSeconds(intervalSeconds);
                    }
                }
                else if ((arg.Equals("-ExpiresIn", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--ExpiresIn", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Zero, negative or non-numeric hours are consumed but leave ExpiresInHours
                    // null, meaning no expiry; "-ExpiresIn 2" stores 2.0.
                    if (double.TryParse(args[++i], out double hours) && hours > 0)
                    {
                        options.ExpiresInHours = hours;
                    }
                }
                else if (arg.Equals("-WarnBeforeExpiry", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--WarnBeforeExpiry", StringComparison.OrdinalIgnoreCase))
                {
                    options.WarnBeforeExpiry = true;
                }
                else if ((arg.Equals("-Subdomain", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Subdomain", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.Subdomain = args[++i];
                }
                else if ((arg.Equals("-AllowedIps", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--AllowedIps", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // A value of "a, b,,c" becomes [a, b, c]. Only a non-empty result turns
                    // IpRestrictionEnabled on, and nothing here turns it off again, so a later
                    // empty list leaves an earlier true in place.
                    options.AllowedIps = ParseIpList(args[++i]);
                    if (options.AllowedIps?.Count > 0)
                    {
                        options.IpRestrictionEnabled = true;
                    }
                }
                else if ((arg.Equals("-DeniedIps", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--DeniedIps", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Same rules as -AllowedIps; the two lists are kept separately, and either one
                    // switches restriction on.
                    options.DeniedIps = ParseIpList(args[++i]);
                    if (options.DeniedIps?.Count > 0)
                    {
                        options.IpRestrictionEnabled = true;
                    }
                }
                else if (arg.Equals("-IpRestriction", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--IpRestriction", StringComparison.OrdinalIgnoreCase))
                {
                    options.IpRestrictionEnabled = true;
                }
                else if (arg.Equals("-EnableTunnelAccessKey", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--EnableTunnelAccessKey", StringComparison.OrdinalIgnoreCase))
                {
                    // Cleared again after the loop for TCP and UDP tunnels.
                    options.EnableTunnelAccessKey = true;
                }
                else if ((arg.Equals("-AllowedPaths", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--AllowedPaths", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    options.AllowedPaths = ParsePathList(args[++i]);
                    if (options.AllowedPaths?.Count > 0)
                    {
                        options.PathFilteringEnabled = true;
                    }
                }
                else if ((arg.Equals("-DeniedPaths", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--DeniedPaths", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // As with -AllowedPaths, a non-empty list switches filtering on.
                    options.DeniedPaths = ParsePathList(args[++i]);
                    if (options.DeniedPaths?.Count > 0)
                    {
                        options.PathFilteringEnabled = true;
                    }
                }
                else if (arg.Equals("-PathFiltering", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--PathFiltering", StringComparison.OrdinalIgnoreCase))
                {
                    options.PathFilteringEnabled = true;
                }
                else if (arg.Equals("-ShowTimestamps", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--ShowTimestamps", StringComparison.OrdinalIgnoreCase))
                {
                    options.ShowTimestamps = true;
                }
                else if (arg.Equals("-Debug", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Debug", StringComparison.OrdinalIgnoreCase))
                {
                    // Only recorded here; its effects on Verbosity and ShowTimestamps are applied
                    // after the loop, so they win over -LogLevel wherever that appears.
                    options.DebugMode = true;
                }
                else if (arg.Equals("-NoCompression", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--NoCompression", StringComparison.OrdinalIgnoreCase))
                {
                    options.EnableCompression = false;
                }
                else if ((arg.Equals("-Config", StringComparison.OrdinalIgnoreCase) ||
                         arg.Equals("--Config", StringComparison.OrdinalIgnoreCase)) &&
                         i + 1 < args.Length)
                {
                    // Skip the config path value (already handled in Parse)
                    i++;
                }
                else if (options.LocalPort == 0 && int.TryParse(arg, out int portNum))
                {
                    // First positional argument can be port
                    options.LocalPort = portNum;
                }
            }

            // Apply post-parse logic
            ApplyPostParseLogic(options);

            return options;
        }

        /// <summary>
        /// Apply logic that applies after parsing - extracted to work with both config file and CLI parsing
        /// </summary>
        private static void ApplyPostParseLogic(CommandLineOptions options)
        {
            // TCP tunnels drop the HTTP-only features even when requested, so -Tcp -WebDebug
            // -EnableTunnelAccessKey ends with both off; the path lists are left as parsed.
            if (options.TunnelType == EndpointBridge.Models.Tunnel.TunnelType.Tcp)
            {
                options.WebDebugEnabled = false;  // WebDebug only applies to HTTP mode
                // TCP mode doesn't support tunnel access key or path filtering
                options.EnableTunnelAccessKey = false;
                options.PathFilteringEnabled = false;
            }

            // UDP also forces the transport, so -Udp -Transport ssh ends as SignalR.
            if (options.TunnelType == EndpointBridge.Models.Tunnel.TunnelType.Udp)
            {
                options.TransportMode = EndpointBridge.Models.Tunnel.TransportMode.SignalR;  // UDP requires SignalR (SSH not supported)
                options.WebDebugEnabled = false;  // WebDebug only applies to HTTP mode
                // UDP mode doesn't support tunnel access key or path filtering
                options.EnableTunnelAccessKey = false;
                options.PathFilteringEnabled = false;
            }

            // Apply log output defaults
            if (options.Output == OutputType.Log || options.Output == OutputType.Both)
            {
                // Because files cannot set LogEnabled, this block and the one below are the only
                // places it becomes true.
                options.LogEnabled = true;
            }

            // An explicit log path implies file logging: with the default Console output,
            // "-LogLocation x.log" switches Output to Both, while an explicit Output of Log stays
            // Log.
            if (!string.IsNullOrEmpty(options.LogLocation) && options.Output == OutputType.Console)
            {
                options.Output = OutputType.Both;
                options.LogEnabled = true;
            }

            // Apply DebugMode - enables verbose logging with timestamps
            if (options.DebugMode)
            {
                options.Verbosity = LogLevel.Verbose;
                options.ShowTimestamps = true;
            }
        }

        /// <summary>
        /// Parse verbosity level from string
        /// </summary>
        private static LogLevel ParseVerbosity(string value)
        {
            // Matching is case-insensitive because the input is lowercased first; any other text
            // throws ArgumentException listing the four names.
            return value.ToLower() switch
            {
                "silent" => LogLevel.Silent,
                "normal" => LogLevel.Normal,
                "detailed" => LogLevel.Detailed,
                "verbose" => LogLevel.Verbose,
                _ => throw new ArgumentException($"Invalid log level '{value}'. Valid options: silent, normal, detailed, verbose")
            };
        }

        /// <summary>
        /// Parse output type from string
        /// </summary>
        private static OutputType ParseOutputType(string value)
        {
            // Same pattern as ParseVerbosity: a lowercased match on console, log or both, and an
            // ArgumentException otherwise.
            return value.ToLower() switch
            {
                "console" => OutputType.Console,
                "log" => OutputType.Log,
                "both" => OutputType.Both,
                _ => throw new ArgumentException($"Invalid output type '{value}'. Valid options: console, log, both")
            };
        }

        /// <summary>
        /// Parse comma-separated IP list into list of strings
        /// </summary>
        private static List<string> ParseIpList(string value)
        {
            // Null, empty or whitespace-only input yields null rather than an empty list, so the
            // caller's Count check leaves restriction off.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            // RemoveEmptyEntries drops the pieces between adjacent commas, and the Where after
            // Trim drops whitespace-only pieces such as the middle one in "a, ,b"; entries are not
            // checked as IPs or CIDRs here.
            return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(ip => ip.Trim())
                .Where(ip => !string.IsNullOrEmpty(ip))
                .ToList();
        }

        /// <summary>
        /// Parse comma-separated path pattern list into list of strings
        /// </summary>
        private static List<string> ParsePathList(string value)
        {
            // Same splitting and trimming as ParseIpList; patterns are not validated or
            // normalized.
            if (string.IsNullOrWhiteSpace(value))
                return null;

            return value.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim())
                .Where(p => !string.IsNullOrEmpty(p))
                .ToList();
        }

        /// <summary>
        /// Print help message
        /// </summary>
        public static void PrintHelp()
        {
            // Only the single-dash spellings are listed, though ParseCliArgs also accepts
            // double-dash and any letter case.
            Console.WriteLine(@"
Endpoint Bridge Client - Create tunnels to ZalmeVan Endpoint Bridge

USAGE:
    EndpointBridgeClient.exe [OPTIONS]

OPTIONS:
    -LocalPort <port>       Local port to tunnel (required in silent and log modes)
    -Server <url>       Manager URL for Bridge assignment (required)
                            Client will request a Bridge from Manager and connect to it
    -ApiKey <key>           API key for authentication (required in silent and log modes)
    -Transport <mode>       Transport mode: 'ssh' (default) or 'signalr'
    -Tcp                    Use TCP mode instead of HTTP
    -WebDebug               Display HTTP request details in console (timestamp, client IP, URL) for debugging (HTTP mode only, not available with -Tcp)
    -EndpointFile <path>    Path to write the exposed URL/endpoint
    -LogLevel <level>       Output log level (default: normal)
                            silent   - No output at all
                            normal   - Errors and essential info only
                            detailed - Standard output with all status messages
                            verbose  - Everything including detailed debug info
    -Output <type>          Output destination (default: console)
                            console - Output to console only
                            log     - Output to log file only
                            both    - Output to both console and log file
    -LogLocation <path>     Log file path (default: endpoint_bridge_client.txt in exe folder)
    -ShowTimestamps         Show timestamps in console output (useful for debugging)
    -Debug                  Enable debug mode (sets verbose logging + timestamps)
    -SshKeyPath <path>      Custom SSH key directory (for system scope/service deployment, SSH mode only)
    -RetryPolicy <policy>   Connection retry policy (default: NoRetry)
                            NoRetry   - Exit after connection fails
                            Limited   - Retry for specified number of attempts
                            Unlimited - Keep retrying indefinitely
    -RetryCount <count>     Number of retry attempts (default: 3, only for Limited)
    -RetryInterval <secs>   Seconds between retry attempts (default: 30)
    -ExpiresIn <hours>      Tunnel expiration time in hours (default: never expires)
    -WarnBeforeExpiry       Receive warning 5 minutes before tunnel expires (requires -ExpiresIn)
    -Subdomain <name>       Custom subdomain name (HTTP mode only, e.g., 'myapp' for myapp.domain.com)
    -AllowedIps <ips>       Comma-separated whitelist of IPs/CIDRs allowed to access the tunnel
                            (e.g., '192.168.1.0/24,10.0.0.1')
    -DeniedIps <ips>        Comma-separated blacklist of IPs/CIDRs denied access to the tunnel
                            (e.g., '192.168.1.100,10.0.0.0/8')
    -IpRestriction          Enable IP restriction (auto-enabled when AllowedIps/DeniedIps specified)
    -EnableTunnelAccessKey  Generate a tunnel access key that end users must provide to access the tunnel
                            (HTTP mode only, not available with -Tcp)
    -AllowedPaths <paths>   Comma-separated whitelist of URL path patterns to expose
                            (e.g., '/api/webhook/**,/callback')
                            Patterns: exact (/api/webhook), wildcard (/api/*), recursive (/api/**)
    -DeniedPaths <paths>    Comma-separated blacklist of URL path patterns to block
                            (e.g., '/admin/**,/internal/**')
    -PathFiltering          Enable path filtering (auto-enabled when AllowedPaths/DeniedPaths specified)
    -Config <path>          Path to config file (overrides auto-discovery)
    -Help                   Show this help message

CONFIG FILE:
    The client automatically searches for 'endpoint-bridge.config' in:
    1. Current working directory
    2. Executable directory
    3. ~/.endpoint-bridge/ (user home)

    If config file is found, all settings are loaded from it.
    If not found, command-line arguments are used.

    Sample config file format (JSON):
    {
      ""localPort"": 5000,
      ""managerUrl"": ""https://manager.example.com"",
      ""apiKey"": ""your-api-key"",
      ""transportMode"": ""Ssh"",
      ""tunnelType"": ""Http"",
      ""webDebugEnabled"": false,
      ""verbosity"": ""Normal"",
      ""output"": ""Console"",
      ""retryPolicy"": {
        ""policyType"": ""NoRetry"",
        ""retryCount"": 3,
        ""retryIntervalSeconds"": 30
      }
    }

TRANSPORT MODES:
    ssh      - Uses SSH reverse tunneling (requires SSH client installed)
    signalr  - Uses SignalR/WebSocket connection (no SSH required, firewall friendly)

EXAMPLES:
    # Basic usage (console output, normal log level)
    EndpointBridgeClient.exe -LocalPort 5000

    # With API key
    EndpointBridgeClient.exe -LocalPort 5000 -ApiKey ""your-api-key""

    # Using SignalR transport
    EndpointBridgeClient.exe -LocalPort 5000 -Transport signalr

    # TCP mode
    EndpointBridgeClient.exe -LocalPort 3306 -Tcp

    # Detailed output (all status messages)
    EndpointBridgeClient.exe -LocalPort 5000 -LogLevel detailed

    # Output to log file only with detailed level
    EndpointBridgeClient.exe -LocalPort 5000 -Output log -LogLevel detailed -LogLocation ""C:\logs\bridge.log""

    # Output to both console and log with verbose details
    EndpointBridgeClient.exe -LocalPort 5000 -Output both -LogLevel verbose -LogLocation ""C:\logs\bridge.log""

    # Background mode (log only, custom location)
    EndpointBridgeClient.exe -LocalPort 5000 -Output log -LogLocation ""C:\tools\endpoint.log"" -EndpointFile ""C:\tools\endpoint.txt""

    # With unlimited retry (keeps reconnecting if server goes down)
    EndpointBridgeClient.exe -LocalPort 5000 -RetryPolicy Unlimited

    # Retry 3 times with 30-second intervals
    EndpointBridgeClient.exe -LocalPort 5000 -RetryPolicy Limited -RetryCount 3 -RetryInterval 30

    # Use a specific config file
    EndpointBridgeClient.exe -Config ""C:\config\endpoint-bridge.config""

    # Use Manager for load-balanced Bridge assignment
    EndpointBridgeClient.exe -LocalPort 5000 -ManagerUrl ""https://manager.example.com""

    # Tunnel that expires in 2 hours
    EndpointBridgeClient.exe -LocalPort 5000 -ExpiresIn 2

    # Tunnel with expiration warning (notifies 5 minutes before expiry)
    EndpointBridgeClient.exe -LocalPort 5000 -ExpiresIn 24 -WarnBeforeExpiry

    # Custom subdomain (HTTP mode only)
    EndpointBridgeClient.exe -LocalPort 5000 -Subdomain myapp

    # Restrict tunnel access to specific IPs (whitelist)
    EndpointBridgeClient.exe -LocalPort 5000 -AllowedIps ""192.168.1.0/24,10.0.0.1""

    # Block specific IPs from accessing tunnel (blacklist)
    EndpointBridgeClient.exe -LocalPort 5000 -DeniedIps ""192.168.1.100,10.0.0.50""

    # Combined whitelist and blacklist (blacklist takes precedence)
    EndpointBridgeClient.exe -LocalPort 5000 -AllowedIps ""192.168.1.0/24"" -DeniedIps ""192.168.1.100""

    # Protect tunnel with access key (end users must enter key to access)
    EndpointBridgeClient.exe -LocalPort 5000 -EnableTunnelAccessKey

    # Expose only specific API paths (whitelist)
    EndpointBridgeClient.exe -LocalPort 5000 -AllowedPaths ""/api/webhook/**,/callback""

    # Block admin paths but allow everything else (blacklist)
    EndpointBridgeClient.exe -LocalPort 5000 -DeniedPaths ""/admin/**,/internal/**""

    # Combined path whitelist and blacklist (blacklist takes precedence)
    EndpointBridgeClient.exe -LocalPort 5000 -AllowedPaths ""/api/**"" -DeniedPaths ""/api/internal/**""
");
        }
    }
}
