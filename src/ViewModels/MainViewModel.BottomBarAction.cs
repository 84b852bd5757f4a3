/*
 * Sends the bottom bar's single button to the action that matches the bar's current state, so one
 * generated command covers playing, importing, cancelling, saving, pausing or resuming, and
 * retrying.
 */
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;

namespace BrabeVio.ViewModels;

public partial class MainViewModel : ViewModelBase
{
    /// <summary>The bottom bar's main button: does whatever the bar's current state offers.</summary>
    [RelayCommand]
    private async Task BottomBarActionAsync()
    {
        // A state with no case below falls through the switch and the button does nothing.
        switch (BottomBar.State)
        {
            case BottomBarState.HomePlay:
            case BottomBarState.HomeInstall:
            case BottomBarState.HomeUpdate:
            case BottomBarState.HomeSignIn:
            case BottomBarState.HomeRebuild:
                await PlayOrInstallOrUpdate();
                break;
            case BottomBarState.HomeImport:
                ImportFromBar();
                break;
            case BottomBarState.Importing:
                // An import may have the runner, the upscaler or both in progress, so both are
                // cancelled, and a null one is skipped.
                _importRunner?.Cancel();
                _upscaler?.Cancel();
                break;
            case BottomBarState.SettingsSave:
                _settingsVm?.SaveCommand.Execute(null);
                break;
            case BottomBarState.Downloading:
            case BottomBarState.DownloadPaused:
                PauseOrResume();
                break;
            case BottomBarState.Error:
                await Retry();
                break;
        }
    }
}
