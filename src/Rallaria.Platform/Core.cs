using System.Text.Json.Serialization;

namespace Rallaria.Core;

/// <summary>Shows a running game's status while the game runs for the given profile folder.</summary>
public interface IGamePresence
{
    Task RunAsync(string profileRoot, string nickname, CancellationToken ct);
}

/// <summary>The game's match status, the JSON third line of its status file; EndsAt is in Unix seconds.</summary>
public sealed record MatchStatus(int Version, string? Phase, string? Role, string? Faction, long EndsAt);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(MatchStatus))]
internal sealed partial class MatchJson : JsonSerializerContext;
