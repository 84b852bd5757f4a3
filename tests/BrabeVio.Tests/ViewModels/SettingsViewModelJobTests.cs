/*
 * Runs the Settings page's repair and move jobs against a Launcher fixture's temporary folders,
 * published feed and settings file, with the real download and API services. Page loads the saved
 * settings and then types a different path into the install path box without saving it. Each test
 * then checks that the job acted on the saved install and left the typed folder untouched.
 */
using System.Security.Cryptography;
using BrabeVio.Models;
using BrabeVio.Services;
using BrabeVio.ViewModels;

namespace BrabeVio.Tests.ViewModels;

/// <summary>
/// The Settings page's runtime jobs on the real settings file, feed and download service, with an
/// unsaved edit in the install path box: the saved install is the one they act on.
/// </summary>
public sealed class SettingsViewModelJobTests
{
    /// <summary>
    /// Random bytes ensure a repaired file can only match by being fetched from the feed.
    /// </summary>
    private static readonly byte[] Runtime = RandomNumberGenerator.GetBytes(2_000);

    private static SettingsViewModel Page(Launcher l)
    {
        var page = new SettingsViewModel(new QuietSettings(l.Settings), l.Games,
            new DownloadService(new HttpClient(), new VerifyCacheService(l.Temp["appdata"])),
            new ApiService(new HttpClient(new ToFeed(l.Feed.BaseUri))), l.Toasts);
        // Loading first means the typed path replaces the loaded one in the box without being
        // saved.
        page.Load();
        page.InstallPath = l.Temp["typed"];
        return page;
    }

    [Fact]
    public async Task Repair_fixes_a_damaged_file_of_the_saved_install()
    {
        using var l = new Launcher();
        // The feed publishes the good runtime, while the saved install below holds a damaged copy
        // of it.
        l.Publish((GameService.GameExe, Runtime));
        Directory.CreateDirectory(l.Temp["install"]);
        File.WriteAllText(l.Installed(GameService.GameExe), "damaged");

        await Page(l).RepairCommand.ExecuteAsync(null);

        Assert.Equal(Runtime, File.ReadAllBytes(l.Installed(GameService.GameExe)));
        // Repair must not create the typed folder, showing it worked on the saved install.
        Assert.False(Directory.Exists(l.Temp["typed"]));
        Assert.Contains((ToastType.Success, "Repair complete", "1 files fixed"), l.Toasts.Shown);
    }

    [Fact]
    public async Task Move_takes_the_saved_install_to_the_new_folder_and_saves_it()
    {
        using var l = new Launcher();
        Directory.CreateDirectory(l.Temp["install"]);
        File.WriteAllBytes(l.Installed(GameService.GameExe), Runtime);
        Directory.CreateDirectory(l.Temp["typed"]);
        // The typed folder holds an unrelated file that the move must not touch.
        File.WriteAllText(Path.Combine(l.Temp["typed"], "mine.txt"), "not the install");

        await Page(l).MoveInstallCommand.ExecuteAsync(l.Temp["moved"]);

        Assert.Equal(Runtime, File.ReadAllBytes(Path.Combine(l.Temp["moved"], GameService.GameExe)));
        Assert.False(Directory.Exists(l.Temp["install"]));
        Assert.True(File.Exists(Path.Combine(l.Temp["typed"], "mine.txt")));
        // After the move, the saved settings point at the new folder.
        Assert.Equal(l.Temp["moved"], l.Settings.Load().InstallPath);
    }
}
