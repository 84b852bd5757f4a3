/*
 * Holds an optional directory plus counts of files and overridden entries.
 */
namespace BrabeVio.Services.TexturePacks;

public sealed record TexturePackComposition(
    string? Directory, int Files, int Overridden);
