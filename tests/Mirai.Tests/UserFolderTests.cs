/*
 * Tests settings, the launcher log and the support bundle, which all keep files under the user's
 * folders. Each test instance points HOME and the XDG data and config variables at a new temporary
 * home. Paths are then checked against that home, for example settings under .local/share. The
 * collection runs without parallelism because these environment variables are process-wide and
 * other tests would see them.
 */
using System.IO.Compression;
using System.Text.Json;
using Mirai.Launcher.Core.Models;
using Mirai.Launcher.Core.Services;

namespace Mirai.Tests;

/// <summary>
/// DisableParallelization keeps this collection from running alongside others while it changes
/// environment variables.
/// </summary>
[CollectionDefinition("UserFolders", DisableParallelization = true)]
public class UserFoldersCollection;

/// <summary>Settings, launcher log and support bundle, with the user's folders pointed at a new temporary home.</summary>
[Collection("UserFolders")]
public class UserFolderTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own home.
    /// </summary>
    readonly string home = TestSupport.TempDir();

    public UserFolderTests()
    {
        // .NET gives "" for a special folder that does not exist, so the home gets the two folders a desktop has.
        Environment.SetEnvironmentVariable("HOME", home);
        // The asserted paths below show settings and logs landing under this XDG data folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
    }

    [Fact]
    public async Task Settings_are_defaults_without_a_file_and_load_as_saved()
    {
        var defaults = await SettingsService.LoadAsync();
        // Without a file the defaults are returned and no file is written.
        Assert.Equal(LauncherSettings.DefaultRuntimeRoot, defaults.RuntimeRoot);
        Assert.False(File.Exists(SettingsService.SettingsPath));

        await SettingsService.SaveAsync(new LauncherSettings { ManifestUrl = "http://127.0.0.1:8000/manifest.json", ServerHost = "127.0.0.1", ServerPort = 25565 });
        var loaded = await SettingsService.LoadAsync();

        Assert.Equal(Path.Combine(home, ".local", "share", "MiraiLauncher", "settings.json"), SettingsService.SettingsPath);
        Assert.Equal(("http://127.0.0.1:8000/manifest.json", "127.0.0.1", 25565), (loaded.ManifestUrl, loaded.ServerHost, loaded.ServerPort));
    }

    [Theory]
    [InlineData("ManifestUrl", "http://203.0.113.10/mirai-launcher-api/manifest.json")]
    [InlineData("AuthApiUrl", "HTTP://203.0.113.10/mirai-auth-api/index.php ")]
    [InlineData("RuntimeRoot", " ")]
    [InlineData("RuntimeRoot", ".config/.minecraft/")]
    public async Task Settings_load_moves_legacy_values_to_the_defaults_and_saves_them(string name, string legacy)
    {
        // Each case sets one legacy value on one property by reflection. Values starting with a
        // dot become paths under the temporary home.
        var property = typeof(LauncherSettings).GetProperty(name)!;
        var stored = new LauncherSettings { GameRoot = "/games/mirai" };
        property.SetValue(stored, legacy.StartsWith('.') ? Path.Combine(home, legacy) : legacy);
        await SettingsService.SaveAsync(stored);

        var loaded = await SettingsService.LoadAsync();
        var saved = JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsService.SettingsPath))!;

        // The expected value is whatever a new LauncherSettings holds, so the test follows any
        // change to the defaults.
        var expected = property.GetValue(new LauncherSettings());
        Assert.Equal(expected, property.GetValue(loaded));
        // Checking the file as well shows that load wrote the moved value back, while the
        // unrelated GameRoot stayed as stored.
        Assert.Equal(expected, property.GetValue(saved));
        Assert.Equal("/games/mirai", saved.GameRoot);
    }

    [Fact]
    public void Log_appends_timestamped_lines()
    {
        LauncherLogService.Info("Launcher started.");
        LauncherLogService.Error("Sync failed.", new InvalidOperationException("disk full"));

        var lines = File.ReadAllLines(Path.Combine(home, ".local", "share", "MiraiLauncher", "logs", "launcher.log"));
        Assert.Matches(@"^\[.+\] \[INFO\] Launcher started\.$", lines[0]);
        // An error line adds the exception's type name and message after a pipe.
        Assert.Matches(@"^\[.+\] \[ERROR\] Sync failed\. \| InvalidOperationException: disk full$", lines[1]);
        // The text between the first brackets must parse as a timestamp.
        Assert.True(DateTimeOffset.TryParse(lines[0][1..lines[0].IndexOf(']')], out _));
    }

    [Fact]
    public void Log_rotates_at_4_MiB_and_never_throws()
    {
        var path = LauncherLogService.LogPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Exactly 4 MiB of content, the size at which the next write must rotate the log.
        File.WriteAllText(path, new string('x', 4 * 1024 * 1024));

        LauncherLogService.Info("after rotation");

        // The old log moves whole to .1, and the new line starts a fresh file.
        Assert.Equal(4 * 1024 * 1024, new FileInfo(path + ".1").Length);
        Assert.EndsWith("[INFO] after rotation", File.ReadAllText(path).TrimEnd());

        Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        // A file now sits where the logs folder belongs, so writing must fail. The test passes
        // only if Error swallows that failure.
        File.WriteAllText(Path.GetDirectoryName(path)!, "a file where the logs folder should be");
        LauncherLogService.Error("cannot be written", new IOException("x"));
    }

    [Fact]
    public async Task Support_bundle_collects_the_diagnostics_without_the_launch_command()
    {
        var game = Path.Combine(home, "game");
        var runtime = Path.Combine(home, "runtime");
        TestSupport.WriteFile(game, "mods/pixelmon.jar", "jar");
        TestSupport.WriteFile(game, "logs/latest.log", "game log");
        // Four crash files with rising last-write times. The expected entries keep only the three
        // newest, crash-2 to crash-4.
        for (var i = 1; i <= 4; i++)
        {
            TestSupport.WriteFile(game, $"crash-reports/crash-{i}.txt", "crash " + i);
            File.SetLastWriteTimeUtc(Path.Combine(game, "crash-reports", $"crash-{i}.txt"), new DateTime(2026, 12, i, 0, 0, 0, DateTimeKind.Utc));
        }
        TestSupport.WriteFile(runtime, ".mirai/runtime-ready.json", "{}");
        LauncherLogService.Info("launcher log line");
        // The launch command and arguments carry secret-looking text that must not reach the
        // bundle.
        var settings = new LauncherSettings { GameRoot = game, RuntimeRoot = runtime, LaunchCommand = "java-secret", LaunchArguments = "--accessToken token-secret" };

        var zipPath = await new DiagnosticsBundleService().CreateAsync(settings, new PatchManifest { GameVersion = "1.21.1" }, "1.2.0");

        // The bundle lands under home/Downloads, which did not exist before the call.
        Assert.Equal(Path.Combine(home, "Downloads", "Mirai Support"), Path.GetDirectoryName(zipPath));
        Assert.Matches(@"^MiraiSupport-\d{8}-\d{6}\.zip$", Path.GetFileName(zipPath));
        using var zip = ZipFile.OpenRead(zipPath);
        string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        // Names are sorted ordinally, so the check does not depend on the order in which entries
        // were written.
        Assert.Equal(new[]
        {
            "README.txt", "crash-reports/crash-2.txt", "crash-reports/crash-3.txt", "crash-reports/crash-4.txt", "game/latest.log",
            "launcher/launcher.log", "manifest-current.json", "mods-inventory.txt", "runtime/runtime-ready.json",
            "settings-summary.json", "summary.txt",
        }, zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        Assert.Contains("Game version: 1.21.1", Read("summary.txt"));
        Assert.DoesNotContain("secret", Read("settings-summary.json"));
        // Inventory lines start with the name and its size in bytes, tab-separated; "jar" is 3
        // bytes.
        Assert.StartsWith("pixelmon.jar\t3\t", Read("mods-inventory.txt"));
        Assert.Equal("game log", Read("game/latest.log"));
        Assert.Contains("launcher log line", Read("launcher/launcher.log"));
    }
}
