// Stand-in for llama.cpp's llama-server, the local inference server that the local AI runtime
// starts and that no registry serves. It takes the arguments the runtime passes
//   -m <model.gguf> --host 127.0.0.1 --port <port> [--alias <id>]
// refuses a model file that is not GGUF (exit 1, as the real server fails to load it), listens on
// loopback only and serves the endpoints the runtime checks: GET /health {"status":"ok"} and
// GET /v1/models {"object":"list","data":[{"id":<alias or file name>,"object":"model","owned_by":"llamacpp"}]}.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

string? model = null, alias = null;
var port = 8080;
for (var i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "-m": model = args[i + 1]; break;
        case "--alias": alias = args[i + 1]; break;
        case "--port": port = int.Parse(args[i + 1], System.Globalization.CultureInfo.InvariantCulture); break;
        case "--host" when args[i + 1] is "127.0.0.1" or "localhost": break;
        default: Console.Error.WriteLine($"unsupported option {args[i]} {args[i + 1]}"); return 2;
    }
}
if (model is null || !File.Exists(model) || !IsGguf(model))
{
    Console.Error.WriteLine($"failed to load model '{model}'");
    return 1;
}
var id = alias ?? Path.GetFileName(model);

using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"server listening on http://127.0.0.1:{port}, model {id}");
while (true)
{
    var context = await listener.GetContextAsync();
    JsonNode? body = context.Request.Url?.AbsolutePath switch
    {
        "/health" => new JsonObject { ["status"] = "ok" },
        "/v1/models" => new JsonObject
        {
            ["object"] = "list",
            ["data"] = new JsonArray(new JsonObject { ["id"] = id, ["object"] = "model", ["owned_by"] = "llamacpp" }),
        },
        _ => null,
    };
    context.Response.StatusCode = body is null ? 404 : 200;
    context.Response.ContentType = "application/json";
    var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "{\"error\":\"not found\"}");
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}

static bool IsGguf(string path)
{
    using var stream = File.OpenRead(path);
    var magic = new byte[4];
    return stream.Read(magic) == 4 && Encoding.ASCII.GetString(magic) == "GGUF";
}
