/*
 * Holds the launcher's user-editable configuration with a built-in default for every property;
 * SettingsService reads and writes an instance of it as JSON.
 */
namespace Mirai.Launcher.Core.Models;

public sealed class LauncherSettings
{
    public string ManifestUrl { get; set; } = "https://203.0.113.10/mirai-launcher-api/manifest.json";
    public string AuthApiUrl { get; set; } = "https://203.0.113.10/mirai-auth-api/index.php";
    public string GameRoot { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ".mirai-pixelmon");
    /// <summary>
    /// This is static and rebuilt on each read, so SettingsService can restore it when a stored
    /// RuntimeRoot is blank or points at the shared game folder.
    /// </summary>
    public static string DefaultRuntimeRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MiraiLauncher",
        "runtime",
        "minecraft");
    public string RuntimeRoot { get; set; } = DefaultRuntimeRoot;
    public string Username { get; set; } = "MiraiPlayer";
    public bool RememberUsername { get; set; } = true;
    public int MemoryMb { get; set; } = 4096;
    public string VersionId { get; set; } = "neoforge-21.1.248";
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ServerPort { get; set; } = 25572;
    public bool AutoJoinServerOnLaunch { get; set; }
    public string LaunchCommand { get; set; } = "";
    public string LaunchArguments { get; set; } = "";
}
