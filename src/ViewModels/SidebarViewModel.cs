using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BrabeVio.Models;

namespace BrabeVio.ViewModels;

public partial class SidebarViewModel : ViewModelBase
{
    [ObservableProperty]
    private NavigationTarget _selectedTarget;

    [ObservableProperty]
    private bool _isLoggedIn;

    [ObservableProperty]
    private string? _username;

    [ObservableProperty]
    private bool _isServerOnline;

    [ObservableProperty]
    private bool _isUserPanelExpanded;

    /// <summary>
    /// Empty for a null or empty name, else the first character: "abc" gives "a".
    /// </summary>
    public string UserInitial => Username is { Length: > 0 } ? Username[..1] : "";

    public event System.Action? LogOutRequested;

    public event System.Action? SignInRequested;

    [RelayCommand]
    private void Navigate(NavigationTarget target)
    {
        // Also covers picking the current target again, which raises no change and so skips
        // OnSelectedTargetChanged.
        if (target != NavigationTarget.Account)
            IsUserPanelExpanded = false;

        SelectedTarget = target;
    }

    // The account control is one control with two jobs. Signed out, it asks for a sign-in; logged in,
    // it toggles the panel.
    [RelayCommand]
    private void ToggleUserPanel()
    {
        if (!IsLoggedIn)
        {
            SignInRequested?.Invoke();
            return;
        }

        // On Account the selection holds the panel open, so the toggle does nothing there.
        if (SelectedTarget == NavigationTarget.Account)
            return;

        IsUserPanelExpanded = !IsUserPanelExpanded;
    }

    // Used by the outside dismissal, which closes a panel only where nothing clicked was part of the
    // panel or the control that toggles it.
    [RelayCommand]
    private void CollapseUserPanel() => IsUserPanelExpanded = false;

    [RelayCommand]
    private void ViewAccount()
    {
        Navigate(NavigationTarget.Account);
        // Runs after Navigate, undoing the expansion that reaching Account applies, so the panel
        // ends closed.
        IsUserPanelExpanded = false;
    }

    [RelayCommand]
    private void PanelLogOut()
    {
        IsUserPanelExpanded = false;
        LogOutRequested?.Invoke();
    }

    // Selecting Account expands the panel when signed in; navigating anywhere else collapses it.
    partial void OnSelectedTargetChanged(NavigationTarget value)
    {
        if (value == NavigationTarget.Account && IsLoggedIn)
            IsUserPanelExpanded = true;
        else
            IsUserPanelExpanded = false;
    }

    partial void OnIsLoggedInChanged(bool value)
    {
        // Signing out while on Account falls back to Home, and that change also collapses the
        // panel.
        if (!value && SelectedTarget == NavigationTarget.Account)
            SelectedTarget = NavigationTarget.Home;
    }

    partial void OnUsernameChanged(string? value) => OnPropertyChanged(nameof(UserInitial));
}
