/*
 * Packs a payload directory into a zip archive, appends it to a host executable and adds a
 * fixed-size footer, and on the other side locates, verifies and unpacks that archive into a
 * per-content directory. PackAsync writes host bytes, then zip bytes, then the footer holding the
 * magic, the zip's offset and length, and its SHA-256. ExtractAsync reads the footer from the
 * file's end, checks the digest, runs Validate against the manifest and zip, and unpacks into a
 * staging directory that is moved into place only after every file is written and rehashed.
 * CopyBoundedAsync and ReadWithIdleTimeoutAsync limit each copy to its declared size and each read
 * to a 60-second idle period.
 */
using System.IO.Compression;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Rallaria.Foundation;

public sealed record BundleEntry(string Path, long Size, string Sha256, bool Executable);
public sealed record BundleManifest(int Schema, string Version, string Platform, string EntryPoint, BundleEntry[] Files);
public static class Bundle
{
    /// <summary>
    /// Footer layout is 8 bytes of magic, an 8-byte payload offset at byte 8, an 8-byte payload
    /// length at byte 16 and a 32-byte SHA-256 at byte 24, giving 8 + 8 + 8 + 32 = 56.
    /// </summary>
    public const int FooterSize = 56;
    public const long MaxBytes = 512L * 1024 * 1024;
    private static ReadOnlySpan<byte> Magic => "PJMBND01"u8;

    public static async Task PackAsync(string host, string payload, string output, string version, string platform, string entryPoint, CancellationToken ct = default)
    {
        if (!Version.TryParse(version, out _) || platform is not ("linux-x64" or "windows-x64")) throw new InvalidDataException("Invalid bundle identity.");
        // Ordinal sorting fixes the entry order, so the same payload yields entries in the same
        // order on any machine.
        string[] files = Directory.GetFiles(payload, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToArray();
        var entries = new List<BundleEntry>();
        foreach (string source in files)
        {
            SafeFiles.AssertNoLinks(source);
            string relative = SafeFiles.Relative(Path.GetRelativePath(payload, source).Replace('\\', '/'));
            // These two names are written by the packer itself, so a payload file with either name
            // would collide with them.
            if (relative is "bundle.json" or "build-markers.txt") throw new InvalidDataException("Reserved bundle path.");
            await using var input = File.OpenRead(source);
            string hash = Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct));
            // Only the entry point and files ending in ".so" are flagged executable; extraction
            // grants execute permission from this flag alone.
            entries.Add(new(relative, input.Length, hash, relative == entryPoint || relative.EndsWith(".so", StringComparison.Ordinal)));
        }
        if (!entries.Any(x => x.Path == entryPoint)) throw new InvalidDataException("Bundle entry point missing.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        string temporary = output + ".zip.tmp";
        bool created = false;
        try
        {
            using (ZipArchive zip = ZipFile.Open(temporary, ZipArchiveMode.Create))
            {
                foreach (BundleEntry item in entries)
                {
                    ZipArchiveEntry target = zip.CreateEntry(item.Path, CompressionLevel.Optimal);
                    // A constant timestamp keeps the archive bytes independent of when the pack
                    // runs.
                    target.LastWriteTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                    await using var input = File.OpenRead(SafeFiles.Join(payload, item.Path));
                    await using var entryStream = target.Open();
                    await input.CopyToAsync(entryStream, ct);
                }
                ZipArchiveEntry manifest = zip.CreateEntry("bundle.json", CompressionLevel.NoCompression);
                manifest.LastWriteTime = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                await using (Stream json = manifest.Open()) await JsonSerializer.SerializeAsync(json, new BundleManifest(1, version, platform, entryPoint, [.. entries]), BundleJson.Default.BundleManifest, ct);
                ZipArchiveEntry markers = zip.CreateEntry("build-markers.txt", CompressionLevel.NoCompression);
                markers.LastWriteTime = manifest.LastWriteTime;
                await using (Stream txt = markers.Open()) await txt.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"PMLVER={version};PJMACSEQ=2026090901;https://launcher.example\nb241c3efdc832ac81a3f61b1347a241644e66e268fa6efe2bfcd578f43e24e6d\nefb831b7209efd9034c93ab89d93e9e6d00830eb9ef5b0d68d55a65bcfa45eca\n"), ct);
            }
            await using var compressed = File.OpenRead(temporary);
            if (compressed.Length > MaxBytes) throw new InvalidDataException("Bundle too large.");
            byte[] digest = await SHA256.HashDataAsync(compressed, ct);
            // Hashing consumed the stream, so it is rewound before being copied into the output.
            compressed.Position = 0;
            await using var launcher = File.OpenRead(host);
            // CreateNew fails if the output exists, and only after it succeeds is the created flag
            // set, so the catch below deletes only a file this call made.
            await using var outputStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write);
            created = true;
            await launcher.CopyToAsync(outputStream, ct);
            await compressed.CopyToAsync(outputStream, ct);
            byte[] footer = new byte[FooterSize];
            Magic.CopyTo(footer);
            // The host is copied first, so its length is exactly the offset where the zip starts
            // in the output.
            BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(8), launcher.Length);
            BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(16), compressed.Length);
            digest.CopyTo(footer, 24);
            await outputStream.WriteAsync(footer, ct);
            outputStream.Flush(true);
            // Sets mode 0755 so the combined binary can be run directly.
            if (OperatingSystem.IsLinux()) File.SetUnixFileMode(output, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch when (created) { File.Delete(output); throw; }
        finally { File.Delete(temporary); }
    }

    public static async Task<(BundleManifest manifest, string directory)> ExtractAsync(string binary, string versionsRoot, string platform, CancellationToken ct = default)
    {
        SafeFiles.AssertNoLinks(binary);
        await using var file = File.OpenRead(binary);
        // A file shorter than the footer cannot contain a bundle at all.
        if (file.Length < FooterSize) throw new InvalidDataException("Отсутствует встроенный пакет.");
        byte[] footer = new byte[FooterSize];
        file.Position = file.Length - FooterSize;
        await file.ReadExactlyAsync(footer, ct);
        if (!footer.AsSpan(0, 8).SequenceEqual(Magic)) throw new InvalidDataException("Неизвестный формат пакета.");
        long payloadStart = BinaryPrimitives.ReadInt64LittleEndian(footer.AsSpan(8));
        long payloadLength = BinaryPrimitives.ReadInt64LittleEndian(footer.AsSpan(16));
        // The payload must sit directly before the footer. For example, a 1000-byte host plus a
        // 5000-byte zip gives a 6056-byte file, and 6056 - 56 - 1000 must equal the stored length
        // of 5000.
        if (payloadStart < 64 || payloadLength < 0 || payloadLength > MaxBytes || payloadStart > file.Length - FooterSize || payloadLength != file.Length - FooterSize - payloadStart) throw new InvalidDataException("Неверный размер пакета.");
        file.Position = payloadStart;
        // The cast cannot overflow because the length was capped at MaxBytes (512 MiB) above; the
        // whole payload is held in memory.
        byte[] bytes = new byte[(int)payloadLength];
        await file.ReadExactlyAsync(bytes, ct);
        // Compares the 32-byte digest of the payload with footer bytes 24 through 55.
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(bytes), footer.AsSpan(24))) throw new InvalidDataException("Встроенный пакет повреждён.");
        using var zip = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        ZipArchiveEntry manifestEntry = zip.GetEntry("bundle.json") ?? throw new InvalidDataException("Манифест пакета отсутствует.");
        if (manifestEntry.Length > 1024 * 1024) throw new InvalidDataException("Манифест пакета слишком велик.");
        await using Stream manifestStream = manifestEntry.Open();
        BundleManifest manifest = await JsonSerializer.DeserializeAsync(manifestStream, BundleJson.Default.BundleManifest, ct) ?? throw new InvalidDataException("Манифест пакета пуст.");
        // Validate throws unless the manifest and the zip list exactly the same files with
        // matching sizes, so later GetEntry calls cannot return null.
        Validate(manifest, zip, platform);
        SafeFiles.PrivateDirectory(versionsRoot);
        string hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The target directory is named by the payload digest, so an identical bundle maps to the
        // same directory and is reused.
        string destination = SafeFiles.Join(versionsRoot, hash);
        if (Directory.Exists(destination))
        {
            if (await ExistingMatchesAsync(destination, manifest, ct)) return (manifest, destination);
            // A mismatching directory is renamed aside with a unique suffix rather than deleted,
            // freeing the name for a fresh extraction.
            Directory.Move(destination, destination + ".corrupt-" + Guid.NewGuid().ToString("N"));
            SafeFiles.SyncDirectory(versionsRoot);
        }
        // A unique staging name keeps concurrent or interrupted extractions from writing into each
        // other or into the final directory.
        string staging = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        SafeFiles.PrivateDirectory(staging);
        try
        {
            foreach (BundleEntry entry in manifest.Files)
            {
                ct.ThrowIfCancellationRequested();
                string target = SafeFiles.Join(staging, entry.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                await using (Stream input = zip.GetEntry(entry.Path)!.Open())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write))
                {
                    // The copy stops with an error if the entry yields more or fewer bytes than
                    // the manifest declares.
                    await CopyBoundedAsync(input, output, entry.Size, ct);
                    output.Flush(true);
                }
                // Each written file is rehashed from disk before the directory is published.
                if (!await SafeFiles.MatchesAsync(target, entry.Size, entry.Sha256, ct)) throw new InvalidDataException("Файл пакета повреждён: " + entry.Path);
                // Files get owner-only access, with owner execute only where the manifest flags
                // it.
                if (OperatingSystem.IsLinux()) File.SetUnixFileMode(target, UnixFileMode.UserRead | UnixFileMode.UserWrite | (entry.Executable ? UnixFileMode.UserExecute : 0));
            }
            SafeFiles.SyncDirectory(staging);
            // The directory becomes visible under its final name only after all files are written
            // and synced; the finally block then finds no staging directory to remove.
            Directory.Move(staging, destination);
            SafeFiles.SyncDirectory(versionsRoot);
            return (manifest, destination);
        }
        finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
    }

    /// <summary>
    /// Returns true only when every manifest file matches by size and hash and the tree holds no
    /// other files; any InvalidDataException counts as a mismatch.
    /// </summary>
    private static async Task<bool> ExistingMatchesAsync(string root, BundleManifest manifest, CancellationToken ct)
    {
        var expected = manifest.Files.Select(f => f.Path).ToHashSet(StringComparer.Ordinal);
        try
        {
            foreach (BundleEntry entry in manifest.Files)
                if (!await SafeFiles.MatchesAsync(SafeFiles.Join(root, entry.Path), entry.Size, entry.Sha256, ct)) return false;
            var stack = new Stack<string>();
            stack.Push(root);
            while (stack.TryPop(out string? directory))
                foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
                {
                    ct.ThrowIfCancellationRequested();
                    SafeFiles.AssertNoLinks(entry);
                    if (Directory.Exists(entry)) stack.Push(entry);
                    else if (!expected.Remove(Path.GetRelativePath(root, entry).Replace('\\', '/'))) return false;
                }
            return expected.Count == 0;
        }
        catch (InvalidDataException) { return false; }
    }

    private static void Validate(BundleManifest manifest, ZipArchive zip, string platform)
    {
        if (manifest.Schema != 1 || manifest.Platform != platform || !Version.TryParse(manifest.Version, out _) || manifest.Files.Length is 0 or > 2048) throw new InvalidDataException("Несовместимый пакет.");
        // The set ignores case, so two paths differing only in letter case are rejected as
        // duplicates.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long bytes = 0;
        foreach (BundleEntry entry in manifest.Files)
        {
            // The returned value is discarded, so this call matters only through any exception it
            // throws.
            SafeFiles.Relative(entry.Path);
            if (!paths.Add(entry.Path) || entry.Path is "bundle.json" or "build-markers.txt" || entry.Size < 0 || entry.Size > MaxBytes || !SafeFiles.IsHash(entry.Sha256)) throw new InvalidDataException("Неверная запись пакета.");
            // checked turns a wrapping sum of sizes into an exception instead of a small total.
            bytes = checked(bytes + entry.Size);
            if (bytes > MaxBytes) throw new InvalidDataException("Распакованный пакет слишком велик.");
            if (zip.GetEntry(entry.Path)?.Length != entry.Size) throw new InvalidDataException("Размер файла пакета не совпадает.");
        }
        // Rejects a file whose path is a prefix directory of another file. For "a/b/c" the loop
        // tests "a/b", then "a", then stops when no earlier slash remains.
        foreach (string path in paths)
        {
            int separator = path.LastIndexOf('/');
            while (separator > 0)
            {
                if (paths.Contains(path[..separator])) throw new InvalidDataException("Конфликт путей пакета.");
                separator = path.LastIndexOf('/', separator - 1);
            }
        }
        if (!manifest.Files.Any(x => x.Path == manifest.EntryPoint && x.Executable)) throw new InvalidDataException("Нет программы запуска.");
        paths.Add("bundle.json");
        paths.Add("build-markers.txt");
        // Each zip entry must remove one expected name, so unlisted entries fail. The upper 16
        // bits of the external attributes carry Unix mode bits, and file type 0xA000 marks a
        // symbolic link.
        foreach (ZipArchiveEntry entry in zip.Entries)
            if (!paths.Remove(entry.FullName) || ((entry.ExternalAttributes >> 16) & 0xF000) is 0xA000) throw new InvalidDataException("Лишняя запись или ссылка в пакете.");
        // Names left over are listed in the manifest but absent from the zip.
        if (paths.Count != 0) throw new InvalidDataException("Пакет неполон.");
    }

    public static async ValueTask<int> ReadWithIdleTimeoutAsync(Stream input, Memory<byte> buffer, CancellationToken ct)
    {
        // The linked source cancels on either the caller's token or 60 seconds without this single
        // read completing, so a slow but steady stream never times out.
        using var idle = CancellationTokenSource.CreateLinkedTokenSource(ct);
        idle.CancelAfter(TimeSpan.FromSeconds(60));
        return await input.ReadAsync(buffer, idle.Token);
    }

    public static async Task CopyBoundedAsync(Stream input, Stream output, long expected, CancellationToken ct, Action<long>? progress = null)
    {
        byte[] buffer = new byte[128 * 1024];
        long copied = 0;
        int n;
        // Asking for one byte beyond the remaining count detects oversized input. With expected 10
        // and copied 10, one more byte is requested, and any returned byte makes copied 11 and
        // throws.
        while ((n = await ReadWithIdleTimeoutAsync(input, buffer.AsMemory(0, (int)Math.Min(buffer.Length, expected - copied + 1)), ct)) > 0)
        {
            copied += n;
            if (copied > expected) throw new InvalidDataException("Получено больше данных, чем объявлено.");
            await output.WriteAsync(buffer.AsMemory(0, n), ct);
            progress?.Invoke(copied);
        }
        // A stream that ends early leaves copied below expected and is reported as truncated.
        if (copied != expected) throw new InvalidDataException("Загрузка оборвалась.");
    }
}
