/*
 * Loads and saves LauncherSettings as indented JSON in a fixed file under the local
 * application-data folder. LoadAsync returns defaults when the file is absent. It swaps two known
 * plain-HTTP endpoint values for the current defaults and resets a blank runtime root, or one
 * pointing at the shared game folder. It writes the file back only when one of these repairs
 * happened.
 */
using System.IO;
using System.Text.Json;
using Mirai.Launcher.Core.Models;

namespace Mirai.Launcher.Core.Services;

public static class SettingsService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MiraiLauncher",
        "settings.json");

    public static async Task<LauncherSettings> LoadAsync()
    {
        if (!File.Exists(SettingsPath))
            return new LauncherSettings();

        var json = await File.ReadAllTextAsync(SettingsPath);
        // A JSON null document gives null here, so defaults are used instead; malformed JSON
        // throws JsonException to the caller, and any property missing from the file keeps its
        // initializer value.
        var settings = JsonSerializer.Deserialize<LauncherSettings>(json) ?? new LauncherSettings();
        var changed = false;
        var defaults = new LauncherSettings();

        if (string.Equals(settings.ManifestUrl?.Trim(), "http://203.0.113.10/mirai-launcher-api/manifest.json", StringComparison.OrdinalIgnoreCase))
        {
            settings.ManifestUrl = defaults.ManifestUrl;
            changed = true;
        }

        if (string.Equals(settings.AuthApiUrl?.Trim(), "http://203.0.113.10/mirai-auth-api/index.php", StringComparison.OrdinalIgnoreCase))
        {
            settings.AuthApiUrl = defaults.AuthApiUrl;
            changed = true;
        }

        var sharedMinecraftRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            ".minecraft");
        // Both paths are made absolute, stripped of trailing separators and compared without
        // regard to case, so the shared folder written with a trailing slash or different casing
        // still matches.
        if (string.IsNullOrWhiteSpace(settings.RuntimeRoot) ||
            string.Equals(
                Path.GetFullPath(settings.RuntimeRoot).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(sharedMinecraftRoot).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
        {
            settings.RuntimeRoot = LauncherSettings.DefaultRuntimeRoot;
            changed = true;
        }

        if (changed)
            await SaveAsync(settings);

        return settings;
    }

    public static async Task SaveAsync(LauncherSettings settings)
    {
        // The settings folder is created first, so the first save on a new machine does not fail
        // for lack of a directory.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var json = JsonSerializer.Serialize(settings, JsonOptions);
        await File.WriteAllTextAsync(SettingsPath, json);
    }
}
