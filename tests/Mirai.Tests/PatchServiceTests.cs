/*
 * Drives PatchService against a local HTTP server from TestSupport.Serve and a temporary game
 * folder. ManifestFile gives each entry a size and hash taken from the same text the server
 * serves. One test syncs, then checks the tree, the progress reports and a second scan; the other
 * makes ApplyAsync fail and checks that the folder is unchanged.
 */
using System.Text;
using Mirai.Launcher.Core.Models;
using Mirai.Launcher.Core.Services;

namespace Mirai.Tests;

public class PatchServiceTests
{
    /// <summary>
    /// Keeps every report in call order, so the whole sequence can be compared at once.
    /// </summary>
    sealed class Recorder : IProgress<PatchProgress>
    {
        public List<PatchProgress> Reports { get; } = [];
        public void Report(PatchProgress value) => Reports.Add(value);
    }

    static PatchFile ManifestFile(string baseUrl, string category, string path, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        // The URL is baseUrl plus category/path, which is exactly the key format of the served
        // dictionaries.
        return new() { Category = category, Path = path, Size = bytes.Length, Sha256 = TestSupport.Sha256(bytes), Url = baseUrl + category + "/" + path };
    }

    [Fact]
    public async Task Sync_downloads_outdated_files_deletes_listed_ones_and_then_finds_nothing()
    {
        var served = new Dictionary<string, byte[]>
        {
            ["config/pixelmon/main.toml"] = Encoding.UTF8.GetBytes("spawn = true"),
            ["mods/pixelmon.jar"] = Encoding.UTF8.GetBytes("pixelmon v2"),
        };
        using var server = TestSupport.Serve(served, out var baseUrl);
        // main.toml is missing locally, pixelmon.jar has old text and kept.jar already matches, so
        // only the first two are outdated. kept.jar is not served at all.
        var manifest = new PatchManifest
        {
            Files =
            [
                ManifestFile(baseUrl, "config", "pixelmon/main.toml", "spawn = true"),
                ManifestFile(baseUrl, "mods", "pixelmon.jar", "pixelmon v2"),
                ManifestFile(baseUrl, "mods", "kept.jar", "kept"),
            ],
            DeletedFiles = [new() { Category = "mods", Path = "removed.jar" }],
        };
        var gameRoot = TestSupport.TempDir();
        TestSupport.WriteFile(gameRoot, "mods/pixelmon.jar", "pixelmon v1");
        TestSupport.WriteFile(gameRoot, "mods/kept.jar", "kept");
        TestSupport.WriteFile(gameRoot, "mods/removed.jar", "removed");
        var service = new PatchService(new HttpClient());
        var progress = new Recorder();

        var outdated = await service.FindOutdatedAsync(manifest, gameRoot);
        await service.ApplyAsync(outdated, manifest.DeletedFiles, gameRoot, progress);

        // Outdated files come back in manifest order.
        Assert.Equal(["pixelmon/main.toml", "pixelmon.jar"], outdated.Select(f => f.Path));
        // removed.jar is gone, and the .mirai folder under the game root is left out of the
        // comparison.
        Assert.Equal(new Dictionary<string, string>
        {
            [Path.Combine("config", "pixelmon", "main.toml")] = "spawn = true",
            [Path.Combine("mods", "pixelmon.jar")] = "pixelmon v2",
            [Path.Combine("mods", "kept.jar")] = "kept",
        }, TestSupport.ReadTree(gameRoot, ".mirai"));
        // One report per downloaded file, with Index counting from 1. Bytes equals TotalBytes: 12
        // for the config text "spawn = true" and 11 for the jar text.
        Assert.Equal([(1, 2, 12L, 12L), (2, 2, 11L, 11L)], progress.Reports.Select(p => (p.Index, p.Total, p.Bytes, p.TotalBytes)));
        // A second scan after applying must find every file up to date.
        Assert.Empty(await service.FindOutdatedAsync(manifest, gameRoot));
    }

    [Theory]
    [InlineData("hash mismatch", "SHA-256 mismatch: b.jar")]
    [InlineData("replace fails", "b.jar")]
    public async Task ApplyAsync_failure_leaves_the_game_folder_as_it_was(string fault, string message)
    {
        var served = new Dictionary<string, byte[]>
        {
            ["config/a.toml"] = Encoding.UTF8.GetBytes("new a"),
            ["mods/b.jar"] = Encoding.UTF8.GetBytes(fault == "hash mismatch" ? "tampered" : "new b"),
        };
        using var server = TestSupport.Serve(served, out var baseUrl);
        var gameRoot = TestSupport.TempDir();
        TestSupport.WriteFile(gameRoot, "config/a.toml", "old a");
        TestSupport.WriteFile(gameRoot, "mods/removed.jar", "removed");
        // A folder sitting where b.jar must go makes writing that file fail, while a.toml and the
        // delete are also part of the same call.
        if (fault == "replace fails") Directory.CreateDirectory(Path.Combine(gameRoot, "mods", "b.jar"));
        // ReadTree lists files only, so the empty b.jar folder is in neither snapshot.
        var before = TestSupport.ReadTree(gameRoot);

        // ThrowsAnyAsync accepts any exception type, because the two faults fail in different
        // ways.
        var error = await Assert.ThrowsAnyAsync<Exception>(() => new PatchService(new HttpClient()).ApplyAsync(
            [ManifestFile(baseUrl, "config", "a.toml", "new a"), ManifestFile(baseUrl, "mods", "b.jar", "new b")],
            [new PatchDelete { Category = "mods", Path = "removed.jar" }], gameRoot));

        Assert.Contains(message, error.Message);
        // a.toml must still read "old a" and removed.jar must still exist; the after snapshot
        // skips the .mirai folder.
        Assert.Equal(before, TestSupport.ReadTree(gameRoot, ".mirai"));
    }
}
