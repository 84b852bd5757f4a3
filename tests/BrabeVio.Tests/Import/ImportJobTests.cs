/*
 * Drives the disc import as the launcher does. Settings saved in a temporary appdata folder point
 * at a runtime folder holding extractor.exe and at a disc image, and DiscImportRunner runs the
 * stages, shows toasts and writes a build stamp. A compile-key change then needs only a compile
 * rebuild, and a wrong-game disc is refused before the extractor runs. An unlisted serial is
 * passed through DiscImportService to the extractor, which fails at extract.
 */
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.Import;
using BrabeVio.Services;
using BrabeVio.Services.Import;

namespace BrabeVio.Tests.Import;

/// <summary>The import job as the launcher joins it, with the extractor stand-in in the runtime folder.</summary>
public class ImportJobTests
{
    private static readonly GameInfo Valrelio1 = GameCatalog.Get(GameId.Valrelio1);

    private static (SettingsService Settings, string Project) Setup(TempFolder temp, byte[] disc, string compileKey)
    {
        TestKit.PlaceStub("extractor.exe", temp["runtime"]);
        File.WriteAllBytes(temp["disc.iso"], disc);
        var service = new SettingsService(temp["appdata"]);
        var settings = service.Load();
        settings.InstallPath = temp["runtime"];
        settings.RuntimeVersion = "0.2.1";
        settings.RuntimeBuildKeys = new() { ["valrelio1"] = new GameBuildKeys("d1", compileKey) };
        settings.For(GameId.Valrelio1).DiscImagePath = temp["disc.iso"];
        service.Save(settings);
        return (service, settings.ProjectDirectory!);
    }

    [Fact]
    public async Task ImportExtractsDecompilesCompilesAndStampsTheBuild_ThenACompileRebuildRestamps()
    {
        using var temp = new TempFolder();
        var (settings, project) = Setup(temp, IsoImage.Disc("SCUS_971.24"), "c1");
        var toasts = new ToastRecorder();
        var runner = new DiscImportRunner(settings, new DiscImportService(new ProcessRunner()), toasts, new ListLogs());

        Assert.True(await runner.StartAsync(GameId.Valrelio1));

        Assert.Equal((ToastType.Success, "Valrelio 1 imported"), (toasts.Shown[^1].Type, toasts.Shown[^1].Title));
        // The extracted level must match the bytes IsoImage put on the disc.
        Assert.Equal(IsoImage.Level,
            File.ReadAllBytes(Path.Combine(project, "out", "valrelio1", "iso", "VI1.DGO")));
        Assert.True(File.Exists(Path.Combine(project, "decompiler_out", "valrelio1", "GAME.gc")));
        Assert.Equal(temp["disc.iso"], settings.Load().For(GameId.Valrelio1).ImportedDiscPath);
        Assert.Equal(("0.2.1", "d1", "c1"), Stamp(project));
        Assert.False(runner.IsRunning);

        // A runtime with a new compile key asks for the compile stage alone, and the rebuild restamps.
        var updated = settings.Load();
        updated.RuntimeBuildKeys!["valrelio1"] = new GameBuildKeys("d1", "c2");
        settings.Save(updated);
        Assert.Equal(RebuildScope.Compile, GameLibraryProbe.RebuildFor(updated, Valrelio1, new BuildStampStore()));

        Assert.True(await runner.RebuildForRuntimeAsync(GameId.Valrelio1, RebuildScope.Compile));

        Assert.Equal((ToastType.Success, "Valrelio 1 rebuilt"), (toasts.Shown[^1].Type, toasts.Shown[^1].Title));
        Assert.Equal(("0.2.1", "d1", "c2"), Stamp(project));
    }

    /// <summary>
    /// Reads the Valrelio 1 stamp as a tuple. A missing stamp fails here with a null dereference.
    /// </summary>
    private static (string, string, string) Stamp(string project)
    {
        var stamp = new BuildStampStore().Read(project, Valrelio1)!;
        return (stamp.RuntimeVersion, stamp.Decompile, stamp.Compile);
    }

    [Fact]
    public async Task AWrongGameDiscIsRefusedBeforeTheExtractorRuns()
    {
        using var temp = new TempFolder();
        // SCUS_972.65 is the Valrelio II disc that the toast names.
        var (settings, project) = Setup(temp, IsoImage.Disc("SCUS_972.65"), "c1");
        var toasts = new ToastRecorder();
        var runner = new DiscImportRunner(settings, new DiscImportService(new ProcessRunner()), toasts, new ListLogs());

        Assert.False(await runner.StartAsync(GameId.Valrelio1));

        Assert.Equal((ToastType.Error, "Import not started", "This disc is Valrelio II (serial SCUS-97265), not Valrelio 1."),
            toasts.Shown.Single());
        // No iso_data folder means extraction never started, and no import time was saved.
        Assert.False(Directory.Exists(Path.Combine(project, "iso_data")));
        Assert.Null(settings.Load().For(GameId.Valrelio1).ImportedAtUtc);
    }

    [Fact]
    public async Task ASerialTheLauncherDoesNotListIsLeftToTheExtractorWhichRefusesIt()
    {
        using var temp = new TempFolder();
        var (settings, project) = Setup(temp, IsoImage.Disc("SLUS_209.99"), "c1");
        // Calling DiscImportService directly skips the runner's own preflight, so the extractor
        // sees the serial.
        var request = DiscImportRequest.From(settings.Load(), GameId.Valrelio1);

        var result = await new DiscImportService(new ProcessRunner()).ImportAsync(request, new Progress<DiscImportProgress>(), default);

        Assert.Equal((false, ExtractorStage.Extract), (result.Succeeded, result.FailedStage));
        // Unix keeps the low byte of an exit status.
        Assert.Equal((int)ExtractorExitCode.ValidationSerialMissingFromDb & 0xFF, result.ExitCode & 0xFF);
        Assert.Contains(result.LogTail, line => line.Contains("serial SLUS-20999 is not in the database for valrelio1"));
        Assert.False(Directory.Exists(Path.Combine(project, "decompiler_out")));
    }
}
