using System.Runtime.InteropServices;

namespace Rallaria.Foundation;

public static class BuildInfo
{
    /// <summary>The two platforms that bundles are packed for; any non-Windows system boots Linux bundles.</summary>
    public static string Platform => OperatingSystem.IsWindows() ? "windows-x64" : "linux-x64";
}

public sealed record AppPaths(string Launcher)
{
    /// <summary>The launcher keeps its data in "launcher" beside its own file.</summary>
    public static AppPaths Current(string? processPath) => new(Path.Combine(Path.GetDirectoryName(processPath) ?? AppContext.BaseDirectory, "launcher"));
}

public static class ProcessIdentity
{
    private const int PR_SET_NAME = 15;

    public static void SetLauncherName()
    {
        if (OperatingSystem.IsLinux()) prctl(PR_SET_NAME, "launcher", 0, 0, 0);
    }

    [DllImport("libc")] private static extern int prctl(int option, string name, nint arg3, nint arg4, nint arg5);
}
