// Stand-in for the vendor's server that BrivaLio's Api, its WebSocketListener and TordaRia talk to:
// the API calls of the contract in shared/design.md, the websocket at /ws and the portal, a folder
// served as /download/windows. It listens on 127.0.0.1 only and keeps its state in memory; every
// answer is computed from that state. Plain admin calls under /admin show the state, set a box's or
// an agent's settings, delete an agent and push a message (a script command, "ping") to a
// connected agent or drop its websocket.
// Usage: dotnet VendorServer.dll [--port 8090] [--portal <folder>]
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls("http://127.0.0.1:" + (builder.Configuration["port"] ?? "8090"));
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var portal = Path.GetFullPath(app.Configuration["portal"] ?? "portal");
Directory.CreateDirectory(portal);
var boxes = new List<Box>();
var agents = new List<Agent>();
var sync = new object();

string Text(JsonObject body, string key) => body[key]?.GetValue<string>();

Box FindBox(JsonObject body) =>
    boxes.FirstOrDefault(x => x.Serial == Text(body, "group_s") && x.Key == Text(body, "group_k"));

Agent FindAgent(string serial) => agents.FirstOrDefault(x => x.Serial == serial);

// Every API call: the JSON body in, under the lock, an answer or a status code out.
void Api(string path, Func<JsonObject, IResult> handle) =>
    app.MapPost(path, async (HttpRequest request) =>
    {
        var body = (await JsonNode.ParseAsync(request.Body)) as JsonObject ?? new JsonObject();
        lock (sync)
        {
            return handle(body);
        }
    });

Api("/box", body =>
{
    var uuid = Text(body, "group_u");
    var box = boxes.FirstOrDefault(x => x.Uuid == uuid);
    if (box == null)
    {
        box = new Box { Uuid = uuid, Serial = Guid.NewGuid().ToString("N"), Key = Guid.NewGuid().ToString("N") };
        boxes.Add(box);
    }
    return Results.Json(new { group_s = box.Serial, group_k = box.Key });
});

Api("/box/client", body =>
{
    var box = FindBox(body);
    if (box == null) return Results.StatusCode(403);
    var n = ++box.ClientCount;
    return Results.Json(new { mac = $"02:00:00:00:{n / 256:x2}:{n % 256:x2}", ip = $"10.200.{n / 256}.{n % 256}" });
});

Api("/box/agent", body =>
{
    var box = FindBox(body);
    if (box == null) return Results.StatusCode(403);
    var mac = Text(body, "mac");
    var agent = agents.FirstOrDefault(x => x.BoxSerial == box.Serial && x.Mac == mac);
    if (agent == null)
    {
        agent = new Agent { Serial = Guid.NewGuid().ToString("N"), BoxSerial = box.Serial, Mac = mac };
        agents.Add(agent);
    }
    return Results.Json(new { group_a = agent.Serial });
});

Api("/box/conf", body =>
{
    var box = FindBox(body);
    return box == null ? Results.StatusCode(403) : Results.Text(box.Conf.ToJsonString(), "application/json");
});

Api("/box/clients", body =>
{
    var box = FindBox(body);
    if (box == null) return Results.StatusCode(403);
    box.Clients.Add(body);
    return Results.Ok();
});

// The agent calls: 404 while the agent is unknown.
void AgentApi(string path, Func<Agent, JsonObject, IResult> handle) =>
    Api(path, body => FindAgent(Text(body, "group_a")) is Agent agent ? handle(agent, body) : Results.NotFound());

AgentApi("/agent/conf", (agent, body) => Results.Text(agent.Conf.ToJsonString(), "application/json"));
AgentApi("/agent/metrics", (agent, body) => { agent.Metrics.Add(Text(body, "metrics")); return Results.Ok(); });
AgentApi("/agent/info", (agent, body) => { agent.Info = body; return Results.Ok(); });
AgentApi("/agent/alive", (agent, body) => { agent.Alive++; return Results.Ok(); });
AgentApi("/agent/delete", (agent, body) => { agents.Remove(agent); agent.Socket?.Abort(); return Results.Ok(); });

app.MapGet("/admin/state", () =>
{
    lock (sync)
    {
        return Results.Json(new { boxes, agents });
    }
});

// Merges the posted settings into the box's or agent's settings.
async Task<IResult> SetConf(HttpRequest request, JsonObject conf)
{
    var body = (await JsonNode.ParseAsync(request.Body)).AsObject();
    lock (sync)
    {
        foreach (var pair in body.ToList())
        {
            conf[pair.Key] = pair.Value?.DeepClone();
        }
        return Results.Text(conf.ToJsonString(), "application/json");
    }
}

app.MapPost("/admin/box/{serial}/conf", (string serial, HttpRequest request) =>
{
    var box = boxes.FirstOrDefault(x => x.Serial == serial);
    return box == null ? Task.FromResult(Results.NotFound()) : SetConf(request, box.Conf);
});

app.MapPost("/admin/agent/{serial}/conf", (string serial, HttpRequest request) =>
{
    var agent = FindAgent(serial);
    return agent == null ? Task.FromResult(Results.NotFound()) : SetConf(request, agent.Conf);
});

app.MapPost("/admin/agent/{serial}/delete", (string serial) =>
{
    lock (sync)
    {
        var agent = FindAgent(serial);
        if (agent == null) return Results.NotFound();
        agents.Remove(agent);
        return Results.Ok();
    }
});

// Sends the posted text as it is to the agent's websocket, e.g. ping or
// {"type":"script","command":"checkconf"}.
app.MapPost("/admin/agent/{serial}/push", async (string serial, HttpRequest request) =>
{
    var text = await new StreamReader(request.Body).ReadToEndAsync();
    var socket = FindAgent(serial)?.Socket;
    if (socket == null || socket.State != WebSocketState.Open) return Results.NotFound();
    await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
    return Results.Ok();
});

// Drops the agent's websocket, as a server going away would.
app.MapPost("/admin/agent/{serial}/close", (string serial) =>
{
    var socket = FindAgent(serial)?.Socket;
    if (socket == null) return Results.NotFound();
    socket.Abort();
    return Results.Ok();
});

app.UseWebSockets();
app.Map("/ws", async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    Agent agent = null;
    var buffer = new byte[8192];
    try
    {
        while (socket.State == WebSocketState.Open)
        {
            var message = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                message.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage && result.MessageType != WebSocketMessageType.Close);
            if (result.MessageType == WebSocketMessageType.Close) break;
            var text = Encoding.UTF8.GetString(message.ToArray());
            lock (sync)
            {
                if (agent == null)
                {
                    // The first message authenticates: {"agentKey":<agent serial>,"type":"command"}.
                    var key = (JsonNode.Parse(text) as JsonObject)?["agentKey"]?.GetValue<string>();
                    agent = FindAgent(key);
                    if (agent == null) break;
                    agent.Socket = socket;
                }
                agent.Received.Add(text);
            }
        }
    }
    catch (Exception)
    {
        // the agent went away without a close, or the socket was dropped
    }
    if (agent != null && agent.Socket == socket) agent.Socket = null;
});

app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(portal),
    RequestPath = "/download/windows",
    ServeUnknownFileTypes = true
});

app.Run();

class Box
{
    public string Uuid { get; set; }
    public string Serial { get; set; }
    public string Key { get; set; }
    public int ClientCount { get; set; }
    public List<JsonObject> Clients { get; } = new();

    // Settings given by GetBoxConf: these defaults, then what the admin calls set.
    public JsonObject Conf { get; } = JsonNode.Parse("""
        {"dont_touch_domains":".resolver.example,.vendor.example","dont_touch_ips":"","local_net_ips":"",
         "blockpage_ips":["203.0.113.44","203.0.113.108","203.0.113.45","203.0.113.46"],
         "is_enable_ssl_blockpage":false,"ssl_blockpage_ips":[],"is_enable_local_detect":0,
         "local_detect_domain":null,"local_detect_ip":null,"use_rc_package":false,"u_p":"","d_p":""}
        """).AsObject();
}

class Agent
{
    public string Serial { get; set; }
    public string BoxSerial { get; set; }
    public string Mac { get; set; }
    public JsonObject Conf { get; } = JsonNode.Parse("""{"is_disabled":0,"is_smartcache_enabled":0,"u_p":"","d_p":""}""").AsObject();
    public JsonObject Info { get; set; }
    public List<string> Metrics { get; } = new();
    public int Alive { get; set; }
    public List<string> Received { get; } = new();
    [System.Text.Json.Serialization.JsonIgnore]
    public WebSocket Socket { get; set; }
    public bool Connected => Socket != null;
}
