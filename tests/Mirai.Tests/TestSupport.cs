/*
 * Shared helpers for the tests: a temporary folder per call, file writing, lowercase SHA-256 hex,
 * free loopback ports, a small HTTP file server, starting the project's programs under dotnet, and
 * snapshotting a folder as path-to-text pairs. Serve takes its port from FreePort, and
 * RunProgramAsync builds on StartProgram.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Mirai.Tests;

static class TestSupport
{
    public static string TempDir()
    {
        // A new GUID per call keeps tests apart. The folders are not removed afterwards.
        var path = Path.Combine(Path.GetTempPath(), "mirai-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Writes text to root/relative, creating its folders.</summary>
    public static void WriteFile(string root, string relative, string text)
    {
        var path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Lowercase hex, the form the tests put in manifests and pass to --sha256.
    /// </summary>
    public static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The port is released before it is returned, so it stays free only until something else
        // takes it.
        listener.Stop();
        return port;
    }

    /// <summary>Serves the given bytes by path on 127.0.0.1 until disposed; any other path is a 404.</summary>
    public static HttpListener Serve(IReadOnlyDictionary<string, byte[]> files, out string baseUrl)
    {
        baseUrl = $"http://127.0.0.1:{FreePort()}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        // Requests are served one at a time in a background loop that checks IsListening before
        // each wait.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                // The request path without its leading slash is the key. For example, /mods/b.jar
                // looks up mods/b.jar.
                if (files.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                    await context.Response.OutputStream.WriteAsync(body);
                else
                    context.Response.StatusCode = 404;
                // Closing the response sends it; a miss gets an empty body with status 404.
                context.Response.Close();
            }
        });
        return listener;
    }

    /// <summary>Starts one of the project's programs, built beside the tests, with dotnet.</summary>
    public static Process StartProgram(string name, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The program's DLL must sit in the test output folder as name.dll.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, name + ".dll"));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info)!;
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunProgramAsync(string name, params string[] args)
    {
        using var process = StartProgram(name, args);
        // Both streams are read concurrently before waiting for exit, so a full output pipe cannot
        // stall the child process.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, await output, await error);
    }

    /// <summary>Every file under root by relative path, with its text; files under the folder named skip are left out.</summary>
    public static Dictionary<string, string> ReadTree(string root, string? skip = null) =>
        Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Where(f => skip is null || !Path.GetRelativePath(root, f).StartsWith(skip + Path.DirectorySeparatorChar))
            .ToDictionary(f => Path.GetRelativePath(root, f), File.ReadAllText);
}
