// What the launcher does with Mirai.Launcher.Core, in order, through its public calls only.
using System.Reflection;
using System.Text.Json;
using Mirai.Launcher.Core.Models;
using Mirai.Launcher.Core.Services;

// Read once and used twice: as the running launcher version that Validate checks the manifest
// against, and as the version text in the support bundle.
try
{
    var settings = await SettingsService.LoadAsync();
    LauncherLogService.Info("Launcher core example started.");
    var version = Assembly.GetExecutingAssembly().GetName().Version!;

    using var http = new HttpClient();
    var bytes = await http.GetByteArrayAsync(settings.ManifestUrl);
    // Web defaults match camelCase JSON names without regard to case. A JSON null gives a null
    // result, which the ?? turns into an error.
    var manifest = JsonSerializer.Deserialize<PatchManifest>(bytes, new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("Manifest is empty.");
    // Validation throws before the replay guard runs, so a refused manifest is never recorded in
    // the guard's state file.
    ManifestSecurityValidator.Validate(manifest, version);
    // The guard gets the exact downloaded bytes alongside the parsed manifest.
    await ManifestReplayGuard.ValidateAndRecordAsync(manifest, bytes, settings.ManifestUrl, ManifestReplayGuard.DefaultStatePath);

    var patches = new PatchService(http);
    var outdated = await patches.FindOutdatedAsync(manifest, settings.GameRoot);
    // Only the files found outdated are downloaded; the manifest's deletions are passed separately
    // and applied in the same call.
    await patches.ApplyAsync(outdated, manifest.DeletedFiles, settings.GameRoot, new ConsoleProgress());
    Console.WriteLine($"Files synced: {outdated.Count}");

    var status = await new ServerStatusService().QueryAsync(settings.ServerHost, settings.ServerPort);
    Console.WriteLine(status.Online
        ? $"Server {settings.ServerHost}:{settings.ServerPort} online: {status.PlayersOnline}/{status.MaxPlayers} players, {status.Version}, \"{status.Description}\", {status.LatencyMs} ms"
        : $"Server {settings.ServerHost}:{settings.ServerPort} offline: {status.Error}");

    var bundle = await new DiagnosticsBundleService().CreateAsync(settings, manifest, version.ToString());
    Console.WriteLine($"Support bundle: {bundle}");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine($"Error: {ex.Message}");
    LauncherLogService.Error("Launcher core example failed.", ex);
    // Any failure in the steps above is printed, logged with its exception, and ends the program
    // with exit code 1 instead of 0.
    return 1;
}

sealed class ConsoleProgress : IProgress<PatchProgress>
{
    public void Report(PatchProgress value) =>
        Console.WriteLine($"[{value.Index}/{value.Total}] {value.File}: {value.Bytes}/{value.TotalBytes} bytes");
}
