/*
 * Runs the client's startup in a fixed order: it parses the command line, sets up optional log4net
 * logging and console output, makes sure a manager URL and a local port are known, and creates SSH
 * keys when the SSH transport is chosen. It then validates the API key with the manager, asks the
 * manager for a bridge server, and stores both in the same options object. It hands that object to
 * a TransportOrchestrator that runs the tunnel under a new request id. Most failing steps write an
 * error and end the run before the next step starts.
 */
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Authentication;
using EndpointBridgeClient.Configuration;
using EndpointBridgeClient.Logging;
using EndpointBridgeClient.Manager;
using EndpointBridgeClient.Transport;

namespace EndpointBridgeClient
{
    class Program
    {
        /// <summary>
        /// One shared HttpClient is passed to the API key check, the bridge assignment service and
        /// the orchestrator, so all manager and bridge calls go through a single instance.
        /// </summary>
        static readonly HttpClient http = new HttpClient();

        static async Task Main(string[] args)
        {
            CommandLineOptions options = new();

            try
            {
                // Only ArgumentException is caught here; any other exception thrown while parsing
                // escapes Main.
                options = CommandLineOptions.Parse(args);
            }
            catch (ArgumentException ex)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine($"[ERROR] {ex.Message}");
                Console.ResetColor();
                Environment.Exit(1);
                // Environment.Exit ends the process, so this return is never reached at run time.
                return;
            }

            if (options.ShowHelp)
            {
                CommandLineOptions.PrintHelp();
                // Exit code 0 after printing help, so none of the connection steps below run.
                Environment.Exit(0);
            }

            log4net.ILog? log = null;
            if (options.LogEnabled)
            {
                log = Logging.LoggingConfiguration.Configure(options.LogLocation);
                // A null logger from Configure turns file logging off, so the console logger below
                // gets LogEnabled false together with the null logger.
                if (log == null)
                    options.LogEnabled = false;
            }

            // Must run before any ConsoleLogger write below, including the ManagerUrl error, since
            // verbosity, output type and timestamps are taken from here.
            Logging.ConsoleLogger.Initialize(
                options.LogEnabled,
                log,
                options.Verbosity,
                options.Output,
                options.ShowTimestamps);

            Console.WriteLine();
            Logging.ConsoleLogger.WriteEssential("Endpoint Bridge Client v1.0");
            Logging.ConsoleLogger.WriteEssential(new string('=', 40));

            if (string.IsNullOrEmpty(options.ManagerUrl))
            {
                Logging.ConsoleLogger.WriteError("ManagerUrl is required. Use -ManagerUrl <url> to specify the Manager URL.");
                Environment.Exit(1);
                return;
            }

            // Zero means no port was given. The client asks for one only in the interactive mode;
            // silent and log-only runs return quietly instead of waiting on a prompt.
            if (options.LocalPort == 0)
            {
                // For example, running with silent verbosity and no port ends here with no message
                // at all.
                if (options.Verbosity == LogLevel.Silent || options.Output == OutputType.Log)
                {
                    return;
                }

                options.LocalPort = AskPort();
            }

            Console.WriteLine();
            Logging.ConsoleLogger.WriteEssential($"Local Port  : {options.LocalPort}");
            Logging.ConsoleLogger.WriteEssential($"Manager URL : {options.ManagerUrl}");
            Logging.ConsoleLogger.WriteEssential($"Mode        : {options.TunnelType}");
            Logging.ConsoleLogger.WriteEssential($"Transport   : {options.TransportMode}");

            // Printed only with SignalR transport and compression off, and only at verbose level.
            if (!options.EnableCompression && options.TransportMode == TransportMode.SignalR)
            {
                Logging.ConsoleLogger.WriteVerbose("Compression : Disabled");
            }

            if (!string.IsNullOrEmpty(options.EndpointFile))
                Logging.ConsoleLogger.WriteEssential($"Endpoint File: {options.EndpointFile}");

            Console.WriteLine();

            // Key paths come from SshKeyManager using the optional SshKeyPath; this happens before
            // the API key check.
            if (options.TransportMode == TransportMode.Ssh)
            {
                string sshDir = SshKeyManager.GetSshDirectory(options.SshKeyPath);
                string privateKeyPath = SshKeyManager.GetPrivateKeyPath(sshDir);
                string publicKeyPath = SshKeyManager.GetPublicKeyPath(sshDir);
                SshKeyManager.EnsureKeysExist(sshDir, privateKeyPath, publicKeyPath);
            }

            var (apiKeyValidated, validatedApiKey) = await ApiKeyManager.ValidateAndSetupApiKeyAsync(http, options, log);
            // The key returned by validation replaces the one from the command line, so the bridge
            // lookup and the orchestrator use it.
            options.ApiKey = validatedApiKey;

            if (!apiKeyValidated)
            {
                Logging.ConsoleLogger.WriteError("Unable to authenticate. Please contact your administrator for a valid API key.");
                Logging.ConsoleLogger.WriteInfo("Exiting...");
                await Task.Delay(2000);
                return;
            }

            var bridgeService = new BridgeAssignmentService(http);
            // An empty or null answer counts as failure and ends the run after a two-second pause.
            string assignedBridge = await bridgeService.GetAssignedBridgeAsync(
                options.ManagerUrl,
                options.ApiKey,
                options.TunnelType,
                options.TransportMode);

            if (string.IsNullOrEmpty(assignedBridge))
            {
                Logging.ConsoleLogger.WriteError("Failed to get Bridge assignment from Manager.");
                Logging.ConsoleLogger.WriteInfo("Exiting...");
                await Task.Delay(2000);
                return;
            }

            // Written into options before the orchestrator is built from the same object, so the
            // orchestrator sees the assigned server.
            options.Server = assignedBridge;
            Logging.ConsoleLogger.WriteEssential($"Bridge Server: {options.Server}");

            Console.WriteLine();

            // For port 8080 on a machine named HOST this gives "<new GUID>:HOST:8080"; the fresh
            // GUID keeps ids apart for runs on the same machine and port.
            string requestId = $"{Guid.NewGuid()}:{Environment.MachineName}:{options.LocalPort}";

            var orchestrator = new TransportOrchestrator(http, options);

            // All three hooks close the tunnel with the same call, so it is shut down whether the
            // process exits normally, crashes, or leaves a task fault unobserved.
            // Each handler waits synchronously for the close, because the process may end as soon
            // as a handler returns.
            AppDomain.CurrentDomain.ProcessExit += (_, __) => orchestrator.CloseAsync(false).Wait();
            AppDomain.CurrentDomain.UnhandledException +=
                (_, __) => orchestrator.CloseAsync(false).Wait();
            TaskScheduler.UnobservedTaskException +=
                (_, __) => orchestrator.CloseAsync(false).Wait();

            // Main finishes when RunAsync does.
            await orchestrator.RunAsync(requestId);
        }

        /// <summary>
        /// Reads one console line; any integer, including zero or a negative one, is returned as
        /// is. Non-numeric input throws an Exception that nothing in Main catches.
        /// </summary>
        static int AskPort()
        {
            Console.Write("\nEnter Local Port: ");
            return int.TryParse(Console.ReadLine(), out int p)
                ? p
                : throw new Exception("Invalid port.");
        }
    }
}
