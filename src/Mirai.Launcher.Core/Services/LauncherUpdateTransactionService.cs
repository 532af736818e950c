/*
 * Installs a launcher update zip into a target folder as a journaled transaction that can be
 * rolled back. ApplyPackageAsync first replays any leftover transactions through RecoverIncomplete
 * and checks entry paths and free space. It then extracts every file to a staging folder, copies
 * each file it will overwrite to a backup folder, and writes a Prepared journal before it moves
 * any staged file into place. Both the rollback in the catch block and crash recovery go through
 * RestoreEntries, which uses each journal entry's Existed flag to either copy a backup back or
 * delete a newly added file. All transaction state lives under .mirai-updater inside the target,
 * and package paths may not start with that folder.
 */
using System.IO.Compression;
using System.Text.Json;

namespace Mirai.Launcher.Core.Services;

public sealed class LauncherUpdateTransactionService
{
    /// <summary>
    /// Folder under the target that holds transaction directories; NormalizeRelative rejects
    /// package entries whose first segment matches it, ignoring case.
    /// </summary>
    private const string StateDirectoryName = ".mirai-updater";

    /// <summary>
    /// Rolls back or discards every transaction folder left by an interrupted run; a missing
    /// transactions folder means there is nothing to recover.
    /// </summary>
    public void RecoverIncomplete(string target)
    {
        target = Path.GetFullPath(target);
        var txRoot = System.IO.Path.Combine(target, StateDirectoryName, "transactions");
        if (!Directory.Exists(txRoot)) return;
        foreach (var transactionRoot in Directory.EnumerateDirectories(txRoot))
            RecoverTransaction(transactionRoot, target);
    }

    /// <summary>
    /// When failFastAfterCopy is above 0, the process is killed after that many moves, leaving a
    /// Prepared journal for RecoverIncomplete to handle; availableSpaceOverride replaces the
    /// drive's free-space figure in EnsureSufficientSpace.
    /// </summary>
    public async Task ApplyPackageAsync(
        string packagePath,
        string target,
        int failFastAfterCopy = 0,
        long? availableSpaceOverride = null,
        CancellationToken ct = default)
    {
        packagePath = Path.GetFullPath(packagePath);
        target = Path.GetFullPath(target);
        Directory.CreateDirectory(target);
        // Recovery runs before anything new is staged, so files from an earlier interrupted update
        // are restored before they are backed up again.
        RecoverIncomplete(target);

        using var archive = ZipFile.OpenRead(packagePath);
        // Entries with an empty Name are directory entries and are skipped. Sorting by normalized
        // path fixes one order shared by staging, backup, the journal and the move loop, and the
        // catch block relies on that order.
        var entries = archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name))
            .Select(e => (Entry: e, Relative: NormalizeRelative(e.FullName)))
            .OrderBy(x => x.Relative, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (entries.Count == 0) throw new InvalidDataException("Launcher update package contains no files.");

        // Paths are compared ignoring case, so Lib/a.dll and lib\A.dll normalize into one group
        // and the package is rejected.
        var duplicate = entries.GroupBy(x => x.Relative, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null) throw new InvalidDataException("Launcher update package contains duplicate path: " + duplicate.Key);
        EnsureSufficientSpace(packagePath, target, entries, availableSpaceOverride);

        // The id is the current UTC time down to milliseconds and names the transaction folder.
        var txId = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        var transactionRoot = System.IO.Path.Combine(target, StateDirectoryName, "transactions", txId);
        var stagingRoot = System.IO.Path.Combine(transactionRoot, "staging");
        var backupRoot = System.IO.Path.Combine(transactionRoot, "backup");
        var journalEntries = new List<JournalEntry>();
        var copied = 0;
        try
        {
            Directory.CreateDirectory(stagingRoot);
            Directory.CreateDirectory(backupRoot);
            foreach (var item in entries)
            {
                ct.ThrowIfCancellationRequested();
                // Every file is extracted before the target is touched, so a bad entry or a
                // cancellation here leaves the target unchanged.
                var staged = SafeUnder(stagingRoot, item.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
                item.Entry.ExtractToFile(staged, overwrite: true);
            }
            foreach (var item in entries)
            {
                ct.ThrowIfCancellationRequested();
                var destination = SafeUnder(target, item.Relative);
                // Existed is recorded for every entry: restore copies the backup back when it is
                // true and deletes the new file when it is false.
                var existed = File.Exists(destination);
                if (existed)
                {
                    var backup = SafeUnder(backupRoot, item.Relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(destination, backup, overwrite: true);
                }
                journalEntries.Add(new JournalEntry(item.Relative, existed));
            }

            // The journal is written only after all backups exist; if the process dies before this
            // point the folder has no journal.json, and recovery just deletes it.
            var journal = new UpdateJournal("Prepared", journalEntries);
            await SaveJournalAsync(transactionRoot, journal, ct);
            foreach (var item in entries)
            {
                ct.ThrowIfCancellationRequested();
                var source = SafeUnder(stagingRoot, item.Relative);
                var destination = SafeUnder(target, item.Relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Move(source, destination, overwrite: true);
                // copied counts finished moves. The catch block undoes exactly that many journal
                // entries, which works because journalEntries is in the same order as this loop.
                copied++;
                // Environment.FailFast ends the process without running the catch block, so the
                // journal on disk stays Prepared.
                if (failFastAfterCopy > 0 && copied >= failFastAfterCopy)
                    Environment.FailFast($"Injected updater crash after copy {copied}.");
            }
            // Completed is saved before the folder is deleted, so recovery does not roll back if
            // the process stops between these two steps.
            await SaveJournalAsync(transactionRoot, journal with { State = "Completed" }, ct);
            Directory.Delete(transactionRoot, recursive: true);
            CleanupEmptyTransactionRoot(target);
        }
        catch
        {
            // When copied is 0 no target file has changed yet, so only the transaction folder is
            // removed.
            if (copied > 0) RestoreEntries(transactionRoot, target, journalEntries.Take(copied));
            // Cleanup errors are swallowed so that the original exception is the one rethrown.
            try
            {
                if (Directory.Exists(transactionRoot)) Directory.Delete(transactionRoot, recursive: true);
                CleanupEmptyTransactionRoot(target);
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Required space is the uncompressed size of all entries for staging, plus the current size of
    /// every file that will be backed up, plus a 32 MiB reserve. For 10 MiB of entries that
    /// overwrite 4 MiB of existing files, required is 46 MiB. The checked additions throw
    /// OverflowException instead of wrapping.
    /// </summary>
    private static void EnsureSufficientSpace(
        string packagePath,
        string target,
        IReadOnlyList<(ZipArchiveEntry Entry, string Relative)> entries,
        long? availableSpaceOverride)
    {
        long required = 0;
        long backupRequired = 0;
        foreach (var item in entries)
        {
            required = checked(required + item.Entry.Length);
            var destination = SafeUnder(target, item.Relative);
            if (File.Exists(destination))
                backupRequired = checked(backupRequired + new FileInfo(destination).Length);
        }
        const long metadataReserveBytes = 32L * 1024 * 1024;
        required = checked(required + backupRequired + metadataReserveBytes);

        // Free space comes from the drive holding the target's path root unless an override is
        // supplied.
        var available = availableSpaceOverride ?? new DriveInfo(
            Path.GetPathRoot(target) ?? throw new IOException("Cannot determine target drive.")).AvailableFreeSpace;
        if (available < required)
        {
            throw new IOException(
                $"Insufficient disk space for launcher update. " +
                $"Required {required} bytes, available {available} bytes.");
        }
    }

    /// <summary>
    /// Serializes to journal.json.new and then moves it over journal.json, so the journal is
    /// replaced by a rename instead of being rewritten in place.
    /// </summary>
    private static async Task SaveJournalAsync(
        string transactionRoot,
        UpdateJournal journal,
        CancellationToken ct)
    {
        var path = System.IO.Path.Combine(transactionRoot, "journal.json");
        var temp = path + ".new";
        var json = JsonSerializer.Serialize(journal, new JsonSerializerOptions { WriteIndented = true });
        await File.WriteAllTextAsync(temp, json, ct);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// There are three cases. With no journal the crash came before any move, so the folder is
    /// dropped. A Completed journal needs only cleanup. Any other state restores every journal
    /// entry before the folder is deleted. A null journal or a missing backup throws before the
    /// delete, so the folder remains.
    /// </summary>
    private static void RecoverTransaction(string transactionRoot, string target)
    {
        var journalPath = System.IO.Path.Combine(transactionRoot, "journal.json");
        if (!File.Exists(journalPath))
        {
            Directory.Delete(transactionRoot, recursive: true);
            return;
        }
        var journal = JsonSerializer.Deserialize<UpdateJournal>(File.ReadAllText(journalPath))
            ?? throw new InvalidDataException("Updater recovery journal is invalid: " + journalPath);
        if (string.Equals(journal.State, "Completed", StringComparison.OrdinalIgnoreCase))
        {
            Directory.Delete(transactionRoot, recursive: true);
            CleanupEmptyTransactionRoot(target);
            return;
        }
        RestoreEntries(transactionRoot, target, journal.Entries);
        Directory.Delete(transactionRoot, recursive: true);
        CleanupEmptyTransactionRoot(target);
    }

    /// <summary>
    /// Undoes entries in reverse journal order, later moves first. For entries that were never
    /// moved, copying the backup over the unchanged file, or skipping an absent new file, leaves
    /// things as they were.
    /// </summary>
    private static void RestoreEntries(string transactionRoot, string target, IEnumerable<JournalEntry> entries)
    {
        var backupRoot = System.IO.Path.Combine(transactionRoot, "backup");
        foreach (var entry in entries.Reverse())
        {
            var destination = SafeUnder(target, entry.RelativePath);
            if (entry.Existed)
            {
                var backup = SafeUnder(backupRoot, entry.RelativePath);
                if (!File.Exists(backup)) throw new InvalidDataException("Updater recovery backup is missing: " + entry.RelativePath);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(backup, destination, overwrite: true);
            }
            else if (File.Exists(destination))
            {
                File.Delete(destination);
            }
        }
    }

    /// <summary>
    /// Turns backslashes into slashes and drops leading and empty segments, so \bin\\app.dll
    /// becomes bin/app.dll. Rooted paths, . or .. segments and the state folder as first segment
    /// throw.
    /// </summary>
    private static string NormalizeRelative(string path)
    {
        var normalized = path.Replace('\\', '/').TrimStart('/');
        if (string.IsNullOrWhiteSpace(normalized) || Path.IsPathRooted(normalized))
            throw new InvalidDataException("Unsafe update path: " + path);
        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p is "." or "..")) throw new InvalidDataException("Unsafe update path: " + path);
        if (parts.Length > 0 && parts[0].Equals(StateDirectoryName, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Update package cannot modify .mirai-updater.");
        return string.Join('/', parts);
    }

    /// <summary>
    /// Resolves relative under root and throws unless the full result starts with root plus a
    /// separator. The added separator keeps a sibling such as C:\app2 from passing for root C:\app,
    /// and it also rejects root itself.
    /// </summary>
    private static string SafeUnder(string root, string relative)
    {
        root = Path.GetFullPath(root);
        var rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!destination.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Unsafe update path: " + relative);
        return destination;
    }

    /// <summary>
    /// Removes the transactions folder and then the state folder, each only when it is empty; the
    /// inner one goes first so that the outer one can become empty.
    /// </summary>
    private static void CleanupEmptyTransactionRoot(string target)
    {
        var txRoot = System.IO.Path.Combine(target, StateDirectoryName, "transactions");
        if (Directory.Exists(txRoot) && !Directory.EnumerateFileSystemEntries(txRoot).Any())
            Directory.Delete(txRoot);
        var state = System.IO.Path.Combine(target, StateDirectoryName);
        if (Directory.Exists(state) && !Directory.EnumerateFileSystemEntries(state).Any())
            Directory.Delete(state);
    }

    /// <summary>
    /// Existed is true exactly when a backup copy was made for this path.
    /// </summary>
    private sealed record JournalEntry(string RelativePath, bool Existed);
    private sealed record UpdateJournal(string State, List<JournalEntry> Entries);
}
