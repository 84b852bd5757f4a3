/*
 * Keeps a JSON map from mod id to version string in installed-mods.json under the app data
 * directory. Installing extracts a zip into the game's mods folder and then records the version.
 * Removing deletes one named folder and drops the entry. Each change reads the whole map, edits it
 * and writes it back, and the update check compares the stored version with a given one.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using BrabeVio.Models;

namespace BrabeVio.Services;

public class ModService : IModService
{
    private readonly string _installedPath;

    public ModService(string appDataDir)
    {
        _installedPath = Path.Combine(appDataDir, "installed-mods.json");
    }

    public Dictionary<string, string> GetInstalledMods()
    {
        if (!File.Exists(_installedPath)) return new Dictionary<string, string>();
        var json = File.ReadAllText(_installedPath);
        // A JSON null literal falls back to an empty map, while malformed JSON throws to the
        // caller.
        return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new();
    }

    private void SaveInstalledMods(Dictionary<string, string> mods)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_installedPath)!);
        File.WriteAllText(_installedPath, JsonSerializer.Serialize(mods, new JsonSerializerOptions { WriteIndented = true }));
    }

    public void InstallMod(string zipPath, string installPath, string modId, string version)
    {
        var modsDir = Path.Combine(installPath, "mods");
        Directory.CreateDirectory(modsDir);

        // Reinstalling replaces files the zip contains, and files already in the folder that the
        // zip lacks stay in place.
        ZipFile.ExtractToDirectory(zipPath, modsDir, overwriteFiles: true);

        var mods = GetInstalledMods();
        // The indexer adds a new entry or replaces an existing version.
        mods[modId] = version;
        SaveInstalledMods(mods);
    }

    public void RemoveMod(string installPath, string folderName, string modId)
    {
        var path = Path.Combine(installPath, "mods", folderName);
        // A missing folder is skipped, but the entry is still dropped from the map.
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true);

        var mods = GetInstalledMods();
        mods.Remove(modId);
        SaveInstalledMods(mods);
    }

    public bool IsUpdateAvailable(string modId, string latestVersion)
    {
        // Only recorded mods can report an update, and any exact string difference counts, so
        // "1.0" against "1.0.0" reports one.
        return GetInstalledMods().TryGetValue(modId, out var installed) && installed != latestVersion;
    }
}
