/*
 * Builds a support zip by writing generated text and JSON files and tail-capped copies of existing
 * log, crash and runtime files into a fresh temporary folder, then zipping that folder into a
 * support output folder. CreateAsync runs each writer and collector in turn against the same work
 * folder, and each of them writes its own files there. Sources that do not exist are skipped, so
 * the archive only holds what was found. The temporary folder is removed afterwards whether or not
 * the zip was made.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// Creates a support zip on demand. This is intentionally manual-only: it captures launcher logs,
/// game logs, exported game crash reports, sync state, mod inventory, and environment facts without
/// taking copies of worlds or account secrets.
/// </summary>
public sealed class DiagnosticsBundleService
{
    /// <summary>
    /// Byte caps on how much of a file's end is kept: 8 MiB (8,388,608 bytes) for the game log and
    /// crash reports, 2 MiB for everything else copied.
    /// </summary>
    private const long MaxGameLogBytes = 8L * 1024 * 1024;
    private const long MaxOtherLogBytes = 2L * 1024 * 1024;

    /// <summary>
    /// Returns the full path of the new zip. Exceptions from any step propagate to the caller after
    /// the temporary folder has been cleaned up.
    /// </summary>
    public async Task<string> CreateAsync(LauncherSettings settings, PatchManifest? manifest, string launcherVersion, CancellationToken ct = default)
    {
        var outputRoot = GetOutputRoot();
        Directory.CreateDirectory(outputRoot);
        // The name only has one-second resolution, so two bundles made in the same second map to
        // the same zip path.
        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss");
        var zipPath = Path.Combine(outputRoot, $"MiraiSupport-{stamp}.zip");
        // A GUID-named folder under the temp path keeps concurrent runs from writing into each
        // other's files.
        var workRoot = Path.Combine(Path.GetTempPath(), "MiraiSupport-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(workRoot);

        try
        {
            await WriteReadmeAsync(workRoot, ct);
            await WriteSummaryAsync(workRoot, settings, manifest, launcherVersion, ct);
            await WriteSettingsSummaryAsync(workRoot, settings, ct);
            if (manifest is not null)
                await WriteJsonAsync(Path.Combine(workRoot, "manifest-current.json"), manifest, ct);
            await WriteModsInventoryAsync(workRoot, settings.GameRoot, ct);
            await CollectGameLogsAsync(workRoot, settings.GameRoot, ct);
            await CollectLauncherLogsAsync(workRoot, settings.GameRoot, ct);
            await CollectCrashReportsAsync(workRoot, settings.GameRoot, ct);
            await CollectRuntimeInfoAsync(workRoot, settings, ct);

            // ZipFile.CreateFromDirectory throws if the destination already exists, so a
            // same-second earlier bundle is replaced here.
            if (File.Exists(zipPath))
                File.Delete(zipPath);
            // With includeBaseDirectory false, entries sit at the archive root, such as README.txt
            // and game/latest.log, instead of under the GUID folder name.
            ZipFile.CreateFromDirectory(workRoot, zipPath, CompressionLevel.Fastest, includeBaseDirectory: false);
            return zipPath;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the returned path or the
            // original exception. The zip lives outside this folder and survives the delete.
            try { Directory.Delete(workRoot, recursive: true); }
            catch { }
        }
    }

    private static string GetOutputRoot()
    {
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "Mirai Support");
        if (!string.IsNullOrWhiteSpace(downloads))
            return downloads;

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiraiLauncher", "Support");
    }

    private static async Task WriteReadmeAsync(string workRoot, CancellationToken ct)
    {
        var text = "Mirai Launcher Support Bundle\n\nThis archive contains diagnostic information only.\nIt intentionally excludes worlds, saves, account tokens, and signing keys.\nLarge log files are tail-capped to keep the archive small enough to send.";
        await File.WriteAllTextAsync(Path.Combine(workRoot, "README.txt"), text, ct);
    }

    private static async Task WriteSummaryAsync(string workRoot, LauncherSettings settings, PatchManifest? manifest, string launcherVersion, CancellationToken ct)
    {
        var lines = new[]
        {
            $"Created: {DateTimeOffset.Now:O}",
            $"Launcher: {launcherVersion}",
            $"Manifest launcher: {manifest?.LauncherVersion ?? "(unavailable)"}",
            $"Game version: {manifest?.GameVersion ?? "(unavailable)"}",
            $"Version ID: {settings.VersionId}",
            $"Server: {settings.ServerHost}:{settings.ServerPort}",
            $"Memory MB: {settings.MemoryMb}",
            $"OS: {Environment.OSVersion}",
            $".NET: {Environment.Version}",
            $"64-bit OS: {Environment.Is64BitOperatingSystem}",
            $"64-bit process: {Environment.Is64BitProcess}",
            $"Game root exists: {Directory.Exists(settings.GameRoot)}",
            $"Runtime root exists: {Directory.Exists(settings.RuntimeRoot)}",
        };
        await File.WriteAllLinesAsync(Path.Combine(workRoot, "summary.txt"), lines, ct);
    }

    private static Task WriteSettingsSummaryAsync(string workRoot, LauncherSettings settings, CancellationToken ct)
    {
        // Copies only the listed properties into an anonymous object, so any other
        // LauncherSettings property never reaches the JSON.
        var safe = new
        {
            settings.ManifestUrl,
            settings.GameRoot,
            settings.RuntimeRoot,
            settings.Username,
            settings.MemoryMb,
            settings.VersionId,
            settings.ServerHost,
            settings.ServerPort,
        };
        return WriteJsonAsync(Path.Combine(workRoot, "settings-summary.json"), safe, ct);
    }

    private static async Task WriteJsonAsync<T>(string path, T value, CancellationToken ct)
    {
        await using var stream = File.Create(path);
        await JsonSerializer.SerializeAsync(stream, value, new JsonSerializerOptions { WriteIndented = true }, ct);
    }

    private static async Task WriteModsInventoryAsync(string workRoot, string gameRoot, CancellationToken ct)
    {
        var modsDir = Path.Combine(gameRoot, "mods");
        var rows = new List<string>();
        if (Directory.Exists(modsDir))
        {
            // Only top-level files are listed, ordered by name ignoring case. Each row is name,
            // size in bytes and UTC write time, separated by tabs.
            foreach (var file in new DirectoryInfo(modsDir).EnumerateFiles("*", SearchOption.TopDirectoryOnly).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
            {
                rows.Add($"{file.Name}\t{file.Length}\t{file.LastWriteTimeUtc:O}");
            }
        }
        // Written even when the mods folder is absent, giving an empty file.
        await File.WriteAllLinesAsync(Path.Combine(workRoot, "mods-inventory.txt"), rows, ct);
    }

    private static async Task CollectGameLogsAsync(string workRoot, string gameRoot, CancellationToken ct)
    {
        await CopyTailIfExistsAsync(Path.Combine(gameRoot, "logs", "latest.log"), Path.Combine(workRoot, "game", "latest.log"), MaxGameLogBytes, ct);
    }

    private static async Task CollectLauncherLogsAsync(string workRoot, string gameRoot, CancellationToken ct)
    {
        await CopyTailIfExistsAsync(LauncherLogService.LogPath, Path.Combine(workRoot, "launcher", "launcher.log"), MaxOtherLogBytes, ct);
        // Also picks up the previous launcher log, stored beside it with a ".1" suffix.
        await CopyTailIfExistsAsync(LauncherLogService.LogPath + ".1", Path.Combine(workRoot, "launcher", "launcher.log.1"), MaxOtherLogBytes, ct);
        await CopyTailIfExistsAsync(Path.Combine(gameRoot, ".mirai", "logs", "last-launch-command.txt"), Path.Combine(workRoot, "launcher", "last-launch-command.txt"), MaxOtherLogBytes, ct);
    }

    private static async Task CollectCrashReportsAsync(string workRoot, string gameRoot, CancellationToken ct)
    {
        var crashDir = Path.Combine(gameRoot, "crash-reports");
        if (!Directory.Exists(crashDir))
            return;

        // Keeps the three most recently written .txt reports. Each is copied with the larger
        // game-log cap.
        var recent = new DirectoryInfo(crashDir)
            .EnumerateFiles("*.txt", SearchOption.TopDirectoryOnly)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(3);
        foreach (var file in recent)
        {
            await CopyTailIfExistsAsync(file.FullName, Path.Combine(workRoot, "crash-reports", file.Name), MaxGameLogBytes, ct);
        }
    }

    private static async Task CollectRuntimeInfoAsync(string workRoot, LauncherSettings settings, CancellationToken ct)
    {
        await CopyTailIfExistsAsync(Path.Combine(settings.RuntimeRoot, ".mirai", "runtime-ready.json"), Path.Combine(workRoot, "runtime", "runtime-ready.json"), MaxOtherLogBytes, ct);
        // Reads the version JSON at versions/{VersionId}/{VersionId}.json under the runtime root.
        await CopyTailIfExistsAsync(Path.Combine(settings.RuntimeRoot, "versions", settings.VersionId, settings.VersionId + ".json"), Path.Combine(workRoot, "runtime", settings.VersionId + ".json"), MaxOtherLogBytes, ct);
    }

    private static async Task CopyTailIfExistsAsync(string source, string destination, long maxBytes, CancellationToken ct)
    {
        if (!File.Exists(source))
            return;

        // Creates the subfolder (game, launcher, crash-reports, runtime) on first use, so only
        // folders with content appear in the zip.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The sharing flags let the file be opened while another process still has it open for
        // writing or deleting.
        await using var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // For a 10 MiB log with an 8 MiB cap, start is 2,097,152, so the first 2 MiB are skipped.
        // Files at or under the cap give start 0 and are copied whole.
        var start = Math.Max(0, input.Length - maxBytes);
        input.Seek(start, SeekOrigin.Begin);
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous);
        if (start > 0)
        {
            // Marks the cut so a reader knows the copy begins part-way through the original.
            var note = Encoding.UTF8.GetBytes($"[Mirai Support Bundle: first {start} bytes omitted]\r\n");
            await output.WriteAsync(note, ct);
        }
        await input.CopyToAsync(output, ct);
    }
}
