/*
 * Records for the chat app's IPC payloads, serialized through DiscordJson: a hello with a version
 * and client id, and a command carrying a process id and an activity.
 */
using System.Text.Json.Serialization;

namespace Rallaria.Platform;

// The chat app's IPC messages: snake_case names, and an activity without an end time leaves
// "timestamps" out.
public sealed record DiscordHello(int V, string ClientId);
/// <summary>
/// The reply carries the command's Nonce back; the chat-app server in stubs copies it into each
/// answer.
/// </summary>
public sealed record DiscordCommand(string Cmd, DiscordArgs Args, string Nonce);
public sealed record DiscordArgs(int Pid, DiscordActivity Activity);
public sealed record DiscordActivity(string State, string Details, DiscordAssets Assets, DiscordButton[] Buttons, DiscordTime? Timestamps);
public sealed record DiscordAssets(string LargeImage, string LargeText, string SmallImage, string SmallText);
public sealed record DiscordButton(string Label, string Url);
public sealed record DiscordTime(long End);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(DiscordHello))]
[JsonSerializable(typeof(DiscordCommand))]
internal sealed partial class DiscordJson : JsonSerializerContext;
