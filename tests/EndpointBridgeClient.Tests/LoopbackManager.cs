using System.Net;
using System.Text;

namespace EndpointBridgeClient.Tests;

/// <summary>
/// A plain-HTTP manager on a free loopback port whose answers the test sets.
/// </summary>
internal sealed class LoopbackManager : IDisposable
{
    private readonly HttpListener _listener = new();

    public string Url { get; }
    public List<string?> ApiKeysSeen { get; } = new();

    public LoopbackManager(Func<HttpListenerRequest, (int status, string body)> answer)
    {
        Url = $"http://127.0.0.1:{LocalService.FreePort()}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                // The lock is needed because the background loop adds entries while test code
                // reads the list.
                lock (ApiKeysSeen) ApiKeysSeen.Add(context.Request.Headers["X-API-Key"]);
                // The callback runs for each request, so it can return different answers as a test
                // changes state it captured.
                var (status, body) = answer(context.Request);
                context.Response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
