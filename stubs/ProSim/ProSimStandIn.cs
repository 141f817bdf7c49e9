// Stand-in for ProSim, the cockpit software, which can't be had here. It keeps each door's state
// and the ground-power state, applies the bridge's commands to them and answers from that state:
// a WebSocket at /data takes {"command":"door","door":"exit1","value":1} and answers
// {"accepted":true} or {"accepted":false,"error":"..."}; GET /xml?query=groundPower&active=true|false
// switches ground power.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text.Json;

public sealed class ProSimStandIn
{
    private static readonly string[] KnownDoors = ["exit1", "exit4", "service1", "service2", "cargo1", "cargo2"];
    private readonly ConcurrentDictionary<string, bool> doors = new(StringComparer.Ordinal);

    /// <summary>
    /// Every door starts closed. Only the doors given here are known; any other is refused.
    /// </summary>
    public ProSimStandIn(IEnumerable<string>? doorNames = null)
    {
        foreach (var door in doorNames ?? KnownDoors) doors[door] = false;
    }

    public bool GroundPower { get; private set; }

    /// <summary>Null for a door that the stand-in does not know.</summary>
    public bool? IsDoorOpen(string door) => doors.TryGetValue(door, out var open) ? open : null;

    public static WebApplication Build(string[] args, ProSimStandIn state)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls($"http://127.0.0.1:{builder.Configuration["Port"] ?? "8080"}");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/data", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await state.ServeAsync(socket, context.RequestAborted);
        });
        app.MapGet("/xml", (string? query, string? active) =>
        {
            if (query != "groundPower" || !bool.TryParse(active, out var on))
                return Results.BadRequest("unknown query\n");
            state.GroundPower = on;
            Console.WriteLine($"ProSim stand-in: groundPower={(on ? "true" : "false")}");
            return Results.Text($"<groundPower active=\"{(on ? "true" : "false")}\"/>\n", "application/xml");
        });
        return app;
    }

    private async Task ServeAsync(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[4096];
        while (socket.State == WebSocketState.Open)
        {
            using var message = new MemoryStream();
            WebSocketReceiveResult received;
            do
            {
                received = await socket.ReceiveAsync(buffer, token);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, token);
                    return;
                }
                message.Write(buffer, 0, received.Count);
            }
            while (!received.EndOfMessage);
            var reply = JsonSerializer.SerializeToUtf8Bytes(Apply(message.ToArray()));
            await socket.SendAsync(reply, WebSocketMessageType.Text, true, token);
        }
    }

    private object Apply(byte[] message)
    {
        try
        {
            using var document = JsonDocument.Parse(message);
            var root = document.RootElement;
            if (root.GetProperty("command").GetString() != "door")
                return new { accepted = false, error = "unknown command" };
            var door = root.GetProperty("door").GetString() ?? "";
            var value = root.GetProperty("value").GetInt32();
            if (!doors.ContainsKey(door) || value is not (0 or 1))
                return new { accepted = false, error = $"unknown door {door} or value {value}" };
            doors[door] = value == 1;
            Console.WriteLine($"ProSim stand-in: {door} {(value == 1 ? "open" : "closed")}");
            return new { accepted = true };
        }
        catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            return new { accepted = false, error = "malformed message" };
        }
    }
}
