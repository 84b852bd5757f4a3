using System;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.TexturePacks;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrabeVio.Services.TexturePacks;

/// <summary>
/// Installs, removes and assembles OpenGOAL texture packs.
///
/// A pack is a zip whose <c>texture_replacements/</c> folder mirrors the
/// game's texture tree. Assembling copies every enabled pack's replacements
/// into <c>custom_assets/&lt;game&gt;/texture_replacements/</c> under the
/// project folder.
///
/// The files the launcher put there are recorded in a marker it takes back
/// out before it assembles again.
/// </summary>
public sealed class TexturePackService : ITexturePackService
{
    private const string ReplacementsFolder = "texture_replacements";
    private const string MetadataFile = "metadata.json";

    /// <summary>Suffix of the folder a pack is unzipped into while it installs.
    /// Only a launcher that has crashed leaves one behind, so it is always safe
    /// to clear.</summary>
    private const string StagingSuffix = ".installing";

    /// <summary>Suffix a pack carries while it is being swapped out for a fresh
    /// install.</summary>
    private const string ReplacedSuffix = ".replacing";

    /// <summary>Records the files the launcher copied into the composed folder, so
    /// the next run can take back exactly its own output and nothing the player
    /// put there.</summary>
    public const string MarkerFile = ".brabevio-packs.json";

    /// <summary>The folder a game's installed packs are unzipped into,
    /// <c>[install folder]/texture-packs/&lt;runtime name&gt;/</c>.</summary>
    public string PacksDirectoryFor(AppSettings settings, GameId game) =>
        Path.Combine(settings.InstallPath, "texture-packs",
            GameCatalog.Get(game).RuntimeName);

    /// <summary>The folder the assembled replacements are written into, or null
    /// when no project folder is configured.</summary>
    /// <remarks>
    /// This is <c>custom_assets/&lt;game&gt;/texture_replacements</c> under the
    /// project folder; <see cref="Compose"/> never touches a file in it that it
    /// did not put there.
    /// </remarks>
    public static string? ReplacementsDirectoryFor(AppSettings settings, GameId game) =>
        settings.ProjectDirectory is { } project
            ? Path.Combine(project, "custom_assets", GameCatalog.Get(game).RuntimeName, ReplacementsFolder)
            : null;

    /// <summary>Every pack installed for <paramref name="game"/>, regardless of
    /// whether the player has it switched on. Packs are listed in the order
    /// least wins, which is reverse priority order.</summary>
    public IReadOnlyList<TexturePack> Installed(AppSettings settings, GameId game)
    {
        var root = PacksDirectoryFor(settings, game);
        if (!Directory.Exists(root)) return System.Array.Empty<TexturePack>();

        var installed = new Dictionary<string, TexturePack>(System.StringComparer.OrdinalIgnoreCase);
        foreach (var directory in Directory.GetDirectories(root))
        {
            // Whatever an interrupted install left behind.
            if (directory.EndsWith(StagingSuffix, System.StringComparison.OrdinalIgnoreCase)) continue;
            if (directory.EndsWith(ReplacedSuffix, System.StringComparison.OrdinalIgnoreCase)) continue;

            // A later directory with the same id replaces an earlier one; ids compare without
            // regard to case, as folder names do on Windows.
            if (ReadInstalled(directory) is { } pack) installed[pack.Id] = pack;
        }

        // Arrange them by priority. The list runs least wins first, so a
        // directory the player added by hand sinks to the bottom rather than
        // being dropped or left in an arbitrary place.
        var ordered = new List<TexturePack>();
        // Packs named in the settings come first, in settings order; ids the settings name but
        // that are not installed are skipped.
        foreach (var choice in settings.For(game).TexturePacks)
            if (installed.Remove(choice.Id, out var pack)) ordered.Add(pack);
        // What is left was never placed by the player, so it is sorted by id to keep the listing
        // stable between runs.
        ordered.AddRange(installed.Values.OrderBy(p => p.Id, System.StringComparer.OrdinalIgnoreCase));
        return ordered;
    }

    private static TexturePack? ReadInstalled(string directory)
    {
        var replacements = Path.Combine(directory, ReplacementsFolder);
        // A folder with no replacements is not a pack, even if it holds metadata.
        if (!Directory.Exists(replacements)) return null;

        var metadataFile = Path.Combine(directory, MetadataFile);
        var metadata = TexturePackMetadata.Parse(
            File.Exists(metadataFile) ? File.ReadAllText(metadataFile) : null);

        var id = Path.GetFileName(directory);
        // Missing or blank metadata falls back to the folder name, so every listed pack has a
        // display name.
        if (string.IsNullOrWhiteSpace(metadata.Name)) metadata.Name = id;
        return new TexturePack(id, metadata, directory, CountTextures(replacements));
    }

    private static int CountTextures(string replacements) =>
        Directory.EnumerateFiles(replacements, "*.png", SearchOption.AllDirectories).Count();

    /// <summary>
    /// Install a pack zip for <paramref name="game"/>.
    /// </summary>
    /// <remarks>
    /// The zip is opened at a detected <c>texture_replacements/</c> root, so a
    /// pack zipped from its own folder installs exactly as one zipped from its
    /// contents does. The replacements are the pack's point and have to be
    /// there; its metadata merely describes it and must not be able to stand
    /// in for them.
    /// </remarks>
    public TexturePack Install(string zipPath, AppSettings settings, GameId game)
    {
        if (!File.Exists(zipPath))
            throw new FileNotFoundException($"Expected the pack at {zipPath}", zipPath);

        var info = GameCatalog.Get(game);
        var zipName = Path.GetFileName(zipPath);

        using var zip = OpenZip(zipPath, zipName);
        // This throws before anything is written when the zip has no replacements folder, so a bad
        // zip leaves the library untouched.
        var prefix = FindPrefix(zip, zipName);

        var metadataEntry = zip.GetEntry(prefix + MetadataFile);
        TexturePackMetadata metadata;
        using (var reader = metadataEntry is null ? null : new StreamReader(metadataEntry.Open()))
            metadata = TexturePackMetadata.Parse(reader?.ReadToEnd());

        // Without a usable name the zip's file name is used, which in turn decides the folder the
        // pack lands in.
        if (string.IsNullOrWhiteSpace(metadata.Name))
            metadata.Name = Path.GetFileNameWithoutExtension(zipPath);

        if (!metadata.Supports(info.RuntimeName))
        {
            var made = string.Join(", ", metadata.SupportedGames.Select(GameTitle));
            throw new TexturePackException(
                $"{metadata.Name} is made for {made}, not {info.ShortTitle}.",
                "Pack for another game");
        }

        // The folder comes from the pack's name, not the zip's, so reinstalling a renamed zip
        // replaces the same pack. Two packs whose names slug alike share one folder, and the later
        // install replaces the earlier.
        var id = Slug(metadata.Name);
        var directory = PacksDirectoryFor(settings, game);
        var target = Path.Combine(directory, id);
        var staging = Path.Combine(directory, id + StagingSuffix);
        var replaced = Path.Combine(directory, id + ReplacedSuffix);

        // State a crashed run may have left behind.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);
        if (Directory.Exists(replaced)) Directory.Delete(replaced, true);

        // Extraction goes to a side folder so a failure halfway never leaves a half-written pack
        // under the real name.
        Directory.CreateDirectory(staging);
        int count;
        try
        {
            count = Extract(zip, prefix, staging, zipName);
        }
        catch
        {
            // A pack that fails validation is invisible to the library, so it
            // would otherwise sit here until something noticed.
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            throw;
        }

        // The old pack is parked under a name the library ignores, the new one
        // takes its place, and only then is the old one let go.
        if (Directory.Exists(target))
            Directory.Move(target, replaced);
        // From here on the old pack sits only under the parked name, so a failed move must restore
        // it or the player loses it.
        try
        {
            Directory.Move(staging, target);
        }
        catch
        {
            // The new pack never went in, so put the old one back where it was.
            if (Directory.Exists(replaced) && !Directory.Exists(target))
                Directory.Move(replaced, target);
            throw;
        }
        try
        {
            // A failure here is swallowed; any other exception type still propagates even though
            // the new pack is already in place.
            if (Directory.Exists(replaced)) Directory.Delete(replaced, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The pack is installed, which is what matters. The parked copy is
            // skipped by the library and cleared by the next install of the pack.
        }
        return new TexturePack(id, metadata, target, count);
    }

    /// <summary>The display title of a game the catalogue knows by its
    /// <paramref name="runtimeName"/>.</summary>
    private static string GameTitle(string runtimeName) =>
        GameCatalog.All.FirstOrDefault(g =>
            string.Equals(g.RuntimeName, runtimeName, System.StringComparison.OrdinalIgnoreCase))
        ?.ShortTitle ?? runtimeName;

    /// <summary>Unzip everything under <paramref name="prefix"/> into
    /// <paramref name="staging"/>, dropping the prefix itself and refusing any
    /// entry that would climb out of it.</summary>
    private static int Extract(ZipArchive zip, string prefix, string staging, string zipName)
    {
        var count = 0;
        var replacementsPath = prefix + ReplacementsFolder + "/";

        foreach (var entry in zip.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            // Folder entries and anything outside the detected pack root are skipped; both
            // separators are accepted because some zip tools write backslashes.
            if (path.EndsWith('/') || !path.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase))
                continue;

            // For example, with prefix "MyPack/" the entry "MyPack/texture_replacements/a/b.png"
            // becomes "texture_replacements/a/b.png".
            var relative = path[prefix.Length..];
            var inReplacements = relative.StartsWith(ReplacementsFolder + "/",
                System.StringComparison.OrdinalIgnoreCase);

            // Only the replacements and the metadata belong to the pack. A README
            // or a screenshot the author left in the folder is theirs, and
            // unpacking it into the library would be unexplained clutter.
            if (!inReplacements && !string.Equals(relative, MetadataFile,
                    System.StringComparison.OrdinalIgnoreCase))
                continue;

            // Entries with ".." or empty segments are refused: one badly named
            // entry would otherwise write outside the pack this one is being
            // unzipped into.
            if (relative.Split('/').Any(segment => segment == ".." || segment.Length == 0))
                throw new TexturePackException(
                    $"{zipName} names a path outside the pack: {path}",
                    "Not a texture pack");

            var target = Path.Combine(staging,
                relative.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Duplicate entries that differ only by case or separator overwrite each other rather
            // than failing the install.
            entry.ExtractToFile(target, overwrite: true);

            if (inReplacements && relative.EndsWith(".png", System.StringComparison.OrdinalIgnoreCase))
                count++;
        }

        // Only PNGs under the replacements folder count; metadata and other files there do not
        // make a zip a pack.
        if (count == 0)
            throw new TexturePackException(
                $"{zipName} has no PNG under {replacementsPath}; nothing to replace.",
                "Not a texture pack");
        return count;
    }

    private static ZipArchive OpenZip(string zipPath, string zipName)
    {
        try
        {
            return ZipFile.OpenRead(zipPath);
        }
        catch (InvalidDataException)
        {
            throw new TexturePackException($"{zipName} is not a zip file.", "Not a texture pack");
        }
    }

    /// <summary>Find the shallowest <c>texture_replacements/</c> path. The prefix
    /// up to it (possibly empty) is what the pack's own root looks like, and is
    /// all that <see cref="Extract"/> needs to tell pack from packaging.</summary>
    private static string FindPrefix(ZipArchive zip, string zipName)
    {
        string? found = null;
        foreach (var entry in zip.Entries)
        {
            var path = entry.FullName.Replace('\\', '/');
            int at = path.IndexOf(ReplacementsFolder + "/", System.StringComparison.OrdinalIgnoreCase);
            if (at < 0) continue;

            // Not part of a longer name: "mytexture_replacements/" is not one.
            if (at > 0 && path[at - 1] != '/') continue;

            var prefix = path[..at];
            // Shallowest wins so a nested folder named texture_replacements inside the pack cannot
            // be mistaken for its root; ties keep the first entry seen.
            if (found is null || prefix.Length < found!.Length) found = prefix;
        }

        return found ?? throw new TexturePackException(
            $"{zipName} has no {ReplacementsFolder} folder, so it is not an OpenGOAL texture pack.",
            "Not a texture pack");
    }

    /// <summary>A stable folder name for a pack: the same pack has to resolve to
    /// the same directory on every machine, so it cannot depend on the order
    /// things were installed in.</summary>
    public static string Slug(string name)
    {
        // For example, "Valrelio's HD Pack!" becomes "valrelio-s-hd-pack" once runs of dashes collapse and
        // ends are trimmed.
        var slug = new string(name.ToLowerInvariant()
            .Select(c => char.IsAsciiLetterOrDigit(c) ? c : '-')
            .ToArray());
        var collapsed = string.Join('-', slug.Split('-',
            System.StringSplitOptions.RemoveEmptyEntries));
        if (collapsed.Length > 0) return collapsed;

        // A name that is all punctuation and non-ASCII still has to land
        // somewhere; hashing it keeps two such names from sharing one folder.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(name.Trim()));
        // Four bytes give eight hex digits, e.g. "pack-1a2b3c4d"; collisions are unlikely but not
        // excluded.
        return "pack-" + Convert.ToHexString(hash, 0, 4).ToLowerInvariant();
    }

    /// <summary>Delete one installed pack.</summary>
    public void Remove(AppSettings settings, GameId game, string id)
    {
        // A nonexistent id is a no-op. The id is combined into the path as given.
        var directory = Path.Combine(PacksDirectoryFor(settings, game), id);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>
    /// Assemble the enabled packs for <paramref name="game"/>.
    /// </summary>
    /// <remarks>
    /// The replacements folder may hold files the launcher did not write. Before
    /// anything is copied, the launcher removes what it wrote last time and
    /// leaves what it did not write alone. A folder still holding something else
    /// is not touched at all: deleting files out of it blind could destroy
    /// somebody's own art.
    /// </remarks>
    public TexturePackComposition Compose(AppSettings settings, GameId game)
    {
        var target = ReplacementsDirectoryFor(settings, game)
            ?? throw new System.InvalidOperationException(
                "Expected a project folder to write the texture replacements into; " +
                "set the local project folder in Settings, Runtime");

        // This runs first and throws when foreign files are present, so nothing is copied into a
        // folder that someone else is using.
        TakeBackOwnFiles(target);

        var root = PacksDirectoryFor(settings, game);
        var written = new List<string>();
        int conflicts = 0;

        try
        {
            // Last wins, so a pack the player puts later in the list beats one above it.
            foreach (var choice in settings.For(game).TexturePacks)
            {
                if (!choice.Enabled) continue;

                var source = Path.Combine(root, choice.Id, ReplacementsFolder);
                if (!Directory.Exists(source)) continue;

                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
                    var destination = Path.Combine(target, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

                    // A file already present must have come from an earlier pack in this same run,
                    // since the previous output was just removed; it is counted as a conflict, not
                    // recorded again.
                    if (File.Exists(destination)) conflicts++;
                    else written.Add(relative);

                    // Overwriting is what lets a later pack in the list win over an earlier one.
                    File.Copy(file, destination, overwrite: true);
                }
            }
        }
        finally
        {
            // Written even when a copy fails partway, so the next run takes back what this one
            // copied instead of counting it as foreign.
            // No marker without something to mark.
            if (written.Count == 0)
            {
                var marker = Path.Combine(target, MarkerFile);
                if (File.Exists(marker)) File.Delete(marker);

                // Only an empty folder is removed, and only at its top level; this never deletes
                // anything it finds in it.
                if (Directory.Exists(target) && !Directory.EnumerateFileSystemEntries(target).Any())
                    Directory.Delete(target);
            }
            else
            {
                // Paths are stored with forward slashes, relative to the folder, so the next run
                // compares them the same way the foreign-file check does.
                File.WriteAllText(
                    Path.Combine(target, MarkerFile),
                    JsonSerializer.Serialize(written));
            }
        }

        return new TexturePackComposition(target, written.Count, conflicts);
    }

    /// <summary>
    /// Remove the files the launcher wrote last time, and nothing it did not.
    /// Refuses outright if anything else is in the folder.
    /// </summary>
    /// <remarks>
    /// Which files came from the launcher is the marker's to say, not their
    /// position in the tree.
    /// </remarks>
    private static void TakeBackOwnFiles(string target)
    {
        if (!Directory.Exists(target)) return;

        // Case is ignored so a marker entry still matches the file after a case-only rename on a
        // case-insensitive disk.
        var own = new HashSet<string>(ReadMarker(target), System.StringComparer.OrdinalIgnoreCase);
        var foreign = Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
            .Select(f => Path.GetRelativePath(target, f).Replace('\\', '/'))
            .Where(f => !string.Equals(f, MarkerFile, System.StringComparison.OrdinalIgnoreCase)
                        && !own.Contains(f))
            .ToList();

        if (foreign.Count > 0)
        {
            throw new TexturePackException(
                $"{target} holds {foreign.Count} file(s) the launcher did not put " +
                $"there ({string.Join(", ", foreign.Take(3))}). Move them aside before switching packs.",
                "Texture folder in use");
        }

        // Entries whose files are already gone are skipped rather than treated as an error.
        foreach (var relative in own)
        {
            var path = Path.Combine(target, relative);
            if (File.Exists(path)) File.Delete(path);
        }

        // Only folders that end up empty go; a folder holding the marker or anything else stays.
        PruneEmptyDirectories(target);
    }

    private static IReadOnlyList<string> ReadMarker(string target)
    {
        var marker = Path.Combine(target, MarkerFile);
        if (!File.Exists(marker)) return System.Array.Empty<string>();

        try
        {
            // A marker holding JSON null reads as an empty list, so every file in the folder then
            // counts as foreign.
            return JsonSerializer.Deserialize<List<string>>(File.ReadAllText(marker)) ?? new List<string>();
        }
        catch (JsonException ex)
        {
            // An unreadable marker means ownership is unknown, so the folder is treated as in use
            // rather than cleared.
            throw new TexturePackException(
                $"{marker} could not be read: {ex.Message}",
                "Texture folder in use");
        }
    }

    private static void PruneEmptyDirectories(string root)
    {
        foreach (var directory in Directory.GetDirectories(root))
        {
            PruneEmptyDirectories(directory);
            // Children are pruned first, so a chain of folders that only held other empty folders
            // is removed in one pass.
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        }
    }
}
