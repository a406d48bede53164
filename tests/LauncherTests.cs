/*
 * Runs the published launcher as a real process. A class fixture publishes it once. Each test
 * packs a payload onto it and may seed the data folder with an update named by its SHA-256 and a
 * state.json. It then compares the exit code and combined output. The tests cover argument
 * passing, update handover and rejection, restart code 42, and the single-instance lock.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Rallaria.Foundation;

/// <summary>Publishes the launcher once, as the README's start command does.</summary>
public sealed class PublishedLauncher
{
    /// <summary>
    /// Walks up from the test's base directory until a folder holding Rallaria.slnx is found.
    /// </summary>
    public static readonly string Repository = FindRepository(AppContext.BaseDirectory);
    public readonly string Host = Path.Combine(Directory.CreateTempSubdirectory("rallaria-host-").FullName, "Rallaria.Launcher");

    public PublishedLauncher()
    {
        using var publish = Process.Start("dotnet", ["publish", Path.Combine(Repository, "src", "Rallaria.Launcher"), "-o", Path.GetDirectoryName(Host)!])!;
        publish.WaitForExit();
        Assert.Equal(0, publish.ExitCode);
    }

    private static string FindRepository(string directory) => File.Exists(Path.Combine(directory, "Rallaria.slnx")) ? directory : FindRepository(Path.GetDirectoryName(directory)!);
}

public sealed class LauncherTests(PublishedLauncher launcher) : IClassFixture<PublishedLauncher>, IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("rallaria-launcher-").FullName;
    /// <summary>
    /// AppPaths.Current puts data in "launcher" beside the running file, and packed outputs are
    /// written into dir.
    /// </summary>
    private string Data => Path.Combine(dir, "launcher");

    public void Dispose() => Directory.Delete(dir, true);

    /// <summary>Packs the interface stand-in, or a payload whose entry point runs the given script, onto the launcher.</summary>
    private async Task<string> PackAsync(string name, string? script = null)
    {
        string payload = Path.Combine(PublishedLauncher.Repository, "stubs/interface");
        if (script != null)
        {
            payload = Path.Combine(dir, name + "-payload");
            Directory.CreateDirectory(payload);
            File.WriteAllText(Path.Combine(payload, "run.sh"), "#!/bin/sh\n" + script);
        }
        string output = Path.Combine(dir, name);
        await Bundle.PackAsync(launcher.Host, payload, output, "1.0.0", "linux-x64", "run.sh");
        return output;
    }

    private async Task<string> StoreUpdateAsync(string script, bool booting = false)
    {
        // The file is named by the lowercase SHA-256 of its whole content, which
        // UpdateStore.ResolveAsync recomputes before booting.
        string packed = await PackAsync("update-" + Guid.NewGuid().ToString("N"), script);
        string hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(packed)));
        Directory.CreateDirectory(Path.Combine(Data, "updates"));
        File.Move(packed, Path.Combine(Data, "updates", hash), true);
        // Makes the update Current; booting also sets Booting, as a launch that never confirmed
        // its start would leave it.
        File.WriteAllText(Path.Combine(Data, "state.json"), $$"""{"Current":"{{hash}}","Booting":{{(booting ? $"\"{hash}\"" : "null")}}}""");
        return hash;
    }

    /// <summary>Runs a packed launcher; the output is its standard output, then its standard error.</summary>
    private static async Task<(int code, string output)> RunAsync(string file, params string[] args)
    {
        var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info)!;
        // Standard error is read alongside standard output, so a child filling one pipe cannot
        // stall the other.
        Task<string> error = process.StandardError.ReadToEndAsync();
        // Read to the end, so the output of a restarted launcher, which shares the pipe, is included.
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output + await error);
    }

    [Fact]
    public async Task BootsTheBuiltInBundleWithItsArgumentsAndExitCode()
    {
        // The built-in payload echoes its arguments and exits with the first one, here 7.
        Assert.Equal((7, "interface: 7 a b\n"), await RunAsync(await PackAsync("rallaria"), "7", "a b"));
    }

    [Fact]
    public async Task BootsTheSelectedUpdateAndRejectsAFailingOne()
    {
        string packed = await PackAsync("rallaria");
        // The handshake writes RALLARIA_BOOT_NONCE into the path named by RALLARIA_BOOT_READY.
        // After it, the update's output and exit code 5 pass through.
        const string good = "printf '%s' \"$RALLARIA_BOOT_NONCE\" > \"$RALLARIA_BOOT_READY\"\necho \"update: $*\"\nexit 5\n";
        await StoreUpdateAsync(good);
        Assert.Equal((5, "update: 1\n"), await RunAsync(packed, "1"));
        // The child hands over and exits while the launcher still reads the ready path, a FIFO that a leftover process holds open.
        await StoreUpdateAsync("mkfifo \"$RALLARIA_BOOT_READY.f\"; mv \"$RALLARIA_BOOT_READY.f\" \"$RALLARIA_BOOT_READY\"; exec 3<>\"$RALLARIA_BOOT_READY\"; sleep 0.3\nprintf '%s' \"$RALLARIA_BOOT_NONCE\" > \"$RALLARIA_BOOT_READY.t\"; mv \"$RALLARIA_BOOT_READY.t\" \"$RALLARIA_BOOT_READY\"; sleep 0.5 &\necho \"update: $*\"\nexit 5\n");
        Assert.Equal((5, "update: 1\n"), await RunAsync(packed, "1"));

        // No handshake, a file that no longer has its hash, and a Booting mark from a launch that died.
        foreach (var (script, booting, damage) in new[] { ("exit 0\n", false, false), (good, false, true), (good, true, false) })
        {
            string hash = await StoreUpdateAsync(script, booting);
            if (damage) File.AppendAllText(Path.Combine(Data, "updates", hash), "x");
            Assert.Equal((3, "interface: 3\n"), await RunAsync(packed, "3"));
            Assert.False(File.Exists(Path.Combine(Data, "updates", hash)));
            Assert.Equal(new BootState(null, null), new UpdateStore(Data, "", "", "linux-x64").ReadState());
        }
        Assert.True(File.Exists(Path.Combine(Data, "startup-error.txt")));
    }

    [Fact]
    public async Task Exit42RestartsTheLauncher()
    {
        // Exit code 42 starts the launcher again without arguments, hence the empty second line
        // and the final exit code 0.
        Assert.Equal((0, "interface: 42\ninterface: \n"), await RunAsync(await PackAsync("rallaria"), "42"));
    }

    [Fact]
    public async Task ASecondInstanceExitsWithTheLockError()
    {
        string packed = await PackAsync("rallaria");
        Directory.CreateDirectory(Data);
        // Holding instance.lock with FileShare.None makes the launcher's lock fail, so it exits
        // with 1 and names the file.
        using (new FileStream(Path.Combine(Data, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
        {
            var (code, output) = await RunAsync(packed, "0");
            Assert.Equal(1, code);
            Assert.Contains("instance.lock", output);
        }
    }
}
