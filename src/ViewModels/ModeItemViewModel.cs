using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;
using BrabeVio.Models.Modes;

namespace BrabeVio.ViewModels;

/// <summary>
/// A game mode, with the player's personal "show it" switch, and the installer state the
/// Modes page shows for it.
///
/// <see cref="IsEnabled"/> is the view model's own copy of the switch. Changing it after
/// construction hands the new value to the save callback.
/// </summary>
public partial class ModeItemViewModel : ObservableObject
{
    private readonly Action<bool> _save;
    private readonly bool _loading;

    public GameMode Mode { get; }
    public string Title => Mode.Title;
    public string Blurb => Mode.Blurb;

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private double _percent;

    [ObservableProperty]
    private bool _toolsReady;

    [ObservableProperty]
    private bool _canPrepare;

    [ObservableProperty]
    private bool _canUpscale;

    [ObservableProperty]
    private string _upscaleLabel = "Upscale";

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private bool _canRemove;

    [ObservableProperty]
    private string _actionLabel = "Prepare";

    [ObservableProperty]
    private bool _canAct;

    [ObservableProperty]
    private bool _canEnable;

    // The personal on/off switch for this mode. Changes are saved, except the initial value
    // set by the constructor.
    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// The callback gets only the new switch value, so it must already know which mode it is saving
    /// for.
    /// </summary>
    public ModeItemViewModel(GameMode mode, bool enabled, Action<bool> save)
    {
        Mode = mode;
        _save = save;
        // The constructor's own assignment must not reach the save callback, so the flag mutes it,
        // and clearing it afterwards lets every later change save.
        _loading = true;
        IsEnabled = enabled;
        _loading = false;
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // This runs only when the value actually changes, so setting the same value again saves
        // nothing.
        if (!_loading) _save(value);
    }
}
