// Stand-in for the local chat app (a host program, not part of this project): listens on
// $XDG_RUNTIME_DIR/discord-ipc-0, answers the handshake and each command with a frame, echoes
// pings and prints every activity it receives. Run: dotnet run stubs/chat-app.cs
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

string path = Path.Combine(Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? "/tmp", "discord-ipc-0");
File.Delete(path);
using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
listener.Bind(new UnixDomainSocketEndPoint(path));
listener.Listen();
Console.WriteLine("chat app listening on " + path);
var print = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
while (true)
{
    Socket client = await listener.AcceptAsync();
    _ = Task.Run(async () =>
    {
        await using var stream = new NetworkStream(client, ownsSocket: true);
        var header = new byte[8];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                int op = BinaryPrimitives.ReadInt32LittleEndian(header);
                var body = new byte[BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4))];
                await stream.ReadExactlyAsync(body);
                JsonNode? message = JsonNode.Parse(body);
                // Handshake and commands are answered with a frame of opcode 1, a ping with its pong.
                JsonNode? reply;
                if (op == 0) { Console.WriteLine("handshake: " + message?.ToJsonString(print)); reply = new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY", ["data"] = new JsonObject { ["v"] = 1 } }; }
                else if (op == 1) { Console.WriteLine("activity: " + message?["args"]?["activity"]?.ToJsonString(print)); reply = new JsonObject { ["cmd"] = message?["cmd"]?.GetValue<string>(), ["data"] = message?["args"]?["activity"]?.DeepClone(), ["evt"] = null, ["nonce"] = message?["nonce"]?.GetValue<string>() }; }
                else if (op == 3) reply = message;
                else break;
                byte[] bytes = Encoding.UTF8.GetBytes(reply?.ToJsonString() ?? "null");
                BinaryPrimitives.WriteInt32LittleEndian(header, op == 3 ? 4 : 1);
                BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), bytes.Length);
                await stream.WriteAsync(header);
                await stream.WriteAsync(bytes);
            }
        }
        catch (Exception error) when (error is IOException or EndOfStreamException or JsonException) { }
        Console.WriteLine("connection closed");
    });
}
