/*
 * Contract for installed texture packs, kept per game and located through the app settings.
 */
namespace BrabeVio.Services.TexturePacks;

using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using BrabeVio.Models;
using BrabeVio.Models.Games;
using BrabeVio.Models.TexturePacks;

/// <summary>Installed texture packs, per game.</summary>
public interface ITexturePackService
{
    string PacksDirectoryFor(AppSettings settings, GameId game);
    IReadOnlyList<TexturePack> Installed(AppSettings settings, GameId game);
    /// <summary>
    /// Takes a zip path and returns the installed TexturePack. Remove identifies a pack by its
    /// string id.
    /// </summary>
    TexturePack Install(string zipPath, AppSettings settings, GameId game);
    void Remove(AppSettings settings, GameId game, string id);
    TexturePackComposition Compose(AppSettings settings, GameId game);
}
