/*
 * Command-line updater that downloads a zip package, checks its SHA-256 against an expected hash,
 * hands it to the transaction service to apply to a target directory, and can then start an
 * executable. The download goes to a per-run temp folder, which is removed afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Mirai.Launcher.Core.Services;

internal class Program
{
    /// <summary>
    /// Blocks on the async run so its result becomes the process exit code: 0 success, 1 failure, 2
    /// usage error.
    /// </summary>
    static int Main(string[] args) => RunAsync(args).GetAwaiter().GetResult();

    private static async Task<int> RunAsync(string[] args)
    {
        string url = Arg(args, "--url");
        string expectedSha = Arg(args, "--sha256");
        string target = Path.GetFullPath(Arg(args, "--target", AppContext.BaseDirectory));
        string restart = Arg(args, "--restart");
        string waitPidText = Arg(args, "--wait-pid");
        if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(expectedSha))
        {
            Console.Error.WriteLine("Usage: MiraiUpdater --url <zip> --sha256 <hash> --target <dir> [--wait-pid <pid>] [--restart <exe>]");
            return 2;
        }
        // An unparsable or missing --wait-pid skips waiting; ArgumentException from an
        // already-exited process is ignored.
        if (int.TryParse(waitPidText, out int waitPid))
        {
            try { await Process.GetProcessById(waitPid).WaitForExitAsync(); } catch (ArgumentException) { }
        }
        // The millisecond UTC stamp gives each run its own work folder.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        string work = Path.Combine(Path.GetTempPath(), "MiraiUpdater", stamp);
        string package = Path.Combine(work, "package.zip");
        Directory.CreateDirectory(work);
        Directory.CreateDirectory(target);
        var transaction = new LauncherUpdateTransactionService();
        try
        {
            transaction.RecoverIncomplete(target);
            using HttpClient http = new() { Timeout = TimeSpan.FromMinutes(10) };
            using HttpResponseMessage response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            await using (Stream input = await response.Content.ReadAsStreamAsync())
            await using (FileStream output = File.Create(package)) await input.CopyToAsync(output);
            string actual = await HashService.Sha256Async(package);
            // Checked before applying, so a mismatch throws, the run returns 1 and the package is
            // never applied.
            if (!HashService.EqualsHash(actual, expectedSha)) throw new InvalidDataException("Updater package SHA-256 mismatch.");
            await transaction.ApplyPackageAsync(package, target);
            Console.WriteLine("Launcher update applied successfully.");
            if (!string.IsNullOrWhiteSpace(restart))
            {
                // A relative name like "Mirai.exe" resolves inside target; a missing file is
                // skipped and the run still returns 0.
                string candidate = Path.IsPathRooted(restart) ? restart : Path.Combine(target, restart);
                if (File.Exists(candidate)) Process.Start(new ProcessStartInfo { FileName = candidate, WorkingDirectory = target, UseShellExecute = true });
            }
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            return 1;
        }
        finally
        {
            // Cleanup failures are swallowed so they cannot change the exit code.
            try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch { }
        }
    }

    internal static string Arg(string[] a, string name, string fallback = "")
    {
        // The first exact match wins; a flag given as the last argument returns the fallback.
        int i = Array.IndexOf(a, name);
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : fallback;
    }
}
