/*
 * Tests Bundle's pack, extract and bounded-copy paths in a private temporary folder. Each test
 * packs a small payload onto a 100-byte zero host. It checks the manifest, contents and Unix modes
 * of the extracted files, and that a matching folder is reused and a changed one replaced. It also
 * checks that a wrong platform, a bare host, a flipped byte or an escaping manifest path raises
 * InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Rallaria.Foundation;

// The launcher and presence tests run its shell stand-in and Unix sockets.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

public sealed class BundleTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("rallaria-bundle-").FullName;
    private string Versions => Path.Combine(dir, "versions");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>
    /// Packs run.sh and a nested lib/data.txt for linux-x64 as version 1.2.3, with run.sh as the
    /// entry point.
    /// </summary>
    private async Task<string> PackAsync()
    {
        string payload = Path.Combine(dir, "payload"), host = Path.Combine(dir, "host"), output = Path.Combine(dir, "packed");
        Directory.CreateDirectory(Path.Combine(payload, "lib"));
        File.WriteAllText(Path.Combine(payload, "run.sh"), "#!/bin/sh\n");
        File.WriteAllText(Path.Combine(payload, "lib/data.txt"), "data");
        File.WriteAllBytes(host, new byte[100]);
        await Bundle.PackAsync(host, payload, output, "1.2.3", "linux-x64", "run.sh");
        return output;
    }

    [Fact]
    public async Task ExtractsReusesAnIdenticalFolderAndReplacesAChangedOne()
    {
        string packed = await PackAsync();
        var (manifest, folder) = await Bundle.ExtractAsync(packed, Versions, "linux-x64");
        Assert.Equal(("1.2.3", "run.sh"), (manifest.Version, manifest.EntryPoint));
        string data = Path.Combine(folder, "lib/data.txt");
        Assert.Equal("data", File.ReadAllText(data));
        // Only the entry script gets the user execute bit; the data file stays non-executable.
        Assert.True(File.GetUnixFileMode(Path.Combine(folder, "run.sh")).HasFlag(UnixFileMode.UserExecute));
        Assert.False(File.GetUnixFileMode(data).HasFlag(UnixFileMode.UserExecute));

        // The backdated write time survives a second extraction, which proves the matching folder
        // was reused, not rewritten.
        DateTime old = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(data, old);
        Assert.Equal(folder, (await Bundle.ExtractAsync(packed, Versions, "linux-x64")).directory);
        Assert.Equal(old, File.GetLastWriteTimeUtc(data));

        // Editing a file breaks the match, so the folder is rewritten at the same path and the old
        // one is moved aside under a ".corrupt-" name with the edit kept.
        File.WriteAllText(data, "changed");
        Assert.Equal(folder, (await Bundle.ExtractAsync(packed, Versions, "linux-x64")).directory);
        Assert.Equal("data", File.ReadAllText(data));
        string aside = Assert.Single(Directory.GetDirectories(Versions, "*.corrupt-*"));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(aside, "lib/data.txt")));
    }

    [Fact]
    public async Task RefusesDamagedForeignAndEscapingBundles()
    {
        string packed = await PackAsync();
        // Asking for windows-x64 is refused, and so is the bare host, which has nothing appended.
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.ExtractAsync(packed, Versions, "windows-x64"));
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.ExtractAsync(Path.Combine(dir, "host"), Versions, "linux-x64"));
        byte[] damaged = File.ReadAllBytes(packed);
        // Offset 150 lies past the 100-byte host, so the changed byte breaks the appended data's
        // hash.
        damaged[150] ^= 0xFF;
        File.WriteAllBytes(packed, damaged);
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.ExtractAsync(packed, Versions, "linux-x64"));

        // A well-formed bundle whose manifest names a path outside the extraction folder.
        var archive = new MemoryStream();
        using (var zip = new ZipArchive(archive, ZipArchiveMode.Create, true))
        using (var json = new StreamWriter(zip.CreateEntry("bundle.json").Open()))
            json.Write($$"""{"Schema":1,"Version":"1.0","Platform":"linux-x64","EntryPoint":"../run.sh","Files":[{"Path":"../run.sh","Size":0,"Sha256":"{{Convert.ToHexStringLower(SHA256.HashData([]))}}","Executable":true}]}""");
        // Hand-built footer: the marker in bytes 0 to 7, the host length 100 at offset 8, the
        // archive length at 16 and the archive's SHA-256 from 24. Only the ".." paths are wrong.
        byte[] footer = new byte[Bundle.FooterSize];
        Encoding.ASCII.GetBytes("PJMBND01").CopyTo(footer, 0);
        BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(8), 100);
        BinaryPrimitives.WriteInt64LittleEndian(footer.AsSpan(16), archive.Length);
        SHA256.HashData(archive.ToArray()).CopyTo(footer, 24);
        File.WriteAllBytes(packed, [.. new byte[100], .. archive.ToArray(), .. footer]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.ExtractAsync(packed, Versions, "linux-x64"));
    }

    [Fact]
    public async Task CopyBoundedCopiesTheDeclaredLengthAndRefusesOverrunAndShortStreams()
    {
        var output = new MemoryStream();
        long reported = 0;
        await Bundle.CopyBoundedAsync(new MemoryStream(new byte[300_000]), output, 300_000, default, n => reported = n);
        Assert.Equal((300_000L, 300_000L), (output.Length, reported));
        // With a limit of 10, an 11-byte source is an overrun and a 9-byte source is too short.
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.CopyBoundedAsync(new MemoryStream(new byte[11]), new MemoryStream(), 10, default));
        await Assert.ThrowsAsync<InvalidDataException>(() => Bundle.CopyBoundedAsync(new MemoryStream(new byte[9]), new MemoryStream(), 10, default));
    }
}
