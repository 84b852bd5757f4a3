using CommunityToolkit.Mvvm.ComponentModel;
using BrabeVio.Models;

namespace BrabeVio.ViewModels;

/// <summary>
/// Database mod entry with install and update detection state.
/// </summary>
public partial class ModDisplayItem : ObservableObject
{
    /// <summary>
    /// This must be set at creation; the null! default only silences the nullability warning.
    /// </summary>
    public ModEntry Entry { get; init; } = null!;

    [ObservableProperty]
    private bool _isInstalled;

    [ObservableProperty]
    private bool _hasUpdate;

    [ObservableProperty]
    private string? _installedVersion;
}
