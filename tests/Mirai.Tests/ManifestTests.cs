/*
 * Checks the manifest validator and the replay guard against one known-good manifest. Valid builds
 * a fresh copy for each case, and each Faults entry breaks that copy in one way and gives the text
 * the thrown message must contain, so a new refusal rule needs only one more entry. The replay
 * tests write manifests whose bytes are just their generatedAt text plus optional extra content.
 * They feed these in order through ValidateAndRecordAsync with a per-test state file, then check
 * what is recorded and what is refused.
 */
using System.Text;
using Mirai.Launcher.Core.Models;
using Mirai.Launcher.Core.Services;

namespace Mirai.Tests;

public class ManifestTests
{
    /// <summary>
    /// A 64-character hex string, the length of a SHA-256 digest in hex; these tests need only a
    /// well-formed value, not the digest of real content.
    /// </summary>
    static readonly string Hash = new('a', 64);

    /// <summary>
    /// Builds a new instance per call, so one case's change never reaches another. It has four
    /// categories, a delete entry and a launcher package, so every fault below has a field to
    /// break.
    /// </summary>
    static PatchManifest Valid() => new()
    {
        GeneratedAt = "2026-12-01T10:00:00Z",
        GameVersion = "1.21.1",
        LauncherVersion = "1.2.0",
        MinimumLauncherVersion = "1.0.0",
        StoreUrl = "https://127.0.0.1/store",
        LauncherPackage = new() { Url = "https://127.0.0.1/launcher.zip", Sha256 = Hash, Size = 10 },
        Files =
        [
            new() { Category = "mods", Path = "pixelmon.jar", Sha256 = Hash, Size = 1, Url = "http://127.0.0.1/mods/pixelmon.jar" },
            new() { Category = "config", Path = "pixelmon/main.toml", Sha256 = Hash, Size = 1, Url = "http://127.0.0.1/config/main.toml" },
            new() { Category = "resourcepacks", Path = "pack.zip", Sha256 = Hash, Size = 1, Url = "http://127.0.0.1/pack.zip" },
            new() { Category = "shaderpacks", Path = "shader.zip", Sha256 = Hash, Size = 1, Url = "http://127.0.0.1/shader.zip" },
        ],
        DeletedFiles = [new() { Category = "mods", Path = "old.jar" }],
    };

    /// <summary>
    /// The action breaks exactly one field, and the paired text must appear in the message of the
    /// InvalidDataException that Validate throws.
    /// </summary>
    static readonly Dictionary<string, (Action<PatchManifest> Apply, string Message)> Faults = new()
    {
        ["manifest version 2"] = (m => m.Version = 2, "Unsupported manifest version"),
        ["bad launcherVersion"] = (m => m.LauncherVersion = "one", "launcherVersion is invalid"),
        ["rollback below the running launcher"] = (m => m.LauncherVersion = "1.1.9", "Manifest rollback rejected"),
        ["bad minimumLauncherVersion"] = (m => m.MinimumLauncherVersion = "", "minimumLauncherVersion is invalid"),
        ["minimum above launcher"] = (m => m.MinimumLauncherVersion = "1.3.0", "exceeds launcherVersion"),
        ["bad generatedAt"] = (m => m.GeneratedAt = "yesterday", "generatedAt is invalid"),
        ["unmanaged category"] = (m => m.Files[0].Category = "saves", "unmanaged manifest category"),
        ["rooted path"] = (m => m.Files[0].Path = "/etc/passwd", "Unsafe manifest path"),
        ["empty path part"] = (m => m.Files[0].Path = "a//b.jar", "Unsafe manifest path"),
        ["parent path part"] = (m => m.DeletedFiles[0].Path = "../options.txt", "Unsafe manifest path"),
        ["bad file hash"] = (m => m.Files[0].Sha256 = new string('g', 64), "Invalid SHA-256 for file"),
        ["non-http url"] = (m => m.Files[0].Url = "file:///etc/passwd", "Invalid download URL"),
        ["duplicate target"] = (m => m.Files[1] = new() { Category = "mods", Path = "pixelmon.jar", Sha256 = Hash, Url = "http://127.0.0.1/x" }, "Duplicate manifest target"),
        ["delete of a file"] = (m => m.DeletedFiles[0].Path = "pixelmon.jar", "conflicts with delete"),
        ["package without size"] = (m => m.LauncherPackage!.Size = 0, "Launcher package size"),
        ["package without hash"] = (m => m.LauncherPackage!.Sha256 = "", "Invalid SHA-256 for launcher package"),
        ["package without url"] = (m => m.LauncherPackage!.Url = "", "Invalid download URL for launcher package"),
    };

    [Fact]
    public void Validate_accepts_a_well_formed_manifest() =>
        ManifestSecurityValidator.Validate(Valid(), new Version(1, 2, 0, 0));

    /// <summary>
    /// Only the key goes into the theory data, so each case is listed under its readable name; the
    /// action and message are looked up again inside the test.
    /// </summary>
    public static TheoryData<string> FaultNames => new(Faults.Keys);

    [Theory]
    [MemberData(nameof(FaultNames))]
    public void Validate_refuses(string fault)
    {
        var manifest = Valid();
        Faults[fault].Apply(manifest);

        // The running version 1.2.0 sits above the rollback case's 1.1.9. The minimum case's 1.3.0
        // is refused because it exceeds the manifest's own launcherVersion of 1.2.0.
        Assert.Contains(Faults[fault].Message, Assert.Throws<InvalidDataException>(() => ManifestSecurityValidator.Validate(manifest, new Version(1, 2, 0))).Message);
    }

    /// <summary>
    /// Bytes are the timestamp text plus content. Equal times with empty content give identical
    /// bytes, while extra content changes the bytes but not the time.
    /// </summary>
    static (PatchManifest Manifest, byte[] Bytes) Published(string generatedAt, string content = "")
    {
        var manifest = Valid();
        manifest.GeneratedAt = generatedAt;
        return (manifest, Encoding.UTF8.GetBytes(generatedAt + content));
    }

    const string Url = "http://127.0.0.1/manifest.json";

    [Fact]
    public async Task ReplayGuard_records_the_newest_manifest_and_lets_the_same_one_pass_again()
    {
        // The security subfolder does not exist yet, so recording has to work into a folder that
        // is not there.
        var state = Path.Combine(TestSupport.TempDir(), "security", "manifest-state.json");
        var first = Published("2026-12-01T10:00:00Z");
        var next = Published("2026-12-02T10:00:00Z");

        await ManifestReplayGuard.ValidateAndRecordAsync(first.Manifest, first.Bytes, Url, state);
        // Passing the very same manifest twice must not count as a replay.
        await ManifestReplayGuard.ValidateAndRecordAsync(first.Manifest, first.Bytes, Url, state);
        await ManifestReplayGuard.ValidateAndRecordAsync(next.Manifest, next.Bytes, Url, state);

        // The expected text leaves off the zone letter, so it matches the newer time however the
        // zone is written after it.
        Assert.Contains("2026-12-02T10:00:00", File.ReadAllText(state));
    }

    [Theory]
    [InlineData("older", "Manifest replay rejected")]
    [InlineData("same time, other content", "Manifest equivocation rejected")]
    [InlineData("corrupted state", "Manifest replay state is corrupted")]
    public async Task ReplayGuard_refuses(string fault, string message)
    {
        var state = Path.Combine(TestSupport.TempDir(), "manifest-state.json");
        var accepted = Published("2026-12-02T10:00:00Z");
        await ManifestReplayGuard.ValidateAndRecordAsync(accepted.Manifest, accepted.Bytes, Url, state);
        // The replayed manifest is one of three: an earlier time, the same time with extra bytes,
        // or the accepted one itself. The accepted one is refused only because the state gets
        // truncated next.
        var (manifest, bytes) = fault switch
        {
            "older" => Published("2026-12-01T10:00:00Z"),
            "same time, other content" => Published("2026-12-02T10:00:00Z", " changed"),
            _ => accepted,
        };
        if (fault == "corrupted state") File.WriteAllText(state, "{\"ManifestUrl\":");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => ManifestReplayGuard.ValidateAndRecordAsync(manifest, bytes, Url, state));

        Assert.Contains(message, error.Message);
    }
}
