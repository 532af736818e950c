/*
 * Defines the data shape of an update manifest: version strings, an optional launcher package, the
 * files to fetch and the files to remove. Each entry is keyed by a category and a relative path,
 * and entries with content also carry a SHA-256 digest and a size.
 */
using Mirai.Launcher.Core.Services;

namespace Mirai.Launcher.Core.Models;

public sealed class PatchManifest
{
    /// <summary>
    /// This starts at ManifestSecurityValidator.SupportedManifestVersion, so a newly built manifest
    /// carries the version the validator names as supported.
    /// </summary>
    public int Version { get; set; } = ManifestSecurityValidator.SupportedManifestVersion;
    public string GeneratedAt { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string LauncherVersion { get; set; } = "";
    public string MinimumLauncherVersion { get; set; } = "";
    public string StoreUrl { get; set; } = "";
    public LauncherPackage? LauncherPackage { get; set; }
    public List<PatchFile> Files { get; set; } = new();
    public List<PatchDelete> DeletedFiles { get; set; } = new();
}

public sealed class PatchDelete
{
    public string Category { get; set; } = "";
    public string Path { get; set; } = "";
}

public sealed class LauncherPackage
{
    public string Url { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
}

public sealed class PatchFile
{
    public string Category { get; set; } = "";
    public string Path { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long Size { get; set; }
    public string Url { get; set; } = "";
    /// <summary>
    /// The default is true, so an entry whose JSON leaves out this field still counts as required.
    /// </summary>
    public bool Required { get; set; } = true;
}
