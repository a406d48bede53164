/*
 * Publishes a rich-presence activity to a locally running Discord client over its IPC pipe or Unix
 * socket. RunLauncherAsync owns the connection and polls every three seconds, sending SET_ACTIVITY
 * only when the serialized activity has changed. RunAsync only registers the running game's status
 * file and nickname in the shared currentGame field until its token is cancelled. While a game is
 * registered, Activity rebuilds the activity from that file; otherwise the launcher's own activity
 * is shown. A null launcher activity pauses publishing.
 */
using Rallaria.Core;
using Rallaria.Foundation;
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
namespace Rallaria.Platform;

public sealed class DiscordPresence : IGamePresence
{
    private const string ClientId = "YOUR_DISCORD_APPLICATION_ID";
    private sealed record GameContext(string StatusFile, string Nickname);
    /// <summary>
    /// Shared by RunAsync and the polling loop without a lock, so it is written and read only
    /// through Volatile and Interlocked.
    /// </summary>
    private GameContext? currentGame;

    public async Task RunAsync(string profileRoot, string nickname, CancellationToken ct)
    {
        var context = new GameContext(SafeFiles.Join(profileRoot, ".discord-presence"), nickname);
        // The polling loop sees the new context on its next pass, and a later RunAsync call
        // replaces it.
        Volatile.Write(ref currentGame, context);
        try { await Task.Delay(Timeout.Infinite, ct); }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        finally
        {
            // Clears the field only if it still holds this call's context, so an older call ending
            // cannot unregister a newer game.
            Interlocked.CompareExchange(ref currentGame, null, context);
            // A locked or vanished status file is ignored.
            try { if (File.Exists(context.StatusFile)) File.Delete(context.StatusFile); } catch (IOException) { }
        }
    }

    public async Task RunLauncherAsync(Func<DiscordActivity?> launcherActivity, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // With nothing to show, no connection is opened.
                if (CurrentActivity() is null) { await Task.Delay(TimeSpan.FromSeconds(3), ct); continue; }
                try
                {
                    await using var stream = await ConnectAsync(ct);
                    // The opcode 0 handshake has to come before any command on a fresh connection.
                    await ExchangeAsync(stream, 0, JsonSerializer.SerializeToUtf8Bytes(new DiscordHello(1, ClientId), DiscordJson.Default.DiscordHello), ct);
                    string? sentPayload = null;
                    while (CurrentActivity() is { } activity)
                    {
                        var command = new DiscordCommand("SET_ACTIVITY", new DiscordArgs(Environment.ProcessId, activity), "");
                        var payload = JsonSerializer.Serialize(command, DiscordJson.Default.DiscordCommand);
                        // Compared without the nonce, which is new on every send, so an unchanged
                        // activity is not re-sent every three seconds.
                        if (payload != sentPayload)
                        {
                            await ExchangeAsync(stream, 1, JsonSerializer.SerializeToUtf8Bytes(command with { Nonce = Guid.NewGuid().ToString("N") }, DiscordJson.Default.DiscordCommand), ct);
                            sentPayload = payload;
                        }
                        await Task.Delay(TimeSpan.FromSeconds(3), ct);
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (TimeoutException) { }
                catch (InvalidDataException) { }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
                // Reached after a failure (including the 3-second exchange timeout) or once the
                // activity turns null and the connection is disposed; it reconnects after 10
                // seconds.
                await Task.Delay(TimeSpan.FromSeconds(10), ct);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }

        DiscordActivity? CurrentActivity()
        {
            var launcher = launcherActivity();
            if (launcher is null) return null;
            var context = Volatile.Read(ref currentGame);
            // While a game is registered, the launcher's activity only switches publishing on or
            // off.
            return context is null ? launcher : Activity(ReadStatus(context.StatusFile), context.Nickname);
        }
    }

    public static DiscordActivity Activity(string text, string nick)
    {
        // The text holds a place name, then 'current/maximum' players, then JSON. For example,
        // 'Остров\n12/40\n{…BATTLE…}' gives the state '⚔️ В бою • 🎯 Остров' and the details '🪖
        // Разведчик • 🚩 Север • 👥 12/40 онлайн'.
        var parts = text.Split('\n');
        MatchStatus? status = null;
        if (parts.Length >= 3) try { status = JsonSerializer.Deserialize(parts[2], MatchJson.Default.MatchStatus); } catch (JsonException) { }
        // Malformed JSON or any other version falls back to the generic phase text.
        if (status?.Version != 2) status = null;
        string value = status?.Phase switch { "LOBBY" => "⏳ Ожидает бой", "STAGING" => "🛠️ Подготовка", "BATTLE" => "⚔️ В бою", "RESULTS" => "🏆 Итоги матча", _ => "🎮 Играет на сервере" };
        if (!string.IsNullOrWhiteSpace(parts[0])) value += " • 🎯 " + parts[0];
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(status?.Role)) details.Add("🪖 " + Bound(status.Role, 40));
        if (!string.IsNullOrWhiteSpace(status?.Faction)) details.Add("🚩 " + Bound(status.Faction, 28));
        // Shown only for two unsigned numbers with a non-zero maximum and current not above it, so
        // '50/40' or '12' is skipped.
        if (parts.Length > 1) { var players = parts[1].Trim().Split('/'); if (players.Length == 2 && uint.TryParse(players[0], out var current) && uint.TryParse(players[1], out var maximum) && maximum > 0 && current <= maximum) details.Add($"👥 {current}/{maximum} онлайн"); }
        // The nickname appears only when there is nothing else to show.
        if (details.Count == 0) details.Add("👤 " + nick);
        string state = Bound(value, 128);
        string detailsText = Bound(string.Join(" • ", details), 128);
        return new DiscordActivity(state, detailsText, new("logo", "Project Minecraft", "playing", "В игре"), [new DiscordButton("🔗 Присоединиться", "https://t.me/example_channel")], status?.EndsAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? new DiscordTime(status.EndsAt) : null);
    }
    /// <summary>
    /// Drops control runes and caps the UTF-8 size at maximum bytes. When the next rune would pass
    /// maximum−3, the three-byte '…' is appended instead. With 40 and Cyrillic text at 2 bytes per
    /// letter, 18 letters take 36 bytes, and the 19th would make 38 &gt; 37, so the result is 18
    /// letters plus '…'.
    /// </summary>
    private static string Bound(string value, int maximum = 128)
    {
        var result = new StringBuilder();
        int size = 0;
        foreach (var rune in value.EnumerateRunes().Where(r => !Rune.IsControl(r)))
        {
            if (size + rune.Utf8SequenceLength > maximum - 3) return result + "…";
            result.Append(rune.ToString());
            size += rune.Utf8SequenceLength;
        }
        return result.ToString().Trim();
    }
    private static string ReadStatus(string path)
    {
        SafeFiles.AssertNoLinks(path);
        // A missing file, one over 64 KiB or a read failure yields "", which Activity renders as
        // the generic status with the nickname.
        if (!File.Exists(path) || new FileInfo(path).Length > 65536) return "";
        try { return File.ReadAllText(path); } catch (IOException) { return ""; }
    }
    /// <summary>
    /// Tries indices 0–9 in turn. On Windows each named pipe gets 150 ms. Elsewhere the socket is
    /// looked for in XDG_RUNTIME_DIR (or /tmp), its app/com.discordapp.Discord and snap.discord
    /// subdirectories, then /tmp.
    /// </summary>
    private static async Task<Stream> ConnectAsync(CancellationToken ct)
    {
        for (int i = 0; i < 10; i++)
        {
            if (OperatingSystem.IsWindows())
            {
                var pipe = new System.IO.Pipes.NamedPipeClientStream(".", "discord-ipc-" + i, System.IO.Pipes.PipeDirection.InOut, System.IO.Pipes.PipeOptions.Asynchronous);
                // After a timeout the next index is tried, so the Unix branch runs only off
                // Windows.
                try { await pipe.ConnectAsync(150, ct); return pipe; } catch (TimeoutException) { pipe.Dispose(); continue; }
            }
            string runtime = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "/tmp";
            foreach (var directory in new[] { runtime, Path.Combine(runtime, "app/com.discordapp.Discord"), Path.Combine(runtime, "snap.discord"), "/tmp" })
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
                try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(Path.Combine(directory, "discord-ipc-" + i)), ct); return new NetworkStream(socket, ownsSocket: true); }
                catch (SocketException) { socket.Dispose(); }
            }
        }
        // RunLauncherAsync catches this as a connection failure.
        throw new IOException("Discord не запущен.");
    }
    /// <summary>
    /// Sends one frame: an 8-byte little-endian header with the opcode and body length, then the
    /// body. It reads frames until a reply other than opcode 3 arrives. An opcode 3 reply is echoed
    /// back as opcode 4 with the same body. Opcode 2, or a length outside 0..65536, throws
    /// IOException.
    /// </summary>
    private static async Task ExchangeAsync(Stream stream, int opcode, byte[] body, CancellationToken ct)
    {
        // When this 3-second limit expires, it surfaces as an OperationCanceledException while ct
        // is not cancelled, and the caller reconnects.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct); timeout.CancelAfter(TimeSpan.FromSeconds(3));
        var header = new byte[8]; BinaryPrimitives.WriteInt32LittleEndian(header, opcode); BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), body.Length);
        await stream.WriteAsync(header, timeout.Token); await stream.WriteAsync(body, timeout.Token);
        while (true) { await stream.ReadExactlyAsync(header, timeout.Token); int op = BinaryPrimitives.ReadInt32LittleEndian(header), n = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)); if (n is < 0 or > 65536 || op == 2) throw new IOException("Discord IPC closed."); var reply = new byte[n]; await stream.ReadExactlyAsync(reply, timeout.Token); if (op != 3) return; BinaryPrimitives.WriteInt32LittleEndian(header, 4); await stream.WriteAsync(header, timeout.Token); await stream.WriteAsync(reply, timeout.Token); }
    }
}
