// Discord stand-in: not Discord, a small replacement for its servers so the bot can run on this machine.
// It speaks just the part of API v10 (REST under /api/v10/, gateway at /gateway) that Discord.Net 3.20.1 calls
// for this bot, with one guild whose members a person plays from this console, one line an event:
// "NAME: TEXT" posts in #general, "+NAME" joins, "-NAME" leaves, "~NAME: TEXT" edits NAME's last message.
// Its command line names the ids of the guild's other text channels.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Serves a single guild over REST and a gateway socket from in-memory state. It checks no
// Authorization header on REST calls, while Discord rejects calls that lack a valid bot token.
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
app.UseWebSockets();

long lastId = 100000;
string NewId() => Interlocked.Increment(ref lastId).ToString();
JsonObject NewUser(string name) => new() { ["id"] = NewId(), ["username"] = name, ["avatar"] = Guid.NewGuid().ToString("N") };
var guildId = NewId();
var general = NewId();
var channels = new Dictionary<string, string> { [general] = "general" };
foreach (var id in args.Where(a => ulong.TryParse(a, out _))) channels[id] = id;
var owner = NewUser("owner");
var members = new Dictionary<string, JsonObject> { ["owner"] = owner };
var messages = new ConcurrentDictionary<string, JsonObject>();
var lastMessage = new Dictionary<string, string>();
var printed = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
JsonObject bot = null;
WebSocket socket = null;
var sending = new SemaphoreSlim(1);
var sequence = 0;
var intents = 0L;

async Task Send(int op, JsonNode d, string t = null)
{
    await sending.WaitAsync();
    try
    {
        var payload = new JsonObject { ["op"] = op, ["d"] = d?.DeepClone() };
        if (t != null) { payload["t"] = t; payload["s"] = ++sequence; }
        if (socket?.State == WebSocketState.Open)
            await socket.SendAsync(Encoding.UTF8.GetBytes(payload.ToJsonString()), WebSocketMessageType.Text, true, default);
    }
    finally { sending.Release(); }
}

Task Dispatch(string t, JsonObject d)
{
    d["guild_id"] = guildId;
    // As on Discord: members' events need the GuildMembers intent, others' message text the MessageContent intent
    if (t.StartsWith("GUILD_MEMBER") && (intents & 2) == 0) return Task.CompletedTask;
    // Without the MessageContent intent this stub empties only content, while Discord also empties
    // embeds, attachments and components.
    if (t.StartsWith("MESSAGE") && (intents & 1 << 15) == 0 && d["author"]["bot"] == null && !d["content"].ToString().Contains($"<@{bot?["id"]}>"))
        (d = (JsonObject)d.DeepClone())["content"] = "";
    return Send(0, d, t);
}

JsonArray Array(IEnumerable<JsonNode> nodes) => new(nodes.ToArray());

var api = app.MapGroup("/api/v10");
// Discord's reply here also carries shards and session_start_limit, but this stub returns only the
// url.
api.MapGet("/gateway/bot", (HttpRequest request) => new JsonObject { ["url"] = $"ws://{request.Host}/gateway" });
api.MapGet("/oauth2/applications/@me", () => new JsonObject { ["id"] = bot?["id"]?.DeepClone(), ["name"] = "bot", ["owner"] = owner.DeepClone() });
api.MapPost("/channels/{channel}/messages", async (string channel, HttpRequest request) =>
{
    var body = await JsonNode.ParseAsync(request.Body);
    var message = new JsonObject
    {
        ["id"] = NewId(), ["channel_id"] = channel, ["author"] = bot.DeepClone(),
        ["content"] = body["content"]?.DeepClone() ?? "", ["embeds"] = body["embeds"]?.DeepClone() ?? new JsonArray()
    };
    messages[message["id"].ToString()] = message;
    await Dispatch("MESSAGE_CREATE", message);
    Console.WriteLine($"#{channels.GetValueOrDefault(channel, channel)} bot: {message["content"]} {message["embeds"].ToJsonString(printed)}");
    return message;
});
api.MapDelete("/channels/{channel}/messages/{id}", (string channel, string id) =>
{
    if (!messages.TryRemove(id, out _)) return Results.NotFound();
    Console.WriteLine($"#{channels.GetValueOrDefault(channel, channel)} message {id} deleted");
    return Results.NoContent();
});

app.Map("/gateway", async (HttpContext context) =>
{
    socket = await context.WebSockets.AcceptWebSocketAsync();
    await Send(10, new JsonObject { ["heartbeat_interval"] = 40000 });
    var buffer = new byte[1 << 16];
    while (true)
    {
        var received = await socket.ReceiveAsync(buffer, default);
        if (received.MessageType == WebSocketMessageType.Close) break;
        var payload = JsonNode.Parse(buffer.AsSpan(0, received.Count));
        var op = (int)payload["op"];
        if (op == 1) await Send(11, null);
        // Only heartbeat and identify are handled, so a resume is ignored here, unlike Discord,
        // which resumes a session and replays missed events.
        if (op != 2) continue;
        intents = (long)payload["d"]["intents"];
        var token = payload["d"]["token"].ToString().Split('.')[0];
        // Any token is accepted and its first dot-separated part is base64-decoded as the bot id,
        // while Discord closes the socket on an invalid token.
        var botId = Encoding.UTF8.GetString(Convert.FromBase64String(token.PadRight((token.Length + 3) / 4 * 4, '=')));
        bot = new JsonObject { ["id"] = botId, ["username"] = "bot", ["bot"] = true };
        await Send(0, new JsonObject
        {
            ["v"] = 10, ["user"] = bot.DeepClone(), ["private_channels"] = new JsonArray(),
            ["guilds"] = new JsonArray(new JsonObject { ["id"] = guildId, ["unavailable"] = true })
        }, "READY");
        await Dispatch("GUILD_CREATE", new JsonObject
        {
            ["id"] = guildId, ["unavailable"] = false,
            ["roles"] = new JsonArray(new JsonObject { ["id"] = guildId, ["name"] = "@everyone", ["permissions"] = "0" }),
            ["channels"] = Array(channels.Select(c => new JsonObject { ["id"] = c.Key, ["name"] = c.Value })),
            ["members"] = Array(members.Values.Select(u => new JsonObject { ["user"] = u.DeepClone() })),
            ["threads"] = new JsonArray(), ["presences"] = new JsonArray(),
            ["voice_states"] = new JsonArray(), ["guild_scheduled_events"] = new JsonArray()
        });
    }
});

await app.StartAsync();
Console.WriteLine($"Discord stand-in listening on {string.Join(", ", app.Urls)}");
string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(':', 2);
    var name = parts[0].TrimStart('+', '-', '~').Trim();
    var text = parts.Length > 1 ? parts[1].Trim() : "";
    if (line.StartsWith('+'))
        await Dispatch("GUILD_MEMBER_ADD", new JsonObject { ["user"] = (members[name] = NewUser(name)).DeepClone() });
    else if (!members.TryGetValue(name, out var user))
        Console.WriteLine($"{name} is no member");
    else if (line.StartsWith('-'))
    {
        members.Remove(name);
        await Dispatch("GUILD_MEMBER_REMOVE", new JsonObject { ["user"] = user.DeepClone() });
    }
    else if (line.StartsWith('~'))
    {
        if (lastMessage.TryGetValue(name, out var id) && messages.TryGetValue(id, out var edited))
        {
            edited["content"] = text;
            await Dispatch("MESSAGE_UPDATE", edited);
        }
        else Console.WriteLine($"{name} has no message to edit");
    }
    else
    {
        var message = new JsonObject { ["id"] = lastMessage[name] = NewId(), ["channel_id"] = general, ["author"] = user.DeepClone(), ["content"] = text };
        messages[message["id"].ToString()] = message;
        await Dispatch("MESSAGE_CREATE", message);
    }
}
await app.WaitForShutdownAsync();
