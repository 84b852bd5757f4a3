/*
 * Runs LauncherDataMigration.Run between a legacy folder and the new root, both under one
 * temporary folder. It checks the outcome returned, what lands in the root, and that the legacy
 * folder is left alone. It also checks the marker file, which records the copy and stops a second
 * run.
 */
using BrabeVio.Services;

namespace BrabeVio.Tests.Helpers;

public sealed class LauncherDataMigrationTests : IDisposable
{
    /// <summary>
    /// A fixed clock keeps the run's time the same across calls.
    /// </summary>
    private static readonly DateTime Now = new(2025, 3, 1, 12, 0, 0, DateTimeKind.Utc);
    private readonly string _top = Directory.CreateTempSubdirectory("brabevio-migration-").FullName;
    private string Legacy => Path.Combine(_top, "BrabeVio");
    private string Root => Path.Combine(_top, "TalsabexLauncher");
    private string Marker => Path.Combine(Root, LauncherDataMigration.MarkerFileName);

    public void Dispose() => Directory.Delete(_top, true);

    private static void Write(string folder, string relative, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, relative))!);
        File.WriteAllText(Path.Combine(folder, relative), text);
    }

    [Fact]
    public void The_legacy_folder_is_copied_once_and_left_in_place()
    {
        Write(Legacy, "settings.json", "{}");
        Write(Legacy, "logs/a.log", "old log");
        // An empty subfolder must be recreated too.
        Directory.CreateDirectory(Path.Combine(Legacy, "empty"));

        Assert.Equal(LauncherDataMigrationOutcome.Migrated, LauncherDataMigration.Run(Legacy, Root, Now));

        Assert.Equal("old log", File.ReadAllText(Path.Combine(Root, "logs", "a.log")));
        Assert.True(Directory.Exists(Path.Combine(Root, "empty")));
        Assert.True(File.Exists(Path.Combine(Legacy, "settings.json")));
        // Two files were copied, and the empty folder adds none to the count.
        Assert.Contains("Copied 2 files", File.ReadAllText(Marker));
        // The marker from the first run makes the second one stop at once.
        Assert.Equal(LauncherDataMigrationOutcome.AlreadyMigrated, LauncherDataMigration.Run(Legacy, Root, Now));
    }

    [Fact]
    public void A_merge_keeps_what_the_folder_already_holds()
    {
        Write(Legacy, "settings.json", "{\"old\":1}");
        Write(Legacy, "session-outbox.json", "old");
        // The root already has an outbox, and the legacy copy must not overwrite it.
        Write(Root, "session-outbox.json", "new");

        Assert.Equal(LauncherDataMigrationOutcome.Migrated, LauncherDataMigration.Run(Legacy, Root, Now));

        Assert.Equal("new", File.ReadAllText(Path.Combine(Root, "session-outbox.json")));
        Assert.Equal("{\"old\":1}", File.ReadAllText(Path.Combine(Root, "settings.json")));
        // The marker text uses singular wording for one file.
        Assert.Contains("Copied 1 file (", File.ReadAllText(Marker));
        Assert.Contains("the 1 file already here was kept", File.ReadAllText(Marker));
    }

    /// <summary>
    /// The rows are no legacy folder, a root already holding settings.json, and a root already
    /// holding the marker. None of them copies anything.
    /// </summary>
    [Theory]
    [InlineData(false, null, LauncherDataMigrationOutcome.NoLegacyFolder)]
    [InlineData(true, "settings.json", LauncherDataMigrationOutcome.RootHasSettings)]
    [InlineData(true, LauncherDataMigration.MarkerFileName, LauncherDataMigrationOutcome.AlreadyMigrated)]
    public void Nothing_is_copied_when_there_is_nothing_to_bring_or_the_folder_is_in_use(
        bool legacy, string? inRoot, LauncherDataMigrationOutcome outcome)
    {
        if (legacy) Write(Legacy, "settings.json", "legacy");
        if (inRoot is not null) Write(Root, inRoot, "current");
        // A left-over staging folder, named from the root plus StagingSuffix, must be removed
        // whatever the outcome.
        var stale = Directory.CreateDirectory(Root + LauncherDataMigration.StagingSuffix + "-crashed").FullName;

        Assert.Equal(outcome, LauncherDataMigration.Run(Legacy, Root, Now));

        Assert.False(Directory.Exists(stale));
        var settings = Path.Combine(Root, "settings.json");
        // settings.json holds the root's own text when it had one, and is absent otherwise.
        Assert.Equal(inRoot == "settings.json" ? "current" : null, File.Exists(settings) ? File.ReadAllText(settings) : null);
        // The marker exists exactly when a legacy folder does. Run writes it in the settings row,
        // the marker row wrote it itself, and with no legacy folder none is written.
        Assert.Equal(legacy, File.Exists(Marker));
    }
}
