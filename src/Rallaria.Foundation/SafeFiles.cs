using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Rallaria.Foundation;

public static class SafeFiles
{
    /// <summary>
    /// Returns a bundle-relative path unchanged. Empty, rooted, backslashed paths and empty, "." or
    /// ".." segments are refused, so a joined path can never leave its root.
    /// </summary>
    public static string Relative(string path)
    {
        if (string.IsNullOrEmpty(path) || Path.IsPathRooted(path) || path.Contains('\\') || path.Split('/').Any(x => x is "" or "." or "..")) throw new InvalidDataException("Недопустимый путь: " + path);
        return path;
    }

    public static string Join(string root, string relative) => Path.Combine(Path.GetFullPath(root), Relative(relative));

    /// <summary>A missing path passes; only an existing link is refused.</summary>
    public static void AssertNoLinks(string path)
    {
        if (new FileInfo(path).LinkTarget != null) throw new InvalidDataException("Ссылка вместо файла: " + path);
    }

    public static async Task<bool> MatchesAsync(string path, long size, string sha256, CancellationToken ct)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length != size) return false;
        await using var input = info.OpenRead();
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, ct)) == sha256;
    }

    public static bool IsHash(string value) => value.Length == 64 && value.All(char.IsAsciiHexDigitLower);

    public static void PrivateDirectory(string path)
    {
        if (OperatingSystem.IsLinux()) Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        else Directory.CreateDirectory(path);
    }

    /// <summary>
    /// The bytes reach the disk in a temporary file beside the target before the move, so the
    /// target is either the old file or the whole new one.
    /// </summary>
    public static void AtomicWrite(string path, byte[] bytes)
    {
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write))
        {
            output.Write(bytes);
            output.Flush(true);
        }
        File.Move(temporary, path, true);
    }

    /// <summary>Makes the renames inside a folder durable; only Linux needs the folder itself synced.</summary>
    public static void SyncDirectory(string path)
    {
        if (!OperatingSystem.IsLinux()) return;
        int fd = open(path, 0);
        if (fd < 0) throw new IOException("Не удалось открыть папку: " + path);
        try { if (fsync(fd) != 0) throw new IOException("Не удалось записать папку: " + path); }
        finally { close(fd); }
    }

    [DllImport("libc", SetLastError = true)] private static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] private static extern int fsync(int fd);
    [DllImport("libc")] private static extern int close(int fd);
}
