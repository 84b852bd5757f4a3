/*
 * Starts the WPF launcher and runs its whole start-up sequence. Main runs the Velopack hooks
 * before WPF starts, then OnStartup does the rest in order: it takes the single-instance mutexes,
 * installs the global exception and mouse-wheel handlers, migrates the data folder, registers
 * services, shows the splash, cleans up stale files, prepares and shows the main window, and
 * raises the start-up toasts. The service provider, the held mutexes and the crash-log folder are
 * shared between the start-up handlers and OnExit. OnExit releases the mutexes and disposes the
 * provider.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrabeVio.Helpers;
using BrabeVio.Models;
using BrabeVio.Services;
using BrabeVio.Services.TexturePacks;
using BrabeVio.Services.Account;
using BrabeVio.Services.InGame;
using BrabeVio.ViewModels;
using BrabeVio.Views;
using Microsoft.Extensions.DependencyInjection;

namespace BrabeVio;

public partial class App : Application
{
    /// <summary>
    /// Stays null until the container is built partway through OnStartup, so the exception handlers
    /// installed before that point reach it through null-conditional calls.
    /// </summary>
    private ServiceProvider? _serviceProvider;
    /// <summary>
    /// Null when another instance already holds the mutexes; OnExit releases only a non-null list,
    /// so an instance that lost the race never releases locks it does not own.
    /// </summary>
    private IReadOnlyList<Mutex>? _singleInstanceMutexes;
    /// <summary>
    /// Built from both the legacy and the current data root; OnStartup calls MigrationHasRun on it
    /// only after the migration succeeds, and every crash report reads Current from it.
    /// </summary>
    private readonly CrashLogFolder _crashLogs = new(
        LauncherDataFolder.LegacyRoot, LauncherDataFolder.Root);

    /// <summary>
    /// WPF needs the UI thread to be single-threaded apartment. App is built by hand here so
    /// Velopack runs before any WPF object exists.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // VelopackApp must run before WPF initializes to handle Velopack lifecycle hooks
        // (--veloapp-install, --veloapp-updated, etc.)
        Velopack.VelopackApp.Build().Run();
        var app = new App();
        // Loads the resources declared in App.xaml before Run starts the dispatcher loop that
        // raises OnStartup.
        app.InitializeComponent();
        app.Run();
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(nint hWnd, int nCmdShow);

    /// <summary>
    /// Win32 show command that restores a minimized or maximized window to its normal size and
    /// position.
    /// </summary>
    private const int SW_RESTORE = 9;

    /// <summary>
    /// Must match the Win32 POINT layout, two 32-bit ints in order, because MonitorFromPoint
    /// receives it by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X; public int Y; }

    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(POINT pt, int flags);

    /// <summary>
    /// With this flag MonitorFromPoint returns 0 when no monitor contains the point, instead of
    /// picking the nearest one.
    /// </summary>
    private const int MONITOR_DEFAULTTONULL = 0;

    /// <summary>
    /// Keeps a saved window from opening off-screen. For example, Left 3000 on a single
    /// 1920-pixel-wide monitor gives a 0 handle, so the window is centered instead.
    /// </summary>
    private static bool IsPositionOnAnyMonitor(int x, int y) =>
        MonitorFromPoint(new POINT { X = x, Y = y }, MONITOR_DEFAULTTONULL) != 0;

    /// <summary>
    /// Declared async void, so an exception thrown after the first await reaches the dispatcher
    /// handler installed below rather than the caller.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        // Single-launcher guard: only the first instance across channels keeps running.
        _singleInstanceMutexes = SingleInstance.Acquire(SingleInstance.MutexNames);

        // A null result means another process already holds the mutexes, so this instance only
        // brings that process forward and exits.
        if (_singleInstanceMutexes is null)
        {
            var current = Process.GetCurrentProcess();
            // Searches every known process name and skips its own id, so a running instance under
            // another channel's executable name is still found.
            var other = SingleInstance.ProcessNames
                .SelectMany(static name => Process.GetProcessesByName(name))
                .FirstOrDefault(p => p.Id != current.Id);

            // The pattern skips the case where no other process was found and the case where its
            // main window handle is 0.
            if (other?.MainWindowHandle is { } handle and not 0)
            {
                _ = ShowWindow(handle, SW_RESTORE);
                _ = SetForegroundWindow(handle);
            }

            // This path creates no services, handlers or main window; only the notice runs before
            // Shutdown.
            ShowAlreadyRunningNotice();
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (s, args) =>
        {
            // A settings read failure becomes an error toast instead of a crash dialog, and it is
            // marked handled so the launcher keeps running without saving.
            if (args.Exception is SettingsLoadException settingsLoadFailure)
            {
                _serviceProvider?.GetService<IToastService>()?.Error(
                    "Settings could not be read",
                    "Nothing was saved. " + settingsLoadFailure.InnerException?.Message);
                args.Handled = true;
                return;
            }

            // Any other UI-thread exception gets a crash report; marking it handled keeps the
            // process alive afterward.
            CrashReporter.Show(args.Exception, "UI dispatcher unhandled exception",
                _crashLogs.Current);
            args.Handled = true;
        };
        // This handler cannot stop termination, so it only reports; the suffix records whether the
        // runtime is about to end the process.
        AppDomain.CurrentDomain.UnhandledException += (s, args) =>
        {
            // ExceptionObject is typed as object and may not be an Exception, in which case
            // nothing is reported.
            if (args.ExceptionObject is Exception ex)
            {
                var suffix = args.IsTerminating ? " (terminating)" : "";
                CrashReporter.Show(ex, $"AppDomain unhandled exception{suffix}",
                    _crashLogs.Current);
            }
        };
        TaskScheduler.UnobservedTaskException += (s, args) =>
        {
            CrashReporter.Show(args.Exception, "Unobserved task exception",
                _crashLogs.Current);
            args.SetObserved(); // suppress process termination
        };

        // Register a preview handler so open ComboBox dropdowns
        // don't scroll their items when the user mouse-wheels on a window.
        // The dropdown Popup is a separate visual tree from the ComboBox itself,
        // so we walk the window for any ComboBox with IsDropDownOpen=true.
        EventManager.RegisterClassHandler(typeof(Window), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler((s, args) =>
            {
                // Walks the whole visual tree of the window on each wheel event. handledEventsToo
                // makes this run even when a child has already handled the event.
                if (s is DependencyObject win && HasOpenComboBox(win))
                {
                    // Swallows every wheel event in this window while any of its dropdowns is
                    // open, not only events aimed at the dropdown.
                    args.Handled = true;
                }
            }), handledEventsToo: true);

        base.OnStartup(e);

        // Migrate on disk first; everything below creates settings, logs, and state.
        LauncherDataMigrationOutcome migration;
        // Must finish before anything below creates settings, logs or state under the new root, or
        // those files would be written before the copy.
        try
        {
            migration = LauncherDataMigration.Run(
                LauncherDataFolder.LegacyRoot, LauncherDataFolder.Root, DateTime.UtcNow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Do not continue under a false "migration done" marker; the next
            // start reruns from the legacy folder, which was never modified.
            CrashReporter.Show(
                ex,
                $"Copying the launcher's data from {LauncherDataFolder.LegacyRoot} to " +
                $"{LauncherDataFolder.Root} failed. Your settings were not changed, and the next " +
                "start tries again.",
                _crashLogs.Current);
            Shutdown();
            return;
        }

        // Tells the crash-log folder that the migration succeeded; crash reports raised after this
        // point are handled in that mode.
        _crashLogs.MigrationHasRun();

        var services = new ServiceCollection();

        // App data directory under user profile, separate from the managed game install.
        var appDataDir = LauncherDataFolder.Root;

        var settingsService = new SettingsService(appDataDir);
        // This snapshot drives the rest of start-up. Later writes load the settings again first,
        // so changes made since start-up are not overwritten with these older values.
        var startupSettings = settingsService.LoadOrRecover();

        // Objects passed as instances already exist now; the factory registrations below only run
        // on first resolve.
        services.AddSingleton<ISettingsService>(settingsService);
        services.AddSingleton<IModService>(new ModService(appDataDir));
        services.AddSingleton<IVerifyCacheService>(new VerifyCacheService(appDataDir));
        // Holds one client with a fixed base address for the API, and a 15-second timeout per
        // request.
        services.AddSingleton<IApiService>(sp =>
        {
            var http = new HttpClient
            {
                BaseAddress = LauncherEndpoints.Api,
                Timeout = TimeSpan.FromSeconds(15)
            };

            return new ApiService(http, LauncherEndpoints.Site);
        });

        // Gets its own client because HttpClient.Timeout covers the whole request, which includes
        // reading a large body.
        services.AddSingleton<IDownloadService>(sp =>
        {
            // Timeout must exceed the worst-case full download
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

            return new DownloadService(http, sp.GetRequiredService<IVerifyCacheService>());
        });

        services.AddSingleton<IGameService, GameService>();
        services.AddSingleton<BrabeVio.Services.Import.IProcessRunner, BrabeVio.Services.Import.ProcessRunner>();
        services.AddSingleton<BrabeVio.Services.Import.IDiscImportService, BrabeVio.Services.Import.DiscImportService>();
        services.AddSingleton<ILauncherLogs, LauncherLogs>();
        services.AddSingleton<BrabeVio.Services.Import.IDiscPreflight, BrabeVio.Services.Import.DiscPreflight>();
        services.AddSingleton<BrabeVio.Services.Import.IBuildStampStore, BrabeVio.Services.Import.BuildStampStore>();
        services.AddSingleton<BrabeVio.Services.Import.IDiscImportRunner, BrabeVio.Services.Import.DiscImportRunner>();
        services.AddSingleton<BrabeVio.Services.Import.IGameDataService, BrabeVio.Services.Import.GameDataService>();
        services.AddSingleton<IGameRuntimeSettings>(_ => new GameRuntimeSettingsService(null));
        services.AddSingleton<Services.Modes.IToolPackService, Services.Modes.ToolPackService>();
        services.AddSingleton<ITexturePackService, TexturePackService>();
        services.AddSingleton<Services.Modes.ICutsceneUpscaleService, Services.Modes.CutsceneUpscaleService>();
        services.AddSingleton<Services.Modes.ICutsceneUpscaleRunner, Services.Modes.CutsceneUpscaleRunner>();
        services.AddSingleton<ICredentialService, CredentialService>();
        // One client shared by the OIDC client and the account API; it has no base address because
        // AccountApi is given the API endpoint directly.
        var accountHttp = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        services.AddSingleton<IOidcClient>(_ => new OidcClient(
            accountHttp, LauncherEndpoints.Realm, TalsabexClient.ClientId,
            TalsabexClient.Scope, null));
        // staySignedIn reads AutoLogin from disk on each call, so a later settings change applies
        // without a restart. Each retired realm maps to a credential target built the same way as
        // the current one.
        services.AddSingleton<IAccountSession>(sp =>
        {
            return new AccountSession(
                sp.GetRequiredService<IOidcClient>(),
                sp.GetRequiredService<ICredentialService>(),
                AccountSession.CredentialTargetFor(LauncherEndpoints.Realm, TalsabexClient.ClientId),
                staySignedIn: () => settingsService.Load().AutoLogin,
                retiredCredentialTargets: [.. LauncherEndpoints.RetiredRealms.Select(
                    realm => AccountSession.CredentialTargetFor(realm, TalsabexClient.ClientId))]);
        });
        services.AddSingleton<IAccountApi>(sp => new AccountApi(
            accountHttp, LauncherEndpoints.Api, sp.GetRequiredService<IAccountSession>()));
        services.AddSingleton<IDiscordService, DiscordService>();
        services.AddSingleton<IToastService, ToastService>();
        services.AddSingleton<Services.Session.ISessionMonitor, Services.Session.SessionMonitor>();
        // The outbox lives in the app data folder, and the active game is read from settings each
        // time the delegate is called.
        services.AddSingleton<Services.Session.ISessionUploader>(sp => new Services.Session.SessionUploader(
            new Services.Session.SessionOutbox(appDataDir),
            sp.GetRequiredService<IAccountSession>(),
            sp.GetRequiredService<IAccountApi>(),
            sp.GetRequiredService<ILauncherLogs>(),
            () => settingsService.Load().ActiveGame,
            null));
        services.AddSingleton<ILauncherUpdater>(_ => new LauncherUpdater(LauncherEndpoints.LauncherFeed, null, null));
        services.AddSingleton<SidebarViewModel>();
        // Transient registration, so each resolve builds a new view model; the sidebar model above
        // is a singleton and is shared by all of them.
        services.AddTransient<MainViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<GameViewModel>();
        services.AddTransient<AddonsViewModel>();
        services.AddTransient<AccountViewModel>();
        services.AddTransient<SettingsViewModel>();

        _serviceProvider = services.BuildServiceProvider();

        // The migration ran before any log existed; its outcome goes to the active game's log.
        var startLog = _serviceProvider.GetRequiredService<ILauncherLogs>().For(startupSettings.ActiveGame);
        startLog.BeginSection("Start");
        startLog.Append($"Launcher data migration: {migration}");

        var splash = new SplashWindow($"v{BrabeVio.Helpers.BuildVersion.Current}");
        splash.Show();
        // Measures how long the splash has been up, so FinishAsync can hold it only for whatever
        // remains of the minimum time.
        var splashClock = Stopwatch.StartNew();

        splash.Report(StartupStep.Settings);

        // Startup cleanup: sweep orphan .part files and stale .bak-* backups.
        try
        {
            // Cleanup failures are swallowed on purpose; a failed sweep must not stop the launcher
            // from starting.
            var downloads = _serviceProvider.GetRequiredService<IDownloadService>();
            var downloadState = settingsService.LoadDownloadState();
            // The file of a download still in progress is protected from the orphan sweep, matched
            // by exact ordinal path.
            var protect = new HashSet<string>(StringComparer.Ordinal);
            if (downloadState.InProgressFile is not null)
                protect.Add(downloadState.InProgressFile);
            downloads.CleanupOrphanPartials(startupSettings.InstallPath, protect);
            downloads.CleanupOldBackups(startupSettings.InstallPath);
        }
        catch (Exception)
        {
        }

        var mainWindow = new MainWindow();
        // The window gets the provider before its data context is set.
        mainWindow.SetServiceProvider(_serviceProvider);

        // Bind the main view model
        var vm = _serviceProvider.GetRequiredService<MainViewModel>();
        mainWindow.DataContext = vm;

        // Restore saved window position
        if (startupSettings.WindowLeft.HasValue && startupSettings.WindowTop.HasValue &&
            IsPositionOnAnyMonitor((int)startupSettings.WindowLeft.Value, (int)startupSettings.WindowTop.Value))
        {
            // Manual placement is required, or WPF would ignore Left and Top and use the default
            // start location.
            mainWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            mainWindow.Left = startupSettings.WindowLeft.Value;
            mainWindow.Top = startupSettings.WindowTop.Value;
        }
        else
            mainWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        // Persist window position on close
        mainWindow.Closing += (_, _) =>
        {
            // Settings are reloaded so only the two position fields change. If the file cannot be
            // read, the handler returns without saving rather than overwrite it with defaults.
            AppSettings settings;
            try { settings = settingsService.Load(); }
            catch (SettingsLoadException) { return; }
            settings.WindowLeft = mainWindow.Left;
            settings.WindowTop = mainWindow.Top;
            settingsService.Save(settings);
        };

        // Set before the view model starts, so anything that reads Current.MainWindow during
        // initialization finds this window.
        MainWindow = mainWindow;

        try
        {
            // Progress captures the UI context, so each start-up step is reported to the splash on
            // the UI thread.
            await vm.InitializeAsync(new Progress<StartupStep>(splash.Report));
        }
        catch (Exception ex)
        {
            // Logged and shown, so a window opened on a half-done start says why.
            startLog.Append($"Start-up checks failed: {ex.Message}");
            // The raw error goes to the log while the toast shows the friendly form, and start-up
            // continues to show the window.
            _serviceProvider.GetRequiredService<IToastService>().Error("Start-up checks failed", ErrorMessages.Friendly(ex));
        }

        // Hold the splash until its minimum time has elapsed from startup
        await splash.FinishAsync(StartupProgress.Remaining(
            StartupProgress.MinimumSplash, splashClock.Elapsed));

        // Shown only after the splash has finished its minimum time.
        mainWindow.Show();

        // Load the What's new flyout off the splash's critical path; deliberately
        // not awaited so show-once bookkeeping below stays synchronous.
        vm.LoadWhatsNewAsync();

        var toast = _serviceProvider.GetRequiredService<IToastService>();
        // Its presence makes a one-time reset toast appear. Delete errors are ignored, so a file
        // that cannot be deleted shows the toast again on the next start.
        var resetMarker = Path.Combine(appDataDir, "reset");
        if (File.Exists(resetMarker))
        {
            try { File.Delete(resetMarker); } catch { }
            toast.Success("App has been reset", "All settings restored to defaults");
        }

        // Show What's new once per upgrade. Baseline the flag silently on a
        // first ever launch, when the user cannot yet tell it appeared.
        var currentVersion = BrabeVio.Helpers.BuildVersion.Current;
        // An empty value means a first launch, which gets no toast but is still baselined below.
        // For example, a stored version of 1.2.0 with a current version of 1.3.0 shows the toast,
        // and 1.3.0 is then saved.
        if (!string.IsNullOrEmpty(startupSettings.LastShownChangelogVersion) &&
            startupSettings.LastShownChangelogVersion != currentVersion)
        {
            toast.Show(new BrabeVio.Models.Toast
            {
                Type = BrabeVio.Models.ToastType.Success,
                Title = $"Updated to v{currentVersion}",
                Detail = "Click to see what's new.",
                DurationMs = 8000,
                OnClick = () =>
                {
                    if (Current?.MainWindow?.DataContext is MainViewModel mainVm &&
                        mainVm.OpenChangelogCommand.CanExecute(null))
                        mainVm.OpenChangelogCommand.Execute(null);
                }
            });
        }
        // Runs both after an upgrade and on a first launch, so the toast appears at most once per
        // version.
        if (startupSettings.LastShownChangelogVersion != currentVersion)
        {
            try
            {
                // A fresh load writes over only the version field. If the load fails, nothing is
                // saved.
                var fresh = settingsService.Load();
                fresh.LastShownChangelogVersion = currentVersion;
                settingsService.Save(fresh);
            }
            catch (SettingsLoadException) { }
        }

        if (ElevationCheck.IsRunningAsAdmin())
            toast.Warning("Running as administrator", "Drag-dropping mods from Explorer may fail. Usually not needed for this launcher.");

        // Fade out and close the splash after the main window is up.
        await splash.FadeOutAndCloseAsync();
    }

    /// <summary>
    /// Builds a borderless, topmost notice in code that closes on a click or after two seconds.
    /// </summary>
    private static void ShowAlreadyRunningNotice()
    {
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            Width = 340,
            Height = 100,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            ShowInTaskbar = false
        };

        var border = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x0e, 0x0f, 0x18)),
            BorderBrush = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x1a, 0x2a, 0x40)),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(24, 16, 24, 16)
        };

        var panel = new System.Windows.Controls.StackPanel
        {
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Talsabex is already running",
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.White,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        panel.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "Switching to the existing window...",
            FontSize = 11,
            Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x6b, 0x7b, 0x8d)),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new System.Windows.Thickness(0, 4, 0, 0)
        });

        border.Child = panel;
        win.Content = border;
        win.MouseLeftButtonDown += (_, _) => win.Close();
        win.Show();

        var timer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(2)
        };
        // Stops the timer before closing, so the tick fires only once.
        timer.Tick += (_, _) => { timer.Stop(); win.Close(); };
        timer.Start();
        // Enters a dispatcher message loop that keeps the notice and its timer running. It returns
        // only when that loop ends, so the caller's Shutdown runs after that.
        System.Windows.Threading.Dispatcher.Run();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Only an instance that acquired the mutexes releases them.
        if (_singleInstanceMutexes is not null)
            SingleInstance.Release(_singleInstanceMutexes);
        // Disposing the provider disposes the disposable services it created itself.
        _serviceProvider?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Returns true if the visual tree under <paramref name="root"/> contains a ComboBox whose
    /// drop-down is open. Used by PreviewMouseWheel to skip scrolling events aimed at
    /// the dropdown's Popup so the list doesn't visibly scroll out from under the cursor.
    /// </summary>
    private static bool HasOpenComboBox(DependencyObject root)
    {
        // Depth-first recursion over the visual children. The cost grows with the size of the
        // window's tree, and the search stops at the first open ComboBox it finds.
        var count = System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, i);
            if (child is ComboBox { IsDropDownOpen: true })
                return true;
            if (HasOpenComboBox(child))
                return true;
        }
        return false;
    }
}
