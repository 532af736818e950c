/*
 * Computes lowercase hex SHA-256 digests of files and compares two hex digests byte by byte in
 * constant time.
 */
using System.Security.Cryptography;

namespace Mirai.Launcher.Core.Services;

public static class HashService
{
    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var stream = File.OpenRead(path);
        var bytes = await SHA256.HashDataAsync(stream, ct);
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static bool EqualsHash(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;

        try
        {
            // Decoding the hex makes the comparison ignore letter case. Odd-length or non-hex
            // input throws FormatException and gives false.
            var left = Convert.FromHexString(a.Trim());
            var right = Convert.FromHexString(b.Trim());
            // Both values must decode to exactly 32 bytes, the SHA-256 size.
            return left.Length == 32 && right.Length == 32 && CryptographicOperations.FixedTimeEquals(left, right);
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
