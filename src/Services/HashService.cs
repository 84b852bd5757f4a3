/*
 * Hashes a file's bytes with SHA-256, reading asynchronously, and returns the digest as lowercase
 * hex.
 */
using System.IO;
using System.Security.Cryptography;

namespace BrabeVio.Services;

public static class HashService
{
    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        await using FileStream stream = new(
            filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        // The 32-byte digest becomes 64 hex characters.
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, ct));
    }
}
