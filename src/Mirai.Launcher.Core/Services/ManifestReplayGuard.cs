/*
 * Guards against replayed or conflicting manifests by remembering the URL, generatedAt timestamp
 * and SHA-256 of the last accepted manifest in a state file. When the URLs match,
 * ValidateAndRecordAsync rejects an older timestamp, requires an equal timestamp to carry the same
 * hash, and replaces the record for a newer one. Only one URL is tracked, so a manifest from a
 * different URL overwrites the record without any comparison.
 */
using System.Text.Json;
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// Persists the newest accepted manifest so replays of older signed metadata are rejected.
/// </summary>
public static class ManifestReplayGuard
{
    /// <summary>
    /// Per-user location under the local application data folder; callers pass this or another path
    /// as statePath.
    /// </summary>
    public static string DefaultStatePath
        => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MiraiLauncher",
            "security",
            "manifest-state.json");

    public static async Task ValidateAndRecordAsync(
        PatchManifest manifest,
        ReadOnlyMemory<byte> manifestBytes,
        string manifestUrl,
        string statePath,
        CancellationToken ct = default)
    {
        if (!DateTimeOffset.TryParse(manifest.GeneratedAt, out var currentGeneratedAt))
            throw new InvalidDataException("Manifest generatedAt is invalid.");
        // The hash covers the raw bytes as received rather than the parsed manifest, so any byte
        // change under an unchanged timestamp counts as different content.
        var currentHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(manifestBytes.Span)).ToLowerInvariant();

        ManifestReplayState? previous = null;
        if (File.Exists(statePath))
        {
            try
            {
                await using var stream = File.OpenRead(statePath);
                // A file holding JSON null deserializes to null and is treated as having no prior
                // state; parse and read failures are rethrown as InvalidDataException.
                previous = await JsonSerializer.DeserializeAsync<ManifestReplayState>(stream, cancellationToken: ct);
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Manifest replay state is corrupted.", ex);
            }
            catch (IOException ex)
            {
                throw new InvalidDataException("Manifest replay state cannot be read.", ex);
            }
        }

        // URLs are compared ignoring case. A matching record with an unparsable timestamp or empty
        // hash throws instead of being overwritten.
        if (previous is not null && string.Equals(previous.ManifestUrl, manifestUrl, StringComparison.OrdinalIgnoreCase))
        {
            if (!DateTimeOffset.TryParse(previous.GeneratedAt, out var previousGeneratedAt) ||
                string.IsNullOrWhiteSpace(previous.Sha256))
                throw new InvalidDataException("Manifest replay state is invalid.");
            // DateTimeOffset comparison uses the UTC instant, so the same moment written with
            // different offsets counts as equal.
            if (currentGeneratedAt < previousGeneratedAt)
                throw new InvalidDataException(
                    $"Manifest replay rejected: {currentGeneratedAt:O} < {previousGeneratedAt:O}.");
            if (currentGeneratedAt == previousGeneratedAt)
            {
                if (!HashService.EqualsHash(currentHash, previous.Sha256))
                    throw new InvalidDataException(
                        "Manifest equivocation rejected: same timestamp with different content.");
                // Seeing the same manifest again returns without rewriting the state file.
                return;
            }
        }

        var newState = new ManifestReplayState
        {
            ManifestUrl = manifestUrl,
            GeneratedAt = currentGeneratedAt.ToString("O"),
            Sha256 = currentHash,
            LauncherVersion = manifest.LauncherVersion
        };
        Directory.CreateDirectory(Path.GetDirectoryName(statePath)
            ?? throw new InvalidDataException("Manifest replay state path is invalid."));
        // A unique temp name opened with FileMode.CreateNew never reuses an existing file. The
        // finished JSON is moved over the state file, and the finally block deletes the temp file
        // only if that move did not happen.
        var tempPath = statePath + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            await using (var stream = new FileStream(
                tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, newState, cancellationToken: ct);
                await stream.FlushAsync(ct);
            }
            File.Move(tempPath, statePath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private sealed class ManifestReplayState
    {
        public string ManifestUrl { get; set; } = "";
        public string GeneratedAt { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string LauncherVersion { get; set; } = "";
    }
}
