using CommunityToolkit.Mvvm.ComponentModel;

using BrabeVio.Models.InGame;

namespace BrabeVio.ViewModels;

/// <summary>One rarely changed engine setting with a yes-or-no answer, writing each change through.</summary>
public sealed partial class ExtraToggleViewModel : ObservableObject
{
    private readonly Action<bool> _write;

    public ExtraToggleViewModel(ExtraToggle toggle, Action<bool> write)
    {
        Key = toggle.Key;
        Label = toggle.Label;
        // This sets the backing field rather than IsOn, so building the view model does not call
        // _write with the value it was just given.
        _isOn = toggle.Value;
        _write = write;
    }

    /// <summary>The setting's key, for the list to find it again.</summary>
    public string Key { get; }
    public string Label { get; }

    [ObservableProperty]
    private bool _isOn;

    /// <summary>
    /// Every change to IsOn is written at once, including changes made from code, with no batching
    /// or undo.
    /// </summary>
    partial void OnIsOnChanged(bool value) => _write(value);
}
