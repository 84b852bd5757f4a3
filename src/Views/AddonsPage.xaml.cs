/*
 * Switches the add-ons page among three tabs, showing one panel, underline and action button per
 * tab, and connects the view model's callbacks to a file dialog and window-level modals. The modes
 * tab is visible only while the view model reports modes, and the selection moves to tab 1 when it
 * disappears. The last selected tab is kept in a static field across page instances.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using BrabeVio.Models.Games;
using BrabeVio.ViewModels;
namespace BrabeVio.Views;
public partial class AddonsPage : UserControl
{
    private const int ModesTab = 0;
    /// <summary>
    /// Shared by all instances, so a recreated page reopens the tab last used.
    /// </summary>
    private static int s_lastTab;
    /// <summary>
    /// Indexed by tab number; each _active field holds what TabPanels.Show returned last, for the
    /// next switch.
    /// </summary>
    private readonly FrameworkElement[] _panels;
    private FrameworkElement? _activePanel;
    private readonly FrameworkElement[] _lines;
    private FrameworkElement? _activeLine;
    private readonly FrameworkElement[] _buttons;
    private FrameworkElement? _activeButton;
    public AddonsPage()
    {
        InitializeComponent();
        _panels = [ModesPanel, PacksPanel, ModsPanel];
        _lines = [ModesLine, PacksLine, ModsLine];
        // Slot 0 holds NoButton so button indices stay aligned with tab numbers.
        _buttons = [NoButton, AddPackButton, AddModButton];
        ShowTab();
        DataContextChanged += OnDataContextChanged;
        // Runs on Loaded, after the modes tab may already be hidden; if the saved tab is hidden,
        // the first visible tab is used instead.
        Loaded += (_, _) => Tabs.SelectedIndex = Tabs.IsTabVisible(s_lastTab) ? s_lastTab : FirstVisibleTab();
    }
    private int FirstVisibleTab() => Tabs.IsTabVisible(ModesTab) ? ModesTab : 1;
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (e.OldValue is AddonsViewModel oldViewModel)
            oldViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is not AddonsViewModel viewModel) return;
        viewModel.PropertyChanged += OnViewModelPropertyChanged;
        Tabs.SetTabVisible(ModesTab, viewModel.HasModes, animate: false);
        if (!viewModel.HasModes && Tabs.SelectedIndex == ModesTab)
            Tabs.SelectedIndex = 1;  
        // Modals open through the hosting window's MainViewModel; with no window or another
        // DataContext type the call does nothing.
        viewModel.RequestUpscale = (GameId game) => (Window.GetWindow(this)?.DataContext as MainViewModel)?.ShowUpscaleClipsModal(game);
        viewModel.RequestRemove = (GameId game) => (Window.GetWindow(this)?.DataContext as MainViewModel)?.ShowRemoveUpscaleModal(game);
        viewModel.PickTexturePackZip = () =>
        {
            OpenFileDialog dialog = new()
            {
                Title = "Add a texture pack",
                Filter = "Texture pack (*.zip)|*.zip|All files (*.*)|*.*",
                CheckFileExists = true
            };
            // Returns null when the dialog is cancelled or closed.
            return dialog.ShowDialog(Window.GetWindow(this)) == true ? dialog.FileName : null;
        };
    }
    private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AddonsViewModel.HasModes) || sender is not AddonsViewModel viewModel) return;

        
        Tabs.SetTabVisible(ModesTab, viewModel.HasModes, animate: true);
        if (!viewModel.HasModes && Tabs.SelectedIndex == ModesTab)
            Tabs.SelectedIndex = 1;
    }
    private void Tabs_SelectionChanged(object? sender, EventArgs e)
    {
        ShowTab();
        s_lastTab = Tabs.SelectedIndex;
    }
    private void ShowTab()
    {
        int tab = Tabs.SelectedIndex;
        _activePanel = TabPanels.Show(_panels, tab, _activePanel);
        _activeLine  = TabPanels.Show(_lines, tab, _activeLine);
        _activeButton = TabPanels.Show(_buttons, tab, _activeButton);
    }
}
