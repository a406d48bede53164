// Drives the rich presence as the launcher does, against the chat app (or stubs/chat-app.cs):
// the launcher's activity first, then a game's status file overrides it. Run: dotnet run examples/presence.cs
#:project ../src/Rallaria.Platform/Rallaria.Platform.csproj
using Rallaria.Platform;

var presence = new DiscordPresence();
using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(10));
var launcher = new DiscordActivity("В лаунчере", "Выбирает сервер", new("logo", "Rallaria", "idle", "Лаунчер"), [], null);
Task publishing = presence.RunLauncherAsync(() => launcher, stop.Token);
await Task.Delay(TimeSpan.FromSeconds(2));

string profile = Directory.CreateTempSubdirectory("rallaria-profile-").FullName;
long ends = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeSeconds();
File.WriteAllText(Path.Combine(profile, ".discord-presence"), $"Остров\n12/40\n{{\"version\":2,\"phase\":\"BATTLE\",\"role\":\"Разведчик\",\"faction\":\"Север\",\"endsAt\":{ends}}}");
await presence.RunAsync(profile, "player", stop.Token);
await publishing;
Console.WriteLine("status file removed: " + !File.Exists(Path.Combine(profile, ".discord-presence")));
Directory.Delete(profile);
