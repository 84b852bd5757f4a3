using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using BrabeVio.Views;

namespace BrabeVio.Helpers;

/// <summary>
/// The last-ditch handler for uncaught exceptions: turns an exception into a readable report, writes it to the
/// launcher's log folder so it survives a lost console, and shows CrashDialog with it.
///
/// Static and dependency-free on purpose, so it still works when the crash happened before the rest of the
/// application was set up; nothing here assumes a window exists for the dialog to attach to.
/// </summary>
public static class CrashReporter
{
    /// <summary>
    /// Writes the crash log and shows the crash dialog, falling back to a plain message box when the dialog itself
    /// cannot be shown.
    /// </summary>
    public static void Show(Exception ex, string? context = null, string? logDirectory = null)
    {
        // A null exception has nothing to report, so no log or dialog is produced.
        if (ex is null)
        {
            return;
        }

        // The log is written before anything else that can throw, so the record of what crashed is kept even when
        // the dialog fails.
        string? logPath = null;
        try
        {
            logPath = WriteLog(ex, context, logDirectory);
        }
        catch
        {
            // The dialog still opens without a log file.
        }

        try
        {
            Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
            // The dialog is a window and must be built on the UI thread; Invoke blocks the
            // crashing thread until it closes.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.Invoke(() => ShowDialog(ex, context, logPath));
            }
            else
            {
                // Also taken when there is no application, so the dialog is shown on the calling
                // thread.
                ShowDialog(ex, context, logPath);
            }
        }
        catch
        {
            try
            {
                System.Windows.MessageBox.Show(
                    logPath is null
                        ? $"A crash occurred:\n\n{ex.Message}"
                        : $"A crash occurred. Details were saved to:\n\n{logPath}\n\n{ex.Message}",
                    "Talsabex",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch
            {
                // Nothing left to fall back on.
            }
        }
    }

    /// <summary>
    /// Opens the crash dialog, owned by the main window when that window is showing.
    /// </summary>
    private static void ShowDialog(Exception ex, string? context, string? logPath)
    {
        CrashDialog dialog = new(ex, context, logPath);
        Window? owner = System.Windows.Application.Current?.MainWindow;
        // A dialog cannot own itself, and owning it by a hidden window could leave it hidden too.
        if (owner is not null && owner.IsVisible && owner != dialog)
        {
            dialog.Owner = owner;
        }
        _ = dialog.ShowDialog();
    }

    /// <summary>
    /// Separated from the window so the report's shape can be tested and reused without constructing a real exception.
    /// </summary>
    public static string FormatReport(Exception ex, string? context)
    {
        StringBuilder report = new();
        report.AppendLine("=== Talsabex Crash Report ===");
        // UTC keeps the time comparable with the UTC stamp in the log's file name.
        report.Append("Time:    ").AppendLine(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'"));
        string version = BuildVersion.Of(typeof(CrashReporter).Assembly) ?? "unknown";
        report.Append("Version: ").AppendLine(version);
        if (!string.IsNullOrWhiteSpace(context))
        {
            report.Append("Context: ").AppendLine(context);
        }
        report.AppendLine();
        report.AppendLine(ex.ToString());
        return report.ToString();
    }

    /// <summary>The launcher's own log directory, the same folder every other launcher log lands in.</summary>
    internal static string DefaultLogDirectory => Path.Combine(LauncherDataFolder.Root, "logs");

    /// <summary>
    /// Writes the report straight to a file in the log directory, without going through any other service.
    /// </summary>
    internal static string WriteLog(Exception ex, string? context, string? logDirectory)
    {
        string directory = logDirectory ?? DefaultLogDirectory;
        // Creating an existing directory is harmless, so the first crash also creates the folder.
        _ = Directory.CreateDirectory(directory);
        string path = Path.Combine(
            directory,
            // The milliseconds and the thread keep two crashes of one second in two files.
            $"crash-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}-{Environment.CurrentManagedThreadId}.log");
        File.WriteAllText(path, FormatReport(ex, context));
        return path;
    }
}
