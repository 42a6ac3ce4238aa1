// Stand-in for the SelvaVia gateway (the remote control plane), which cannot be had here. It is a
// loopback WebSocket server speaking the envelope SelvaViaGatewayClient speaks:
//   request  {"type":"req","id":"1","method":"cron.list","params":{...}}
//   reply    {"type":"res","id":"1","ok":true,"payload":{...}}
//            {"type":"res","id":"1","ok":false,"error":{"code":"INVALID_REQUEST","message":"...","details":{"code":"CRON_JOB_CHANGED"}}}
//   event    {"type":"event","event":"cron","payload":{...}}
// The first request of a connection is "connect" {token?}; its reply carries methods, capabilities,
// scopes, mainSessionKey and deviceId. Answers come from in-memory state that the requests change.
// Usage: SelvaVia.GatewayStub --port <port> [--seed <file.json>] [--token <token>] [--warmup-ms <ms>]
// During the warm-up a connect is refused as the real gateway refuses it while its sidecars start.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using SelvaVia.GatewayStub;

var port = 0;
var warmupMs = 0;
string? seedPath = null, token = null;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--seed": seedPath = args[i + 1]; break;
        case "--token": token = args[i + 1]; break;
        case "--warmup-ms": warmupMs = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }
}
if (port is <= 0 or > 65535)
{
    Console.Error.WriteLine("usage: SelvaVia.GatewayStub --port <port> [--seed <file.json>] [--token <token>] [--warmup-ms <ms>]");
    return 2;
}

var seed = seedPath is null ? new JsonObject() : JsonNode.Parse(File.ReadAllText(seedPath))?.AsObject() ?? new JsonObject();
var state = new GatewayState(seed);
var warmUntil = DateTimeOffset.UtcNow.AddMilliseconds(warmupMs);
var hub = new EventHub();

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
var app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        if (context.Request.Path.StartsWithSegments("/__selvavia__/board"))
        {
            var (status, html) = state.WidgetDocument(context.Request.Query["bt"]);
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/html";
            if (html is not null) await context.Response.WriteAsync(html);
            return;
        }
        context.Response.StatusCode = context.Request.Path == "/health" ? 200 : 400;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    await new GatewayConnection(socket, state, hub, token, warmUntil).RunAsync(context.RequestAborted);
});
await app.StartAsync();
Console.WriteLine($"listening on ws://127.0.0.1:{port}");
// Connected nodes report their host stats every second, as node hosts do.
_ = Task.Run(async () =>
{
    while (true)
    {
        await Task.Delay(1000);
        await hub.BroadcastAsync(state.HostStats());
    }
});
await app.WaitForShutdownAsync();
return 0;
