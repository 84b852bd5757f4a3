/*
 * Covers ModService and the mod manifest. ModService installs a zipped mod under the install's
 * mods folder, records its version in a data directory, reports updates and removes the mod again.
 * ApiService reads the mod manifest from a loopback server, including a 404 answer and a non-JSON
 * body.
 */
using System.IO.Compression;
using BrabeVio.Services;

namespace BrabeVio.Tests.Mods;

public sealed class ModTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("brabevio-mods-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public void A_mod_installs_under_mods_is_recorded_and_removes()
    {
        var zip = Path.Combine(_root, "cool.zip");
        // The archive holds one top-level folder, and that folder becomes the mod's folder under
        // mods.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var writer = new StreamWriter(archive.CreateEntry("Cool Mod/mod.gc").Open()))
            writer.Write("(mod)");
        var install = Path.Combine(_root, "install");
        var mods = new ModService(Path.Combine(_root, "data"));

        mods.InstallMod(zip, install, "cool", "1.0");

        Assert.Equal("(mod)", File.ReadAllText(Path.Combine(install, "mods", "Cool Mod", "mod.gc")));
        // A second service on the same data directory sees the version, so the record is on disk
        // and not only in memory.
        Assert.Equal("1.0", new ModService(Path.Combine(_root, "data")).GetInstalledMods()["cool"]);
        // An offered 1.1 counts as an update to 1.0, an equal version does not, and a mod never
        // installed never has one.
        Assert.False(mods.IsUpdateAvailable("cool", "1.0"));
        Assert.True(mods.IsUpdateAvailable("cool", "1.1"));
        Assert.False(mods.IsUpdateAvailable("other", "1.1"));

        // Removal takes both the folder name and the mod id, which differ here.
        mods.RemoveMod(install, "Cool Mod", "cool");

        Assert.False(Directory.Exists(Path.Combine(install, "mods", "Cool Mod")));
        Assert.Empty(mods.GetInstalledMods());
    }

    [Theory]
    [InlineData(200, "{\"mods\":[{\"id\":\"cool\",\"name\":\"Cool Mod\",\"version\":\"1.1\",\"url\":\"https://mods.invalid/cool.zip\"}]}", 1)]
    [InlineData(404, "{\"mods\":[]}", null)]
    [InlineData(200, "<html>not json</html>", null)]
    public async Task The_mod_manifest_is_read_from_the_server(int status, string body, int? count)
    {
        using var server = new Loopback(_ => (status, body));
        var api = new ApiService(new HttpClient());

        var manifest = await api.GetModManifestAsync(server.Url("client/mods.json"));

        Assert.Equal("/client/mods.json", server.Seen.Single().Path);
        // Both a 404 and an unparseable body yield a null manifest rather than an exception.
        Assert.Equal(count, manifest?.Mods.Count);
        if (count is not null)
            Assert.Equal(("cool", "Cool Mod", "1.1", "https://mods.invalid/cool.zip"),
                (manifest!.Mods[0].Id, manifest.Mods[0].Name, manifest.Mods[0].Version, manifest.Mods[0].Url));
    }
}
