using System.Text;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// Small append-only launcher event log. This is deliberately separate from game logs and sync logs
/// so crashes and assets/mod sync failures can be audited independently on recipient machines.
/// </summary>
public static class LauncherLogService
{
    private static readonly object Gate = new();

    public static string LogPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiraiLauncher", "logs", "launcher.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Error(string message, Exception? ex = null)
    {
        var suffix = ex is null ? message : $"{message} | {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}";
        Write("ERROR", suffix);
    }

    private static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                var path = LogPath;
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                RotateIfNeeded(path);
                var line = $"[{DateTimeOffset.Now:O}] [{level}] {message}{Environment.NewLine}";
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never be the reason the launcher fails.
        }
    }

    private static void RotateIfNeeded(string path)
    {
        if (!File.Exists(path)) return;
        var info = new FileInfo(path);
        if (info.Length < 4L * 1024 * 1024) return;
        var old = path + ".1";
        if (File.Exists(old)) File.Delete(old);
        File.Move(path, old);
    }
}
