/*
 * Brings a game folder up to date with a patch manifest. It first finds files that are missing or
 * differ in size or SHA-256 hash. It then downloads every requested file into a timestamped
 * staging folder under .mirai and checks each hash before any game file is touched. Only then does
 * it move staged files into place, backing up existing files, and finally back up and delete the
 * listed removals. On any exception, including cancellation, the recorded changes are undone and
 * the exception is rethrown. The staging folder is removed whether or not the update succeeds.
 */
using System.Net.Http;
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// Index is one-based. Bytes counts what has been received so far for the current file, and
/// TotalBytes comes from DownloadAsync.
/// </summary>
public sealed record PatchProgress(string File, int Index, int Total, long Bytes, long TotalBytes);

public sealed class PatchService
{
    readonly HttpClient http;

    public PatchService(HttpClient http) => this.http = http;

    public async Task<List<PatchFile>> FindOutdatedAsync(PatchManifest manifest, string gameRoot, CancellationToken ct = default)
    {
        var outdated = new List<PatchFile>();
        foreach (var file in manifest.Files)
        {
            ct.ThrowIfCancellationRequested();
            var target = SafeTarget(gameRoot, file);
            // The checks run in order, so a missing file or a size mismatch marks the file
            // outdated without hashing it.
            if (!File.Exists(target) || new FileInfo(target).Length != file.Size || !HashService.EqualsHash(await HashService.Sha256Async(target, ct), file.Sha256)) outdated.Add(file);
        }
        return outdated;
    }

    public Task ApplyAsync(IEnumerable<PatchFile> files, string gameRoot, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
        => ApplyAsync(files, Array.Empty<PatchDelete>(), gameRoot, progress, ct);

    public async Task ApplyAsync(IEnumerable<PatchFile> files, IEnumerable<PatchDelete> deletedFiles, string gameRoot, IProgress<PatchProgress>? progress = null, CancellationToken ct = default)
    {
        var list = files.ToList();
        var deleteList = deletedFiles.ToList();
        // The millisecond UTC stamp, a 17-digit string, names both the staging and rollback
        // folders, so each run gets its own pair.
        var version = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var metadata = Path.Combine(gameRoot, ".mirai");
        var stagingRoot = Path.Combine(metadata, "staging", version);
        var backupRoot = Path.Combine(metadata, "rollback", version);
        Directory.CreateDirectory(stagingRoot);
        Directory.CreateDirectory(backupRoot);
        var stagedFiles = new List<(PatchFile File, string Staged, string Target)>();
        var changed = new List<(string Target, string? Backup)>();
        try
        {
            // Download phase: it writes only to staging, so a failed download or hash mismatch
            // leaves the game files untouched.
            for (var i = 0; i < list.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var file = list[i];
                var target = SafeTarget(gameRoot, file);
                // Including the category keeps identical paths in different categories from
                // overwriting each other in staging.
                var staged = Path.Combine(stagingRoot, file.Category, file.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                await DownloadAsync(file, staged, i + 1, list.Count, progress, ct);
                if (!HashService.EqualsHash(await HashService.Sha256Async(staged, ct), file.Sha256)) throw new InvalidDataException($"SHA-256 mismatch: {file.Path}");
                stagedFiles.Add((file, staged, target));
            }
            foreach (var staged in stagedFiles)
            {
                ct.ThrowIfCancellationRequested();
                // A null backup tells Rollback that the target did not exist before, so undoing
                // means deleting it.
                string? backup = null;
                if (File.Exists(staged.Target))
                {
                    backup = Path.Combine(backupRoot, staged.File.Category, staged.File.Path.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(staged.Target, backup, true);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(staged.Target)!);
                File.Move(staged.Staged, staged.Target, true);
                // The change is recorded only after the move succeeds, so rollback restores only
                // targets that were actually replaced.
                changed.Add((staged.Target, backup));
            }
            foreach (var deleted in deleteList)
            {
                ct.ThrowIfCancellationRequested();
                var target = SafeTarget(gameRoot, deleted.Category, deleted.Path);
                // Deletions of files that are already absent are skipped without error.
                if (!File.Exists(target)) continue;
                var backup = Path.Combine(backupRoot, deleted.Category, deleted.Path.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                File.Copy(target, backup, true);
                File.Delete(target);
                changed.Add((target, backup));
            }
        }
        catch
        {
            // Rollback swallows its own errors, so the original exception reaches the caller.
            Rollback(changed);
            throw;
        }
        finally { if (Directory.Exists(stagingRoot)) Directory.Delete(stagingRoot, true); }
    }

    async Task DownloadAsync(PatchFile file, string destination, int index, int total, IProgress<PatchProgress>? progress, CancellationToken ct)
    {
        using var response = await http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Uses the manifest size when the server sends no Content-Length.
        var totalBytes = response.Content.Headers.ContentLength ?? file.Size;
        await using var source = await response.Content.ReadAsStreamAsync(ct);
        // FileMode.Create truncates any earlier partial download at the same staging path.
        await using var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);
        var buffer = new byte[81920];
        long received = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, ct);
            if (read == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            progress?.Report(new PatchProgress(file.Path, index, total, received, totalBytes));
        }
    }

    static string SafeTarget(string gameRoot, PatchFile file) => SafeTarget(gameRoot, file.Category, file.Path);

    static string SafeTarget(string gameRoot, string category, string path)
    {
        // The trailing separator stops a sibling folder passing the prefix check, for example root
        // C:\Game matching C:\Games\x.
        var root = Path.GetFullPath(gameRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // GetFullPath resolves ".." segments, so a path such as "../x" ends up outside root and is
        // rejected below.
        var target = Path.GetFullPath(Path.Combine(root, Path.Combine(category, path.Replace('/', Path.DirectorySeparatorChar))));
        if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException($"Unsafe manifest path: {path}");
        return target;
    }

    static void Rollback(IEnumerable<(string Target, string? Backup)> changed)
    {
        // Changes are undone newest first. Each item is restored from its backup if one exists,
        // otherwise the new file is deleted.
        foreach (var item in changed.Reverse())
        {
            try
            {
                if (item.Backup is not null && File.Exists(item.Backup))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(item.Target)!);
                    File.Copy(item.Backup, item.Target, true);
                }
                else if (File.Exists(item.Target)) File.Delete(item.Target);
            }
            catch { }
        }
    }
}
