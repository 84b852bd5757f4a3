/*
 * Hosts the settings tabs and forwards the page's button clicks to view models. Each tab switch
 * goes through TabPanels.Show, which gets the panel array, the selected index and the panel it
 * returned last time, and its result is kept for the next switch. The debug tab's visibility
 * follows SettingsViewModel.DebugTabVisible. It is set without animation when a view model is
 * attached and animated when the value changes later. Reset, About and Open Log go to the window's
 * MainViewModel, while Move Install picks a folder for the page's own SettingsViewModel.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BrabeVio.Models;
using BrabeVio.ViewModels;
using Microsoft.Win32;

namespace BrabeVio.Views;

public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Index passed to Tabs.SetTabVisible for the debug tab; DebugPanel also sits at index 2 of
    /// _panels.
    /// </summary>
    private const int DebugTab = 2;
    private readonly FrameworkElement[] _panels;
    private FrameworkElement _activePanel;

    public SettingsPage()
    {
        InitializeComponent();
        // Passed with Tabs.SelectedIndex to TabPanels.Show, so the order here pairs each panel
        // with a tab index.
        _panels = [GamePanel, LauncherPanel, DebugPanel, DangerPanel];
        _activePanel = TabPanels.Show(_panels, Tabs.SelectedIndex, null);
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhooking the old view model stops a replaced one from still driving this page's tab
        // strip.
        if (e.OldValue is SettingsViewModel oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is SettingsViewModel newVm)
        {
            newVm.PropertyChanged += OnViewModelPropertyChanged;
            Tabs.SetTabVisible(DebugTab, newVm.DebugTabVisible, animate: false);
        }
    }

    /// <summary>
    /// Debug mode can change while Settings is already visible; keep its tab
    /// inside the sliding strip rather than snapping the strip shorter.
    /// </summary>
    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(SettingsViewModel.DebugTabVisible)
            && sender is SettingsViewModel vm)
            Tabs.SetTabVisible(DebugTab, vm.DebugTabVisible, animate: true);
    }

    private void Tabs_SelectionChanged(object sender, System.EventArgs e)
    {
        _activePanel = TabPanels.Show(_panels, Tabs.SelectedIndex, _activePanel);
    }

    private void ResetApp_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
            vm.ShowResetAppModal();
    }

    private void About_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
            vm.OpenModal(ModalType.About);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this)?.DataContext is MainViewModel vm)
            vm.OpenLogCommand.Execute(null);
    }

    private void MoveInstall_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = "Select new install location"
        };
        // Start at the current install folder, so the folder picker opens
        // where it already is (the common "move it onto another drive" case)
        // instead of remembering wherever Windows last offered a file dialog.
        if (DataContext is SettingsViewModel vm
            && !string.IsNullOrEmpty(vm.InstallPath)
            && Directory.Exists(vm.InstallPath))
        {
            dlg.InitialDirectory = vm.InstallPath;
        }
        if (dlg.ShowDialog() != true)
            return;

        // DataContext is read again after the modal dialog returns. A blank choice is ignored, and
        // whitespace is trimmed before the move command runs.
        if (DataContext is SettingsViewModel currentVm && !string.IsNullOrWhiteSpace(dlg.FolderName))
            currentVm.MoveInstallCommand.Execute(dlg.FolderName.Trim());
    }

}
