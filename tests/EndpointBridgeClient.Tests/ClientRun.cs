using System.Diagnostics;
using System.Text;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// Runs the client as users start it (dotnet EndpointBridgeClient.dll ...), in a fresh working
/// directory and home folder so no settings file or stored key leaks in.
/// </summary>
internal sealed class ClientRun : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Home { get; }

    private ClientRun(string[] args)
    {
        Home = Directory.CreateTempSubdirectory("ebc-home").FullName;
        var startInfo = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Home,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        startInfo.ArgumentList.Add(ClientDll);
        foreach (var arg in args) startInfo.ArgumentList.Add(arg);
        startInfo.Environment["HOME"] = Home;
        _process = new Process { StartInfo = startInfo };
        _process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (_output) _output.AppendLine(e.Data); };
        _process.Start();
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>
    /// The client's own build output of the same configuration: the copy beside the tests would
    /// run with the tests' framework list.
    /// </summary>
    private static string ClientDll
    {
        get
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var root = output;
            while (!File.Exists(Path.Combine(root.FullName, "EndpointBridgeClient.slnx")))
                root = root.Parent!;
            return Path.Combine(root.FullName, "src", "bin", output.Parent!.Name, output.Name, "EndpointBridgeClient.dll");
        }
    }

    public static ClientRun Start(params string[] args) => new(args);

    public string Output { get { lock (_output) return _output.ToString(); } }

    public StreamWriter Input => _process.StandardInput;

    /// <summary>
    /// Waits until the output holds <paramref name="text"/>; fails with the output so far.
    /// </summary>
    public string WaitFor(string text, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Contains(text))
        {
            if (_process.HasExited)
            {
                // The last lines may still be in the pipe when the process ends.
                _process.WaitForExit();
                if (Output.Contains(text)) break;
            }
            if (_process.HasExited || DateTime.UtcNow > deadline)
                throw new Xunit.Sdk.XunitException($"'{text}' not seen. Output:\n{Output}");
            Thread.Sleep(100);
        }
        return Output;
    }

    public int WaitForExit(int seconds = 60)
    {
        if (!_process.WaitForExit(seconds * 1000))
            throw new Xunit.Sdk.XunitException($"client still running. Output:\n{Output}");
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>
    /// Sends SIGINT, as Ctrl+C does in a terminal.
    /// </summary>
    public void Interrupt() => Process.Start("kill", $"-INT {_process.Id}")!.WaitForExit();

    public void Dispose()
    {
        try { if (!_process.HasExited) _process.Kill(true); } catch { }
        _process.Dispose();
    }
}
