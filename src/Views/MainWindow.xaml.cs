/*
 * Hosts the launcher's pages and joins them to the main view model. SetServiceProvider must run
 * first: it resolves the page view models, builds one page per navigation target and binds the
 * toast list. When the DataContext then becomes a MainViewModel, Attach wires events between the
 * view models and shows the sidebar's selected page; later selections swap PageHost's content and
 * have that page's view model reload. The window also cancels a close while the bottom bar is in
 * download mode, asking through a modal, and fades dismissed toasts before removing them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using BrabeVio.Models;
using BrabeVio.Services;
using BrabeVio.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace BrabeVio.Views;

/// <summary>
/// The launcher's one window: the sidebar, the page of its selected target, the bottom bar, the
/// modal host and the toasts. It joins the page view models to the main view model.
/// </summary>
public partial class MainWindow : Window
{
    private IToastService? _toasts;
    private HomeViewModel? _home;
    private GameViewModel? _game;
    private AddonsViewModel? _addons;
    private AccountViewModel? _account;
    private SettingsViewModel? _settings;
    private readonly Dictionary<NavigationTarget, FrameworkElement> _pages = [];
    private MainViewModel? _vm;
    /// <summary>
    /// Set once the exit modal is confirmed, so the Close that follows passes
    /// ConfirmExitWhileWorking instead of opening the modal again.
    /// </summary>
    private bool _exitConfirmed;

    public MainWindow()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is MainViewModel vm) Attach(vm);
        };
        // Pages keep their content clear of the floating bar.
        BottomBar.SizeChanged += (_, e) => PageMetrics.Current.BarHeight = e.NewSize.Height;
        PreviewMouseDown += CollapseUserPanelOnOutsideClick;
        Closing += ConfirmExitWhileWorking;
    }

    /// <summary>
    /// Resolves the page view models once each (they subscribe to singletons when built), builds
    /// their pages and binds the toasts.
    /// </summary>
    public void SetServiceProvider(IServiceProvider services)
    {
        _home = services.GetRequiredService<HomeViewModel>();
        _game = services.GetRequiredService<GameViewModel>();
        _addons = services.GetRequiredService<AddonsViewModel>();
        _account = services.GetRequiredService<AccountViewModel>();
        _settings = services.GetRequiredService<SettingsViewModel>();
        _pages[NavigationTarget.Home] = new HomePage { DataContext = _home };
        _pages[NavigationTarget.Game] = new GamePage { DataContext = _game };
        _pages[NavigationTarget.Addons] = new AddonsPage { DataContext = _addons };
        _pages[NavigationTarget.Account] = new AccountPage { DataContext = _account };
        _pages[NavigationTarget.Settings] = new SettingsPage { DataContext = _settings };
        _pages[NavigationTarget.Achievements] = new AchievementsPage();

        _toasts = services.GetRequiredService<IToastService>();
        // The list shows the service's own collection; a dismissal raises DismissAnimating so
        // FadeOutToast can fade the toast before RemoveImmediate takes it out.
        ToastList.ItemsSource = _toasts.Toasts;
        _toasts.DismissAnimating += FadeOutToast;
    }

    /// <summary>
    /// Wires only the view models SetServiceProvider has already resolved; any still null have
    /// their wiring skipped, so the DataContext must be set after SetServiceProvider.
    /// </summary>
    private void Attach(MainViewModel vm)
    {
        _vm = vm;
        if (_settings is { } settings)
        {
            vm.SetSettingsViewModel(settings);
            // The manual update check is started and its task discarded, so the settings event
            // handler returns without waiting for it.
            settings.OnManualUpdateCheckRequested += () => _ = vm.CheckForUpdatesManual();
            vm.ManualCheckAttempted += settings.RefreshManualCheckCooldown;
            settings.OnManualCheckCooldownReset += vm.OnManualCheckCooldownCleared;
            // An uninstalled runtime changes what the home page shows, so home reloads its state.
            settings.OnRuntimeUninstalled += () => _ = _home?.LoadAsync();
        }
        if (_account is { } account)
            vm.OnAuthPageRefreshNeeded += () => _ = account.LoadAsync();
        if (_home is { } home)
        {
            // The home card actions ignore their argument and go through the sidebar's
            // NavigateCommand rather than calling ShowPage, so the page follows the sidebar's
            // selection.
            home.OpenGameSettings = _ => vm.Sidebar.NavigateCommand.Execute(NavigationTarget.Game);
            home.OpenGameAddons = _ => vm.Sidebar.NavigateCommand.Execute(NavigationTarget.Addons);
            home.OpenGameImport = _ => vm.ImportActiveGame();
            home.OpenGameRebuild = _ => vm.RebuildActiveGame();
        }
        if (_game is { } game)
            game.RequestUninstall = vm.ShowUninstallGameModal;
        // The flag is set before Close so the Closing handler lets this close through.
        vm.OnExitConfirmed += () =>
        {
            _exitConfirmed = true;
            Close();
        };

        vm.Sidebar.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SidebarViewModel.SelectedTarget))
                ShowPage(vm.Sidebar.SelectedTarget);
        };
        // The property-changed handler only reacts to later changes, so the page of the target
        // already selected is shown here once.
        ShowPage(vm.Sidebar.SelectedTarget);
    }

    /// <summary>Shows the target's page and has its view model read its state afresh. Targets
    /// with no page of their own show none.</summary>
    private void ShowPage(NavigationTarget target)
    {
        // A target with no entry in _pages, including every target before SetServiceProvider ran,
        // leaves the host empty.
        PageHost.Content = _pages.GetValueOrDefault(target);
        // Each LoadAsync is started and its task discarded, so navigation does not wait for the
        // page's data; targets other than these four start nothing here.
        _ = target switch
        {
            NavigationTarget.Home => _home?.LoadAsync(),
            NavigationTarget.Game => _game?.LoadAsync(),
            NavigationTarget.Addons => _addons?.LoadAsync(),
            NavigationTarget.Account => _account?.LoadAsync(),
            _ => null,
        };
        // Settings reads its state through the synchronous Load instead of a task.
        if (target == NavigationTarget.Settings)
            _settings?.Load();
    }

    /// <summary>A click anywhere outside the account panel folds it away.</summary>
    private void CollapseUserPanelOnOutsideClick(object sender, MouseButtonEventArgs e)
    {
        // Returns unless a view model is attached and its account panel is expanded.
        if (_vm is not { Sidebar.IsUserPanelExpanded: true } vm) return;
        // A click on the panel or anything inside it keeps it open; only clicks elsewhere reach
        // the collapse command.
        if (e.OriginalSource is DependencyObject source && Sidebar.UserPanelOuter.IsAncestorOf(source)) return;
        vm.Sidebar.CollapseUserPanelCommand.Execute(null);
    }

    /// <summary>Closing while a download, import or upscale runs asks first.</summary>
    private void ConfirmExitWhileWorking(object? sender, CancelEventArgs e)
    {
        // Passes straight through once exit was confirmed, or when no view model is attached or
        // the bottom bar is not in download mode.
        if (_exitConfirmed || _vm is not { BottomBar.IsInDownloadMode: true } vm) return;
        e.Cancel = true;
        // The Importing state gets the import and upscale wording; any other download-mode state
        // gets the download wording.
        var importing = vm.BottomBar.State == BottomBarState.Importing;
        vm.ExitConfirmTitle = importing ? "Stop the running work and exit?" : "Stop the download and exit?";
        vm.ExitConfirmMessage = importing
            ? "The import or upscale that is running stops, and runs again from the start next time."
            : "The download stops here and picks up where it left off on the next start.";
        vm.OpenModal(ModalType.ExitConfirm);
    }

    private void Toast_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Toast toast })
        {
            // The toast's own action runs first, then the click dismisses it like the close button
            // does.
            toast.OnClick?.Invoke();
            _toasts?.Dismiss(toast.Id);
        }
    }

    private void ToastClose_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { DataContext: Toast toast })
            _toasts?.Dismiss(toast.Id);
    }

    /// <summary>Fades a dismissed toast out, then removes it.</summary>
    private void FadeOutToast(Guid id)
    {
        var toast = _toasts?.Toasts.FirstOrDefault(t => t.Id == id);
        // With the toast gone or no container generated for it there is nothing to fade, so it is
        // removed at once rather than left in the list.
        if (toast is null || ToastList.ItemContainerGenerator.ContainerFromItem(toast) is not UIElement container)
        {
            _toasts?.RemoveImmediate(id);
            return;
        }
        // The animation has only a target of 0, so it fades from the container's current opacity
        // over 200 ms, and removal waits for Completed.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200));
        fade.Completed += (_, _) => _toasts?.RemoveImmediate(id);
        container.BeginAnimation(OpacityProperty, fade);
    }
}
