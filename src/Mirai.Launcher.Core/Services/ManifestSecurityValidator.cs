/*
 * Rejects parsed manifests that break structural and safety rules before their contents are used.
 * Validate checks the format version, the launcher version against the running one and the
 * minimum, the timestamp, every URL and hash, and every file and delete target, throwing
 * InvalidDataException on the first failure. Targets are keyed by category and path in one
 * case-insensitive set shared by files and deletes, so a path may appear only once across both
 * lists.
 */
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// Security checks that must run after this launcher has verified and parsed the signed manifest.
/// </summary>
public static class ManifestSecurityValidator
{
    /// <summary>
    /// Validate accepts only this exact version; older and newer formats both throw.
    /// </summary>
    public const int SupportedManifestVersion = 3;

    /// <summary>
    /// The only categories a target may use; any other category is rejected.
    /// </summary>
    private static readonly HashSet<string> ManagedCategories = new(StringComparer.OrdinalIgnoreCase)
    {
        "mods", "config", "resourcepacks", "shaderpacks"
    };

    public static void Validate(PatchManifest manifest, Version? currentLauncherVersion = null)
    {
        if (manifest.Version != SupportedManifestVersion)
            throw new InvalidDataException($"Unsupported manifest version: {manifest.Version}");

        if (!Version.TryParse(manifest.LauncherVersion, out var remoteVersion))
            throw new InvalidDataException("Manifest launcherVersion is invalid.");
        if (currentLauncherVersion is not null &&
            NormalizeThreePart(remoteVersion) < NormalizeThreePart(currentLauncherVersion))
        {
            throw new InvalidDataException(
                $"Manifest rollback rejected: remote {remoteVersion} < current {currentLauncherVersion}.");
        }
        if (!Version.TryParse(manifest.MinimumLauncherVersion, out var minimumVersion))
            throw new InvalidDataException("Manifest minimumLauncherVersion is invalid.");
        // Compares the raw versions, so minimum 1.4.0 with launcherVersion 1.4 throws, because an
        // absent build component sorts below 0.
        if (minimumVersion > remoteVersion)
            throw new InvalidDataException("Manifest minimumLauncherVersion exceeds launcherVersion.");

        if (!DateTimeOffset.TryParse(manifest.GeneratedAt, out _))
            throw new InvalidDataException("Manifest generatedAt is invalid.");

        // The store URL is optional, but when present it must be an absolute http or https URL.
        if (!string.IsNullOrWhiteSpace(manifest.StoreUrl))
            ValidateHttpUrl(manifest.StoreUrl, "store");

        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            ValidateCategoryAndPath(file.Category, file.Path);
            ValidateSha256(file.Sha256, "file " + file.Path);
            ValidateHttpUrl(file.Url, "file " + file.Path);
            // A size of 0 is allowed for files, unlike the launcher package below.
            if (file.Size < 0) throw new InvalidDataException("Manifest file size is invalid: " + file.Path);
            // mods/A.jar and MODS\a.jar produce keys that collide in the case-insensitive set.
            var key = TargetKey(file.Category, file.Path);
            if (!targets.Add(key))
                throw new InvalidDataException("Duplicate manifest target: " + file.Category + "/" + file.Path);
        }

        // Deletes share the set with files, so a path that is both downloaded and deleted is a
        // conflict, as is a repeated delete.
        foreach (var delete in manifest.DeletedFiles)
        {
            ValidateCategoryAndPath(delete.Category, delete.Path);
            var key = TargetKey(delete.Category, delete.Path);
            if (!targets.Add(key))
                throw new InvalidDataException(
                    "Manifest target conflicts with delete: " + delete.Category + "/" + delete.Path);
        }

        if (manifest.LauncherPackage is not null)
        {
            if (manifest.LauncherPackage.Size <= 0)
                throw new InvalidDataException("Launcher package size is invalid.");
            ValidateSha256(manifest.LauncherPackage.Sha256, "launcher package");
            ValidateHttpUrl(manifest.LauncherPackage.Url, "launcher package");
        }
    }

    /// <summary>
    /// System.Version reports a missing Build as -1, so it is raised to 0, and Revision is dropped.
    /// </summary>
    private static Version NormalizeThreePart(Version version) =>
        new(version.Major, version.Minor, Math.Max(version.Build, 0));

    private static void ValidateCategoryAndPath(string category, string path)
    {
        if (string.IsNullOrWhiteSpace(category) ||
            category.Contains('/') || category.Contains('\\') || category is "." or ".." ||
            !ManagedCategories.Contains(category))
            throw new InvalidDataException("Unsafe or unmanaged manifest category: " + category);

        // The path must be relative and, once backslashes become slashes, contain no empty, . or
        // .. segment, so a//b, a/ and ../x all throw.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            throw new InvalidDataException("Unsafe manifest path: " + path);
        foreach (var part in path.Replace('\\', '/').Split('/'))
        {
            if (part.Length == 0 || part is "." or "..")
                throw new InvalidDataException("Unsafe manifest path: " + path);
        }
    }

    private static string TargetKey(string category, string path) =>
        category.Trim() + "/" + path.Replace('\\', '/');

    /// <summary>
    /// Accepts exactly 64 hex characters after trimming, in either case; Convert.FromHexString
    /// throws FormatException on any non-hex character, and that is rethrown as
    /// InvalidDataException.
    /// </summary>
    private static void ValidateSha256(string? hash, string label)
    {
        if (string.IsNullOrWhiteSpace(hash) || hash.Trim().Length != 64)
            throw new InvalidDataException("Invalid SHA-256 for " + label + ".");
        try
        {
            var raw = Convert.FromHexString(hash.Trim());
            if (raw.Length != 32) throw new InvalidDataException("Invalid SHA-256 for " + label + ".");
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Invalid SHA-256 for " + label + ".");
        }
    }

    /// <summary>
    /// Requires an absolute URI with the http or https scheme; a null value fails TryCreate and is
    /// rejected.
    /// </summary>
    private static void ValidateHttpUrl(string? value, string label)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidDataException("Invalid download URL for " + label + ".");
    }
}
