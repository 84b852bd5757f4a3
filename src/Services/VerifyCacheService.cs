using System.IO;
using System.Text.Json;
using BrabeVio.Models;

namespace BrabeVio.Services;

public class VerifyCacheService : IVerifyCacheService
{
    private const string CacheFileName = "verified-manifest.json";
    private readonly string _path;

    public VerifyCacheService(string appDataDir)
    {
        _path = Path.Combine(appDataDir, CacheFileName);
    }

    public VerifyCache Load()
    {
        if (!File.Exists(_path)) return Empty();
        try
        {
            var json = File.ReadAllText(_path);
            return JsonSerializer.Deserialize<VerifyCache>(json) ?? Empty();
        }
        catch
        {
            // Corrupted / unreadable cache - treat as empty and let the next
            // verify rebuild it rather than failing launch.
            return Empty();
        }
    }

    public void Save(VerifyCache cache)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written directly rather than through a temp file; a torn write is caught on the next
            // Load and read as an empty cache.
            File.WriteAllText(_path, JsonSerializer.Serialize(cache, JsonOpts));
        }
        catch
        {
            // Cache is a pure performance optimisation - never block launch on failure.
        }
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path)) File.Delete(_path);
        }
        catch { }
    }

    /// <summary>
    /// DateTime.MinValue marks a cache that was never verified.
    /// </summary>
    private static VerifyCache Empty() => new(DateTime.MinValue, new());

    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };
}
