/*
 * Runs TexturePackService against real zips that each test builds under its own temp folder. The
 * zips are installed into the game's pack library, listed in the order of the game's
 * TexturePackChoice entries, composed into the game's replacements folder, switched off and
 * removed. Bad zips are refused and leave the library empty. Compose results are checked through
 * the returned directory, file count and override count, and through the files left on disk,
 * including the marker file and a foreign file that makes compose refuse.
 */
using System.IO.Compression;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.TexturePacks;
using BrabeVio.Services.TexturePacks;

namespace BrabeVio.Tests.TexturePacks;

public sealed class TexturePackServiceTests : IDisposable
{
    private const GameId Game = GameId.ValrelioX;
    /// <summary>
    /// CreateTempSubdirectory gives a fresh uniquely named folder, and xUnit builds a new instance
    /// per test, so tests share no files; Dispose deletes the whole tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-packs-").FullName;
    private readonly TexturePackService _service = new();
    private readonly AppSettings _settings;

    /// <summary>
    /// The install path lies under _root, so the pack library and replacement folders the service
    /// derives from these settings are removed with it.
    /// </summary>
    public TexturePackServiceTests() => _settings = new AppSettings { InstallPath = Path.Combine(_root, "install") };

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>Builds a zip from "path=content" entries separated by '|'.</summary>
    private string Zip(string name, string entries)
    {
        // Each '|'-separated entry is split at its first '=', so content may hold '=' but not '|',
        // and every entry must contain '=' or the range slice throws. Entry names are stored as
        // written, including folder prefixes and "..".
        var path = Path.Combine(_root, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var entry in entries.Split('|'))
        {
            var at = entry.IndexOf('=');
            using var writer = new StreamWriter(zip.CreateEntry(entry[..at]).Open());
            writer.Write(entry[(at + 1)..]);
        }
        return path;
    }

    [Fact]
    public void Packs_install_list_compose_switch_off_and_remove()
    {
        var alpha = _service.Install(Zip("a.zip",
            "texture_replacements/common/a.png=alpha a|texture_replacements/common/b.png=alpha b|" +
            "metadata.json={\"name\":\"Alpha Pack\",\"supportedGames\":[\"jakx\"]}"), _settings, Game);
        // Zipped from its own folder: the pack root is found below it.
        var beta = _service.Install(Zip("b.zip",
            "Beta/texture_replacements/common/a.png=beta a|Beta/texture_replacements/c.png=beta c|" +
            "Beta/readme.txt=not the pack's"), _settings, Game);
        // Alpha's id comes from its metadata name ("Alpha Pack" gives "alpha-pack"); beta has no
        // metadata and takes the zip's name, "b". Each counts its two png files under
        // texture_replacements.
        Assert.Equal(("alpha-pack", 2), (alpha.Id, alpha.TextureCount));
        Assert.Equal(("b", 2), (beta.Id, beta.TextureCount));
        // Beta's readme sits beside texture_replacements rather than under it, so it is not copied
        // into the installed pack.
        Assert.False(File.Exists(Path.Combine(beta.Directory, "readme.txt")));

        var choices = _settings.For(Game).TexturePacks;
        choices.AddRange([new TexturePackChoice("alpha-pack", true), new TexturePackChoice("b", true)]);
        // Installed follows the order of the settings' choices, which is why reversing the list
        // reverses the result.
        Assert.Equal(["alpha-pack", "b"], _service.Installed(_settings, Game).Select(p => p.Id));
        choices.Reverse();
        Assert.Equal(["b", "alpha-pack"], _service.Installed(_settings, Game).Select(p => p.Id));

        var target = TexturePackService.ReplacementsDirectoryFor(_settings, Game)!;
        var composed = _service.Compose(_settings, Game);
        // After the reverse the order is b then alpha-pack. Both packs have common/a.png, so the
        // three distinct files are a.png, b.png and c.png, with one override, and alpha's copy
        // wins: the later choice overrides the earlier.
        Assert.Equal((target, 3, 1), (composed.Directory, composed.Files, composed.Overridden));
        Assert.Equal("alpha a", File.ReadAllText(Path.Combine(target, "common", "a.png")));
        Assert.True(File.Exists(Path.Combine(target, TexturePackService.MarkerFile)));

        choices.Single(c => c.Id == "alpha-pack").Enabled = false;
        composed = _service.Compose(_settings, Game);
        // With alpha off only beta's two files remain and nothing clashes. Alpha's b.png, written
        // by the previous compose, is taken away.
        Assert.Equal((2, 0), (composed.Files, composed.Overridden));
        Assert.Equal("beta a", File.ReadAllText(Path.Combine(target, "common", "a.png")));
        Assert.False(File.Exists(Path.Combine(target, "common", "b.png")));

        // A file the launcher did not write stops the next compose, which then touches nothing.
        File.WriteAllText(Path.Combine(target, "common", "mine.png"), "own art");
        var refused = Assert.Throws<TexturePackException>(() => _service.Compose(_settings, Game));
        Assert.Equal("Texture folder in use", refused.Title);
        // c.png from the last good compose is still present, showing that the refused compose
        // deleted nothing.
        Assert.True(File.Exists(Path.Combine(target, "c.png")));

        _service.Remove(_settings, Game, "alpha-pack");
        // Removing alpha-pack drops it from the listing even though its choice is still in
        // settings.
        Assert.Equal(["b"], _service.Installed(_settings, Game).Select(p => p.Id));
    }

    [Fact]
    public void Compose_with_nothing_on_takes_back_its_files_and_the_empty_folder()
    {
        _service.Install(Zip("a.zip", "texture_replacements/x/a.png=a"), _settings, Game);
        var choice = new TexturePackChoice("a", true);
        _settings.For(Game).TexturePacks.Add(choice);
        _service.Compose(_settings, Game);

        choice.Enabled = false;
        // The only pack is now off, so compose writes nothing and removes the folder it made
        // before.
        var composed = _service.Compose(_settings, Game);

        Assert.Equal(0, composed.Files);
        Assert.False(Directory.Exists(composed.Directory));
    }

    [Fact]
    public void A_compose_that_fails_partway_takes_back_what_it_copied_next_time()
    {
        // The second pack needs a folder where the first put a file, so its copy fails.
        _service.Install(Zip("a.zip", "texture_replacements/a.png=a|texture_replacements/hud=a file"), _settings, Game);
        _service.Install(Zip("b.zip", "texture_replacements/hud/b.png=b"), _settings, Game);
        var choices = _settings.For(Game).TexturePacks;
        choices.AddRange([new TexturePackChoice("a", true), new TexturePackChoice("b", true)]);
        // Pack a writes "hud" as a file, and pack b then needs hud/ as a folder, so the copy
        // throws IOException after a's files are down.
        Assert.Throws<IOException>(() => _service.Compose(_settings, Game));

        choices[1].Enabled = false;
        var composed = _service.Compose(_settings, Game);

        Assert.Equal(2, composed.Files);
        // Two files are a.png and hud. hud holds a's content, so nothing from b's failed attempt
        // was left in the way.
        Assert.Equal("a file", File.ReadAllText(Path.Combine(composed.Directory, "hud")));
    }

    [Theory]
    [InlineData(null, "Not a texture pack")]
    [InlineData("readme.txt=no replacements", "Not a texture pack")]
    [InlineData("texture_replacements/notes.txt=no png|metadata.json={}", "Not a texture pack")]
    [InlineData("texture_replacements/a.png=a|texture_replacements/../../evil.png=e", "Not a texture pack")]
    [InlineData("texture_replacements/a.png=a|metadata.json={\"name\":\"Old\",\"supportedGames\":[\"valrelio1\"]}",
        "Pack for another game")]
    public void A_bad_zip_is_refused_and_leaves_the_library_empty(string? entries, string title)
    {
        var zip = Path.Combine(_root, "bad.zip");
        // A null row writes plain text under a .zip name, so opening the archive itself fails.
        if (entries is null) File.WriteAllText(zip, "not a zip at all");
        else zip = Zip("bad.zip", entries);

        var error = Assert.Throws<TexturePackException>(() => _service.Install(zip, _settings, Game));

        Assert.Equal(title, error.Title);
        var packs = _service.PacksDirectoryFor(_settings, Game);
        // The library folder may not exist at all, or may exist but empty; either way no
        // half-installed pack remains.
        Assert.True(!Directory.Exists(packs) || Directory.GetFileSystemEntries(packs).Length == 0);
    }
}
