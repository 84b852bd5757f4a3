/*
 * Builds the crash report text through CrashReporter from the exception and its context, says
 * where the log was saved or that saving failed, and lets the user copy the report or close the
 * window.
 */
using System.Windows;
using BrabeVio.Helpers;

namespace BrabeVio.Views;

/// <summary>Shows a crash report: what happened, where it happened, and where its log is.</summary>
public partial class CrashDialog : Window
{
    public CrashDialog(Exception ex, string? context, string? logPath)
    {
        InitializeComponent();
        ReportText.Text = CrashReporter.FormatReport(ex, context);
        LogPathText.Text = logPath is null
            ? "The report could not be saved."
            : "The report was saved to " + logPath;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Another process can hold the clipboard; the ExternalException SetText throws then is
        // swallowed, so the copy just does nothing.
        try { Clipboard.SetText(ReportText.Text); }
        catch (System.Runtime.InteropServices.ExternalException) { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
