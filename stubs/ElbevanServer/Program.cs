// Stand-in for the Elbevan Server, so that EvsaVan can register, heartbeat, run queued actions and
// download files here. It is not the real server: it keeps everything in memory and prints each
// request it gets. Options: --invites a,b (accepted invites), --files DIR (the folder it serves),
// --rustdesk NAME (the served file that registration approves as RustDesk's installer),
// --heartbeat SECONDS.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
WebApplication app = builder.Build();
string[] invites = (app.Configuration["invites"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
string files = Path.GetFullPath(app.Configuration["files"] ?? ".");
string rustDesk = app.Configuration["rustdesk"] ?? "rustdesk.exe";
int heartbeatSeconds = int.Parse(app.Configuration["heartbeat"] ?? "15");
var enabled = new ConcurrentDictionary<string, bool>();
var queue = new ConcurrentQueue<JsonObject>();
int lastId = 0;

app.Run(async context =>
{
    HttpRequest request = context.Request;
    string path = request.Path.Value ?? "";
    JsonNode? body = request.HasJsonContentType() ? await JsonNode.ParseAsync(request.Body) : null;
    // Each request is printed at once, one member a line with nested values shortened to their
    // brackets, and ends with an empty line.
    string log = request.Method + " " + path + string.Concat((body as JsonObject ?? []).Select(member =>
        "\n  " + member.Key + "=" + (member.Value is JsonValue value ? value.ToString() : member.Value is JsonArray ? "[…]" : "{…}")));
    string token = request.Headers.Authorization.ToString().Replace("Bearer ", "");

    if (path.Contains("/files/"))
    {
        string file = Path.Combine(files, Path.GetFileName(path));
        await (File.Exists(file) ? Results.File(file) : Refuse(404, "Archivo no encontrado.")).ExecuteAsync(context);
    }
    else if (path.EndsWith("/register/") && !invites.Contains(body?["invite"]?.ToString()))
        await Refuse(403, "La invitación no es válida o ya fue usada.").ExecuteAsync(context);
    else if (path.EndsWith("/register/"))
    {
        token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        enabled[token] = true;
        await Results.Json(new { agentToken = token, rustDesk = Payload(rustDesk) }).ExecuteAsync(context);
    }
    else if (path.EndsWith("/queue/"))
    {
        // {action, payload} or {action, file}: a served file's name, from which the payload is made.
        var action = new JsonObject { ["id"] = Interlocked.Increment(ref lastId).ToString(), ["action"] = body?["action"]?.ToString() };
        action["payload"] = body?["file"] is JsonNode name ? Payload(name.ToString()) : body?["payload"]?.DeepClone();
        queue.Enqueue(action);
        await Results.Json(action).ExecuteAsync(context);
    }
    else if (!enabled.TryGetValue(token, out bool active) || !active)
        await Refuse(401, "El dispositivo no está autorizado.").ExecuteAsync(context);
    else if (path.EndsWith("/heartbeat/"))
        await Results.Json(new { heartbeatSeconds, action = queue.TryDequeue(out JsonObject? action) ? action : null }).ExecuteAsync(context);
    else if (path.EndsWith("/disable/"))
    {
        enabled[token] = false;
        await Results.Json(new { }).ExecuteAsync(context);
    }
    else if (path.Contains("/actions/") && path.EndsWith("/result/"))
        await Results.Json(new { }).ExecuteAsync(context);
    else
        await Refuse(404, "Ruta desconocida.").ExecuteAsync(context);
    Console.WriteLine(log + "\n");

    IResult Refuse(int status, string error)
    {
        log += "\n  refused " + status + ": " + error;
        return Results.Json(new { error }, statusCode: status);
    }

    JsonNode Payload(string name)
    {
        string file = Path.Combine(files, name);
        return new JsonObject
        {
            ["version"] = Path.GetFileNameWithoutExtension(name),
            ["downloadUrl"] = $"https://{request.Host}{path[..path.LastIndexOf("/", path.Length - 2)]}/files/{Uri.EscapeDataString(name)}",
            ["size"] = new FileInfo(file).Length,
            ["sha256"] = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))
        };
    }
});

app.Run();
