/*
 * Checks SettingsService persistence in a temp folder. Settings and download state round trip
 * through a second service instance, and older or torn download-state files still load. A corrupt
 * settings.json is renamed aside with a recovery log, and an old preset name is accepted only in
 * older schema versions. InstallPathValidator is run on paths whose folder does not exist yet,
 * checking the severity, the message and that no probe folders are left behind.
 */
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.TexturePacks;
using BrabeVio.Services;

namespace BrabeVio.Tests.Settings;

public sealed class SettingsTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-settings-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private string FilePath(string name) => Path.Combine(_root, name);

    [Fact]
    public void Settings_and_download_state_round_trip()
    {
        var service = new SettingsService(_root);
        // On an empty folder, LoadOrRecover yields one games entry per catalog game.
        var settings = service.LoadOrRecover();
        Assert.Equal(GameCatalog.All.Count, settings.Games.Count);

        settings.InstallPath = Path.Combine(_root, "games");
        settings.ActiveGame = GameId.Valrelio2;
        settings.For(GameId.Valrelio2).Preset = GamePreset.Remastered;
        settings.For(GameId.Valrelio2).TexturePacks.Add(new TexturePackChoice("hd", true));
        var changed = 0;
        // Subscribed after the edits, so the count reaches exactly one: Save raises the event and
        // SaveDownloadState does not.
        service.SettingsChanged += () => changed++;
        service.Save(settings);
        service.SaveDownloadState(new DownloadState
        {
            CurrentVersion = "1.4", InProgressFile = "bin/gk.exe", Completed = { ["data/a.bin"] = "ab12" },
        });

        // A new instance forces a read from disk instead of reusing the saved object.
        var back = new SettingsService(_root).Load();
        Assert.Equal(1, changed);
        Assert.Equal((settings.InstallPath, GameId.Valrelio2, GamePreset.Remastered),
            (back.InstallPath, back.ActiveGame, back.For(GameId.Valrelio2).Preset));
        Assert.Equal(("hd", true), (back.For(GameId.Valrelio2).TexturePacks[0].Id, back.For(GameId.Valrelio2).TexturePacks[0].Enabled));
        var state = service.LoadDownloadState();
        // A state saved in the current format has no legacy list.
        Assert.Equal(("1.4", "bin/gk.exe", "ab12", null), (state.CurrentVersion, state.InProgressFile, state.Completed["data/a.bin"], state.LegacyCompletedFiles));
    }

    [Theory]
    [InlineData("""{"currentVersion":"1.2","completedFiles":["a.bin","b.bin"]}""", 2)]
    [InlineData("{ torn", null)]
    public void A_download_state_from_an_older_launcher_or_torn_still_loads(string json, int? legacyFiles)
    {
        // The older format lists finished files without hashes, and they load into
        // LegacyCompletedFiles. A torn file loads as an empty state instead of throwing.
        File.WriteAllText(FilePath("download-state.json"), json);

        var state = new SettingsService(_root).LoadDownloadState();

        Assert.Equal(legacyFiles, state.LegacyCompletedFiles?.Count);
        Assert.Empty(state.Completed);
    }

    [Fact]
    public void A_corrupt_settings_file_is_moved_aside_and_defaults_are_used()
    {
        File.WriteAllText(FilePath("settings.json"), "{\"installPath\": ");
        var service = new SettingsService(_root);
        // Load alone throws and flags the file as corrupt; recovery is left to LoadOrRecover.
        Assert.True(Assert.Throws<SettingsLoadException>(service.Load).IsCorrupt);

        var settings = service.LoadOrRecover();

        Assert.Equal(new AppSettings().InstallPath, settings.InstallPath);
        Assert.False(File.Exists(FilePath("settings.json")));
        // The unreadable file is kept under a settings.json.corrupt-* name.
        Assert.Single(Directory.GetFiles(_root, "settings.json.corrupt-*"));
        Assert.Contains("did not parse", File.ReadAllText(FilePath("settings-recovery.log")));
    }

    [Theory]
    [InlineData("\"schemaVersion\":2,", true)]
    [InlineData("", true)]
    [InlineData("\"schemaVersion\":4,", false)]
    public void The_old_preset_name_reads_only_in_schema_two_files(string version, bool reads)
    {
        // Enhanced loads as Remastered when schemaVersion is 2 or missing; at 4 the same name is a
        // load error.
        File.WriteAllText(FilePath("settings.json"), "{" + version + "\"games\":{\"valrelio2\":{\"preset\":\"Enhanced\"}}}");
        var service = new SettingsService(_root);

        if (reads) Assert.Equal(GamePreset.Remastered, service.Load().For(GameId.Valrelio2).Preset);
        else Assert.Throws<SettingsLoadException>(service.Load);
    }

    [Theory]
    [InlineData(null, InstallPathSeverity.Error, "cannot be empty")]
    [InlineData("", InstallPathSeverity.Ok, "")]
    [InlineData(".dropbox", InstallPathSeverity.Warning, "Dropbox")]
    [InlineData("iCloud Drive/", InstallPathSeverity.Warning, "iCloud")]
    [InlineData("long", InstallPathSeverity.Warning, "characters")]
    public void Install_paths_are_checked(string? marker, InstallPathSeverity severity, string message)
    {
        // The chosen folder does not exist yet; a cloud marker lies in an ancestor of it.
        var path = marker is null ? " " : Path.Combine(_root, marker == "long" ? new string('x', 200) : "Games", "Valrelio");
        // A marker ending in / becomes a folder at root and one starting with . becomes a file;
        // both sit in an ancestor of the chosen path.
        if (marker?.EndsWith('/') == true) Directory.CreateDirectory(FilePath(marker));
        else if (marker?.StartsWith('.') == true) File.WriteAllText(FilePath(marker), "");

        var result = InstallPathValidator.Validate(path);

        Assert.Equal(severity, result.Severity);
        // The empty marker expects Ok with an empty expected message, which any message contains.
        Assert.Contains(message, result.Message);
        // No .valrelio-probe-* folder may remain under root after validating.
        Assert.Empty(Directory.GetDirectories(_root, ".valrelio-probe-*"));
    }
}
