/*
 * Starts the bundled interface as a child process under a single-instance lock and checks that it
 * started. The bundle comes from the update store's current version, or from the launcher's own
 * executable when there is none. A version that fails to start is rejected through the store, and
 * the loop tries once more. Exit code 42 from the child starts a new launcher.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Rallaria.Foundation;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        ProcessIdentity.SetLauncherName();
        AppPaths paths = AppPaths.Current(Environment.ProcessPath);
        SafeFiles.PrivateDirectory(paths.Launcher);
        try
        {
            using FileStream instance = new(Path.Combine(paths.Launcher, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            UpdateStore store = new(paths.Launcher, "b241c3efdc832ac81a3f61b1347a241644e66e268fa6efe2bfcd578f43e24e6d", "efbf439c87002ef6813093df3cbf50c6e852eec6fd4abb0826a909e395652072", BuildInfo.Platform);
            BootState state = store.ReadState();
            // A Booting mark left by an earlier run means that version never confirmed its start,
            // so it is rejected before any attempt.
            if (state.Booting != null) store.RejectCurrent();
            string own = Environment.ProcessPath ?? throw new IOException("Не найден файл загрузчика.");
            for (int attempt = 0; attempt < 2; attempt++)
            {
                state = store.ReadState();
                string? selected = state.Current;
                Process? child = null;
                string ready = Path.Combine(paths.Launcher, "ready-" + Guid.NewGuid().ToString("N"));
                string nonce = Guid.NewGuid().ToString("N");
                try
                {
                    // With no current version, the bundle is extracted from the launcher's own
                    // file.
                    string source = selected == null ? own : await store.ResolveAsync(selected, CancellationToken.None);
                    (BundleManifest manifest, string root) = await Bundle.ExtractAsync(source, store.PayloadRoot, BuildInfo.Platform);
                    // Booting is recorded before the child starts, so a crash before confirmation
                    // leaves the mark for the check at startup on the next run.
                    if (selected != null) store.SaveState(state with { Booting = selected });
                    ProcessStartInfo info = new(SafeFiles.Join(root, manifest.EntryPoint)) { UseShellExecute = false, WorkingDirectory = root };
                    foreach (string arg in args) info.ArgumentList.Add(arg);
                    info.Environment["RALLARIA_BOOT_READY"] = ready;
                    info.Environment["RALLARIA_BOOT_NONCE"] = nonce;
                    info.Environment["RALLARIA_BOOT_HOST"] = own;
                    child = Process.Start(info) ?? throw new IOException("Не удалось запустить интерфейс.");
                    // The child has 45 seconds, polled every 100 ms, which gives about 450 checks.
                    DateTime deadline = DateTime.UtcNow.AddSeconds(45);
                    bool healthy = false;
                    while (DateTime.UtcNow < deadline)
                    {
                        // The child must write this run's nonce into this run's ready file; a
                        // leftover file or a different value never counts as healthy. The exit is
                        // read first, so a child that wrote the file and then exited is still seen.
                        bool exited = child.HasExited;
                        if (File.Exists(ready) && File.ReadAllText(ready) == nonce) { healthy = true; break; }
                        if (exited) break;
                        await Task.Delay(100);
                    }
                    if (!healthy) throw new IOException("Новая версия не подтвердила успешный запуск.");
                    // The state is read again before the mark is cleared, so only Booting is
                    // changed.
                    store.SaveState(store.ReadState() with { Booting = null });
                    await child.WaitForExitAsync();
                    if (child.ExitCode == 42)
                    {
                        // The lock is released before the new launcher starts, so the new launcher
                        // can take instance.lock.
                        instance.Dispose();
                        Process.Start(new ProcessStartInfo(own) { UseShellExecute = false });
                        return 0;
                    }
                    return child.ExitCode;
                }
                catch (Exception error) when (error is IOException or InvalidDataException or Win32Exception or JsonException or FormatException)
                {
                    // Kill(true) ends the whole process tree. When the launcher's own bundle
                    // fails, the error is rethrown. Otherwise the current version is rejected and
                    // the loop tries again.
                    if (child != null && !child.HasExited) { child.Kill(true); await child.WaitForExitAsync(); }
                    SafeFiles.AtomicWrite(Path.Combine(paths.Launcher, "startup-error.txt"), Encoding.UTF8.GetBytes(error.Message));
                    if (selected == null) throw;
                    store.RejectCurrent();
                }
                finally
                {
                    child?.Dispose();
                    // Each attempt uses a new ready path, so its file is removed whatever the
                    // outcome.
                    File.Delete(ready);
                }
            }
            // Reached only when both attempts fail.
            return 1;
        }
        catch (IOException error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    }
}
