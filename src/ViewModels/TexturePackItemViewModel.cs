using System;
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Models;
using BrabeVio.Models.TexturePacks;

namespace BrabeVio.ViewModels;

/// <summary>
/// One texture pack on the Modes page - its name, what it says about itself, and the "show it"
/// switch.
///
/// Same bargain as <see cref="ModeItemViewModel"/>: <see cref="IsEnabled"/> is the view model's
/// own copy, and changing it after construction hands the new value to the save callback.
/// </summary>
public partial class TexturePackItemViewModel : ObservableObject
{
    public TexturePack Pack { get; }

    public string Id => Pack.Id;
    public string Name => Pack.Name;

    /// <summary>
    /// The pack's own short blurb.
    /// </summary>
    public string Description => Pack.Metadata.Description;

    /// <summary>
    /// Whether <see cref="Description"/> has any text at all.
    /// </summary>
    public bool HasDescription => !string.IsNullOrWhiteSpace(Description);

    /// <summary>
    /// Version, author, and how many textures it holds - e.g. "v1.0, by someone, 74 textures".
    /// </summary>
    public string Meta { get; }

    [ObservableProperty]
    private bool _isEnabled;

    public TexturePackItemViewModel(TexturePack pack, bool enabled, Action<bool> save)
    {
        Pack = pack;
        Meta = Describe(pack);
        _save = save;

        // This mutes the save so the starting value is not written back; later changes are saved.
        _loading = true;
        IsEnabled = enabled;
        _loading = false;
    }

    /// <summary>
    /// The one-line description of a pack's version, author and texture count.
    /// </summary>
    public static string Describe(TexturePack pack)
    {
        var bits = new List<string>();

        var version = pack.Metadata.Version.Trim();
        // A leading "v" is added only when missing, so "1.0" and "v1.0" both show as "v1.0"; a
        // blank version is left out.
        if (version.Length > 0) bits.Add(version.StartsWith('v') ? version : "v" + version);

        var author = pack.Metadata.Author.Trim();
        if (author.Length > 0) bits.Add("by " + author);

        // The count is always included, so the line is never empty. "N0" groups digits by the
        // current culture, e.g. 1234 gives "1,234 textures".
        bits.Add(pack.TextureCount == 1 ? "1 texture" : $"{pack.TextureCount:N0} textures");

        return string.Join(", ", bits);
    }

    private readonly Action<bool> _save;
    private readonly bool _loading;

    partial void OnIsEnabledChanged(bool value)
    {
        // Only a real change of value reaches here.
        if (!_loading) _save(value);
    }
}
