/*
 * Tests DiscordPresence in two ways. Activity is checked directly as a mapping from three-line
 * status text and a nickname to the shown activity. A Unix socket named discord-ipc-0 plays the
 * chat app: it follows the frames that RunLauncherAsync and then RunAsync send, and answers each
 * one.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Rallaria.Platform;

public sealed class PresenceTests
{
    /// <summary>
    /// The status file holds a place line, a player count as "online/max", and the MatchStatus
    /// JSON.
    /// </summary>
    private static string Status(string line1, string players, string json) => line1 + "\n" + players + "\n" + json;

    [Fact]
    public void ActivityFollowsTheStatusFileRules()
    {
        long future = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds();
        var battle = DiscordPresence.Activity(Status("Остров", "12/40", $$"""{"version":2,"phase":"BATTLE","role":"Медик","faction":"Север","endsAt":{{future}}}"""), "nick");
        // Phase, place, role, faction and "12/40 онлайн" all show, and the future endsAt becomes
        // the end time.
        Assert.Equal(("⚔️ В бою • 🎯 Остров", "🪖 Медик • 🚩 Север • 👥 12/40 онлайн", future), (battle.State, battle.Details, battle.Timestamps?.End));

        // Another version is ignored whole; impossible player counts and a past end are dropped.
        var old = DiscordPresence.Activity(Status("", "7/5", """{"version":1,"phase":"BATTLE","role":"Медик","endsAt":1}"""), "nick");
        Assert.Equal(("🎮 Играет на сервере", "👤 nick", null), (old.State, old.Details, old.Timestamps));
        var past = DiscordPresence.Activity(Status("", "5/0", """{"version":2,"phase":"LOBBY","endsAt":1}"""), "nick");
        Assert.Equal(("⏳ Ожидает бой", "👤 nick", null), (past.State, past.Details, past.Timestamps));
        Assert.Equal("👤 nick", DiscordPresence.Activity("", "nick").Details);

        // 200 two-byte 'ж' characters make 400 UTF-8 bytes. State is cut to exactly 128 bytes
        // ending in "…", and the role is cut to 18 characters plus "…".
        var bounded = DiscordPresence.Activity(Status(new string('ж', 200), "", "{\"version\":2,\"role\":\"" + new string('р', 100) + "\"}"), "nick");
        Assert.Equal(128, Encoding.UTF8.GetByteCount(bounded.State));
        Assert.EndsWith("…", bounded.State);
        Assert.Equal("🪖 " + new string('р', 18) + "…", bounded.Details);
    }

    /// <summary>
    /// A frame is an 8-byte header, a little-endian opcode then the body length, followed by the
    /// JSON body.
    /// </summary>
    private static async Task<(int op, JsonElement body)> ReadAsync(Stream stream)
    {
        var header = new byte[8];
        await stream.ReadExactlyAsync(header);
        var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
        await stream.ReadExactlyAsync(body);
        return (BinaryPrimitives.ReadInt32LittleEndian(header), JsonDocument.Parse(body).RootElement);
    }

    private static async Task WriteAsync(Stream stream, int op, string json)
    {
        var header = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(header, op);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), Encoding.UTF8.GetByteCount(json));
        await stream.WriteAsync(header);
        await stream.WriteAsync(Encoding.UTF8.GetBytes(json));
    }

    [Fact]
    public async Task RunLauncherAsyncSendsTheLauncherActivityThenTheGameStatus()
    {
        string runtime = Directory.CreateTempSubdirectory("rallaria-ipc-").FullName, profile = Path.Combine(runtime, "profile");
        Directory.CreateDirectory(profile);
        // The client looks for discord-ipc-0 under XDG_RUNTIME_DIR, so this redirects it to the
        // listener.
        Environment.SetEnvironmentVariable("XDG_RUNTIME_DIR", runtime);
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        listener.Bind(new UnixDomainSocketEndPoint(Path.Combine(runtime, "discord-ipc-0")));
        listener.Listen();
        var presence = new DiscordPresence();
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var launcher = new DiscordActivity("В лаунчере", "Главное меню", new("logo", "", "", ""), [], null);
        Task publishing = presence.RunLauncherAsync(() => launcher, stop.Token);
        await using var stream = new NetworkStream(await listener.AcceptAsync(stop.Token), true);

        // Opcode 0 with version 1 is the handshake; a ping on opcode 3 must come back as opcode 4.
        var (op, body) = await ReadAsync(stream);
        Assert.Equal((0, 1), (op, body.GetProperty("v").GetInt32()));
        await WriteAsync(stream, 3, "{\"ping\":1}");
        Assert.Equal(4, (await ReadAsync(stream)).op);
        // An empty opcode 1 frame acknowledges the handshake and each command, letting the client
        // continue.
        await WriteAsync(stream, 1, "{}");
        (op, body) = await ReadAsync(stream);
        Assert.Equal((1, "SET_ACTIVITY", "В лаунчере"), (op, body.GetProperty("cmd").GetString(), body.GetProperty("args").GetProperty("activity").GetProperty("state").GetString()));
        // The launcher activity has no end time, so "timestamps" is omitted.
        Assert.False(body.GetProperty("args").GetProperty("activity").TryGetProperty("timestamps", out _));
        await WriteAsync(stream, 1, "{}");

        // The unchanged launcher activity is not sent again, so the next frame is the game's.
        await Task.Delay(TimeSpan.FromSeconds(4));
        string status = Path.Combine(profile, ".discord-presence");
        File.WriteAllText(status, Status("Остров", "", """{"version":2,"phase":"BATTLE"}"""));
        using var game = new CancellationTokenSource();
        Task running = presence.RunAsync(profile, "nick", game.Token);
        (op, body) = await ReadAsync(stream);
        Assert.Equal("⚔️ В бою • 🎯 Остров", body.GetProperty("args").GetProperty("activity").GetProperty("state").GetString());
        await WriteAsync(stream, 1, "{}");

        game.Cancel();
        await running;
        // Ending the game run deletes the profile's .discord-presence status file.
        Assert.False(File.Exists(status));
        stop.Cancel();
        await publishing;
        Directory.Delete(runtime, true);
    }
}
