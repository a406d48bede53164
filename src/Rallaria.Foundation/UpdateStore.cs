using System.Security.Cryptography;
using System.Text.Json;

namespace Rallaria.Foundation;

/// <summary>Current is the hash of the selected update; Booting is set while that update has not yet confirmed its start.</summary>
public sealed record BootState(string? Current, string? Booting);

/// <summary>
/// Stored updates are packed launcher files named by their lowercase SHA-256 under "updates", the
/// selection is kept in "state.json", and extracted bundles go to "payload".
/// </summary>
public sealed class UpdateStore
{
    private readonly string root;

    // The two 64-hex values are taken as the launcher passes them; nothing here gives them a role.
    public UpdateStore(string root, string firstValue, string secondValue, string platform)
    {
        this.root = root;
        PayloadRoot = Path.Combine(root, "payload");
    }

    public string PayloadRoot { get; }
    private string StateFile => Path.Combine(root, "state.json");
    private string UpdateFile(string hash) => SafeFiles.Join(root, "updates/" + hash);

    public BootState ReadState()
    {
        try { return JsonSerializer.Deserialize(File.ReadAllBytes(StateFile), BundleJson.Default.BootState) ?? new(null, null); }
        catch (Exception error) when (error is IOException or JsonException) { return new(null, null); }
    }

    public void SaveState(BootState state) => SafeFiles.AtomicWrite(StateFile, JsonSerializer.SerializeToUtf8Bytes(state, BundleJson.Default.BootState));

    public async Task<string> ResolveAsync(string selected, CancellationToken ct)
    {
        if (!SafeFiles.IsHash(selected)) throw new InvalidDataException("Неверное имя обновления.");
        string path = UpdateFile(selected);
        SafeFiles.AssertNoLinks(path);
        await using (var input = File.OpenRead(path))
            if (Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)) != selected) throw new InvalidDataException("Файл обновления повреждён.");
        return path;
    }

    public void RejectCurrent()
    {
        string? current = ReadState().Current;
        if (current != null && SafeFiles.IsHash(current)) File.Delete(UpdateFile(current));
        SaveState(new(null, null));
    }
}
