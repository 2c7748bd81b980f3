// Stand-in for the bridge service (manager + relay), run on this machine in place of the real
// one: manager API, SignalR hub, public HTTP/TCP/UDP sides and the SSH side, all on loopback.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BridgeStandIn;
using EndpointBridge.Models.SignalR;
using EndpointBridge.Models.Tunnel;
using EndpointBridgeClient.Models;

var builder = WebApplication.CreateBuilder(args);
var port = builder.Configuration.GetValue("StandIn:Port", 443);
var dataDirectory = Path.GetFullPath(builder.Configuration["StandIn:DataDirectory"] ?? "../.local");

// The setup script makes a local CA and trusts it on this machine; each host name gets a
// certificate from it on first use, since a "*.localhost" wildcard is not accepted by clients.
var ca = X509Certificate2.CreateFromPemFile(Path.Combine(dataDirectory, "ca.crt"), Path.Combine(dataDirectory, "ca.key"));
var certificates = new ConcurrentDictionary<string, X509Certificate2>(StringComparer.OrdinalIgnoreCase);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(https =>
    https.ServerCertificateSelector = (_, name) => certificates.GetOrAdd(name ?? "localhost", host => IssueCertificate(ca, host)))));

builder.Services.AddSingleton<Bridge>();
builder.Services.AddSingleton<SshServer>();
builder.Services.AddHostedService(services => services.GetRequiredService<SshServer>());
builder.Services.AddSignalR(options => options.MaximumReceiveMessageSize = 4 * 1024 * 1024).AddMessagePackProtocol();

var app = builder.Build();
var bridge = app.Services.GetRequiredService<Bridge>();
var ssh = app.Services.GetRequiredService<SshServer>();
var bridgeHost = port == 443 ? "localhost" : $"localhost:{port}";

app.UseWebSockets();
// Requests to <name>.localhost are public tunnel traffic; everything else is the manager and
// the bridge's own API.
app.Use(async (context, next) =>
{
    if (context.Request.Host.Host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase))
        await PublicFront.HandleAsync(context, bridge);
    else
        await next();
});

app.MapGet("/Client/Validate", (HttpRequest request) =>
    bridge.FindApiKey(request.Headers["X-API-Key"]) != null ? Results.Ok() : Results.Unauthorized());

app.MapGet("/Client/Assign", (HttpRequest request) =>
    bridge.FindApiKey(request.Headers["X-API-Key"]) == null
        ? Results.Unauthorized()
        : Results.Json(new { success = true, bridgeId = "standin", bridgeHost, bridgePort = port, bridgeUrl = $"https://{bridgeHost}" }));

app.MapPost("/Connection/Create", (HttpRequest request, CreateTunnelRequest body) =>
{
    if (ssh.Port == 0)
        return Results.Problem("SSH side is not running", statusCode: 503);
    if (string.IsNullOrWhiteSpace(body.PublicKey))
        return Results.BadRequest("publicKey is required");

    // A retry of the same tunnel replaces the one it left behind.
    bridge.Close(body.Key);
    var assignedPort = Bridge.FreeLoopbackPort();
    var tunnel = new Tunnel { Key = body.Key, Request = body, Transport = TransportMode.Ssh, AssignedPort = assignedPort };
    if (body.TunnelType == TunnelType.Tcp)
        tunnel.PublicPort = assignedPort;
    var error = bridge.Register(tunnel, request.Headers["X-API-Key"]);
    if (error == "Invalid API key")
        return Results.Text(error, statusCode: 401);
    if (error != null)
        return Results.Text(error, statusCode: 409);

    ssh.Allow(body.Key, body.PublicKey, assignedPort);
    return Results.Json(new TunnelResponse
    {
        SubDomain = tunnel.Host ?? "",
        TunnelType = body.TunnelType.ToString().ToLowerInvariant(),
        ConnectionString = $"ssh://{Environment.UserName}@localhost:{ssh.Port}",
        AssignedPort = assignedPort,
        PublicPort = tunnel.PublicPort,
        TunnelAccessKey = tunnel.AccessKey
    });
});

app.MapGet("/Connection/Close", (string key) =>
{
    bridge.Close(key);
    ssh.Revoke(key);
    return Results.Ok();
});

app.MapGet("/Connection/DebugLogs", (string key) =>
{
    if (bridge.Find(key) is not { } tunnel) return Results.NotFound();
    lock (tunnel.Logs) return Results.Json(new { logs = tunnel.Logs.ToList() });
});

app.MapGet("/Connection/DebugStats", (string key) =>
{
    if (bridge.Find(key) is not { } tunnel) return Results.NotFound();
    lock (tunnel.Logs)
    {
        return Results.Json(new
        {
            stats = new
            {
                totalResponseBytes = tunnel.Logs.Sum(l => l.ResponseSize),
                totalRequestCount = tunnel.Logs.Count,
                successCount = tunnel.Logs.Count(l => l.StatusCode is >= 200 and < 300),
                errorCount = tunnel.Logs.Count(l => l.StatusCode >= 400),
                otherCount = tunnel.Logs.Count(l => l.StatusCode is < 200 or (>= 300 and < 400))
            }
        });
    }
});

app.MapHub<TunnelHub>("/tunnelHub");
app.Run();

static X509Certificate2 IssueCertificate(X509Certificate2 ca, string host)
{
    using var key = RSA.Create(2048);
    var request = new CertificateRequest($"CN={host}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName(host);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var issued = request.Create(ca, ca.NotBefore, DateTimeOffset.UtcNow.AddDays(30), RandomNumberGenerator.GetBytes(16));
    using var withKey = issued.CopyWithPrivateKey(key);
    return X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pfx), null);
}
