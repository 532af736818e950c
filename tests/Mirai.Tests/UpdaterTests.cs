/*
 * Tests the updater in two ways: as the MiraiUpdater program run as a child process against
 * packages served by TestSupport.Serve, and as LauncherUpdateTransactionService called directly.
 * Zip builds the packages in memory. The process tests cover a full update that waits on a process
 * and then restarts, and the exit codes and messages for a bad hash, a missing download and
 * missing arguments. The direct tests plant a half-finished transaction journal to check recovery.
 * They also feed faulty packages to ApplyPackageAsync; each must fail with a given message, leave
 * the target folder as it began and leave no state folder behind.
 */
using System.Diagnostics;
using System.IO.Compression;
using Mirai.Launcher.Core.Services;

namespace Mirai.Tests;

public class UpdaterTests
{
    /// <summary>A zip of the given text files, each with the Unix mode rwxr-xr-x.</summary>
    static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var memory = new MemoryStream();
        // The archive is disposed before ToArray, so its central directory is already written into
        // the stream.
        using (var archive = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var (name, text) in entries)
            {
                var entry = archive.CreateEntry(name);
                // Unix permission bits sit in the upper 16 bits of the external attributes;
                // 0b111_101_101 is octal 755.
                entry.ExternalAttributes = 0b111_101_101 << 16;
                using var writer = new StreamWriter(entry.Open());
                writer.Write(text);
            }
        return memory.ToArray();
    }

    [Fact]
    public async Task Updater_applies_a_served_package_and_restarts_the_launcher()
    {
        // restart.sh writes restarted.txt into its working directory. The marker check below
        // therefore also needs the restart to run in target.
        var bytes = Zip(("Launcher.dll", "new launcher"), ("data/pack.txt", "pack v2"), ("restart.sh", "#!/bin/sh\necho started > restarted.txt\n"));

        var target = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(target, "Launcher.dll"), "old launcher");
        // user.cfg is not in the package and must survive the update untouched.
        File.WriteAllText(Path.Combine(target, "user.cfg"), "kept");
        // A short-lived process whose id goes to --wait-pid; HasExited below checks that the
        // update finished only after it ended.
        using var launcher = Process.Start("sleep", "1");
        using var server = TestSupport.Serve(new Dictionary<string, byte[]> { ["update.zip"] = bytes }, out var baseUrl);

        var run = await TestSupport.RunProgramAsync("MiraiUpdater", "--url", baseUrl + "update.zip", "--sha256", TestSupport.Sha256(bytes),
            "--target", target, "--wait-pid", launcher.Id.ToString(), "--restart", "restart.sh");

        // The child's error output becomes the failure message, so a failing run shows why it
        // failed.
        Assert.True(run.ExitCode == 0, run.Error);
        Assert.Contains("Launcher update applied successfully.", run.Output);
        Assert.True(launcher.HasExited);
        Assert.Equal("new launcher", File.ReadAllText(Path.Combine(target, "Launcher.dll")));
        Assert.Equal("pack v2", File.ReadAllText(Path.Combine(target, "data", "pack.txt")));
        Assert.Equal("kept", File.ReadAllText(Path.Combine(target, "user.cfg")));
        // The updater's working folder must be gone after a successful run.
        Assert.False(Directory.Exists(Path.Combine(target, ".mirai-updater")));
        var marker = Path.Combine(target, "restarted.txt");
        // The restarted program can still be running after the updater exits, so the marker is
        // polled for up to about five seconds (100 × 50 ms).
        for (var i = 0; i < 100 && !File.Exists(marker); i++) await Task.Delay(50);
        Assert.True(File.Exists(marker), "the --restart program was not started");
    }

    [Fact]
    public async Task Updater_refuses_a_wrong_hash_a_failed_download_and_missing_arguments()
    {
        var bytes = Zip(("Launcher.dll", "new launcher"));
        var target = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(target, "Launcher.dll"), "old launcher");
        using var server = TestSupport.Serve(new Dictionary<string, byte[]> { ["update.zip"] = bytes }, out var baseUrl);

        // A hash different from the served zip's must give exit code 1.
        var wrongHash = await TestSupport.RunProgramAsync("MiraiUpdater", "--url", baseUrl + "update.zip", "--sha256", new string('0', 64), "--target", target);
        Assert.Equal(1, wrongHash.ExitCode);
        Assert.Contains("SHA-256 mismatch", wrongHash.Error);

        var missing = await TestSupport.RunProgramAsync("MiraiUpdater", "--url", baseUrl + "missing.zip", "--sha256", TestSupport.Sha256(bytes), "--target", target);
        Assert.Equal(1, missing.ExitCode);
        Assert.Contains("404", missing.Error);

        // After both failed runs the target holds only its original file, so nothing was extracted
        // into it.
        Assert.Equal(new Dictionary<string, string> { ["Launcher.dll"] = "old launcher" }, TestSupport.ReadTree(target));

        var usage = await TestSupport.RunProgramAsync("MiraiUpdater", "--sha256", TestSupport.Sha256(bytes), "--target", target);
        // A missing --url is a usage error with exit code 2, distinct from the 1 used for failures
        // at run time.
        Assert.Equal(2, usage.ExitCode);
        Assert.StartsWith("Usage: MiraiUpdater --url <zip> --sha256 <hash>", usage.Error);
    }

    [Fact]
    public void RecoverIncomplete_rolls_back_a_transaction_left_prepared()
    {
        var target = TestSupport.TempDir();
        // Builds by hand the layout that recovery reads: a backup copy and a journal in state
        // Prepared.
        var transaction = Path.Combine(target, ".mirai-updater", "transactions", "20260101000000000");
        TestSupport.WriteFile(transaction, "backup/bin/Launcher.dll", "old launcher");
        // Entries marked as existing are restored from the backup, and the others are removed.
        // NotYetMoved.dll is absent from target, so recovery has to cope with a missing file.
        TestSupport.WriteFile(transaction, "journal.json", """
            {"State":"Prepared","Entries":[
              {"RelativePath":"bin/Launcher.dll","Existed":true},
              {"RelativePath":"bin/New.dll","Existed":false},
              {"RelativePath":"bin/NotYetMoved.dll","Existed":false}]}
            """);
        TestSupport.WriteFile(target, "bin/Launcher.dll", "new launcher");
        TestSupport.WriteFile(target, "bin/New.dll", "new file");
        TestSupport.WriteFile(target, "user.cfg", "kept");

        new LauncherUpdateTransactionService().RecoverIncomplete(target);

        // New.dll is gone and Launcher.dll is back to its backup text. user.cfg, which is not in
        // the journal, is untouched.
        Assert.Equal(new Dictionary<string, string>
        {
            [Path.Combine("bin", "Launcher.dll")] = "old launcher",
            ["user.cfg"] = "kept",
        }, TestSupport.ReadTree(target));
        Assert.False(Directory.Exists(Path.Combine(target, ".mirai-updater")));
    }

    [Theory]
    [InlineData("empty package", "contains no files")]
    [InlineData("duplicate path", "duplicate path")]
    [InlineData("parent path", "Unsafe update path")]
    [InlineData("state folder", "cannot modify .mirai-updater")]
    [InlineData("too little space", "Insufficient disk space")]
    [InlineData("move fails midway", "b.txt")]
    public async Task ApplyPackageAsync_refuses_or_restores_and_leaves_the_target_unchanged(string fault, string message)
    {
        var target = TestSupport.TempDir();
        File.WriteAllText(Path.Combine(target, "a.txt"), "old a");
        // Each fault picks a package: a lone folder entry, two names differing only in case, a
        // path that climbs to the parent, a path into the state folder, or two plain files for the
        // last two faults.
        var entries = fault switch
        {
            "empty package" => new[] { ("folder/", "") },
            "duplicate path" => new[] { ("a.txt", "new a"), ("A.txt", "new A") },
            "parent path" => new[] { ("a.txt", "new a"), ("../escape.txt", "x") },
            "state folder" => new[] { ("a.txt", "new a"), (".mirai-updater/transactions/x/journal.json", "{}") },
            _ => new[] { ("a.txt", "new a"), ("b.txt", "new b") },
        };
        // A folder at b.txt makes moving b.txt into place fail, after a.txt may already have been
        // replaced, so a restore is needed.
        if (fault == "move fails midway") Directory.CreateDirectory(Path.Combine(target, "b.txt"));
        var package = Path.Combine(TestSupport.TempDir(), "update.zip");
        File.WriteAllBytes(package, Zip(entries));
        // ReadTree lists files only, so the planted b.txt folder is in neither snapshot.
        var before = TestSupport.ReadTree(target);

        var error = await Assert.ThrowsAnyAsync<Exception>(() => new LauncherUpdateTransactionService().ApplyPackageAsync(
            package, target, availableSpaceOverride: fault == "too little space" ? 1024 : null));

        Assert.Contains(message, error.Message);

        Assert.Equal(before, TestSupport.ReadTree(target));
        Assert.False(Directory.Exists(Path.Combine(target, ".mirai-updater")));
        // The parent-path case would have put escape.txt beside target, in the shared temporary
        // folder.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(target)!, "escape.txt")));
    }
}
