using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrabeVio.Helpers;

/// <summary>
/// Makes the log's scroll viewer drivable from the keyboard, so screen-reader users
/// can read back what a window produced. The keys are caught on the way
/// down, at the viewer.
/// </summary>
public static class LogKeys
{
    // Pixels scrolled per arrow key press.
    private const double ArrowStep = 57;

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(LogKeys),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject element) => (bool)element.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject element, bool value) => element.SetValue(IsEnabledProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The property only acts on an ItemsControl; it is ignored on anything else.
        if (d is not ItemsControl list) return;
        if ((bool)e.NewValue)
        {
            // The viewer is part of the control's own template; Loaded is the last
            // moment a template is guaranteed applied.
            list.Loaded += OnLoaded;
            // Handles an enable that arrives after the control already loaded, when Loaded will
            // not fire again.
            if (list.IsLoaded) Attach(list);
        }
        else
        {
            list.Loaded -= OnLoaded;
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ItemsControl list) Attach(list);
    }

    private static void Attach(ItemsControl list)
    {
        var viewer = AutoScroll.FindScrollViewer(list);
        if (viewer is null) return;

        // A ScrollViewer is not focusable by default, and without focus it receives no key events.
        viewer.Focusable = true;
        // Remove first: Loaded can fire more than once, and the handler must not be
        // attached twice.
        viewer.PreviewKeyDown -= OnKeyDown;
        viewer.PreviewKeyDown += OnKeyDown;

        // Focus the viewer so a screen reader can announce it.
        _ = viewer.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new Action(() => viewer.Focus()));
    }

    /// <summary>
    /// Keys not listed fall to default, which returns without setting Handled, so they still reach
    /// the list.
    /// </summary>
    private static void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ScrollViewer viewer) return;

        switch (e.Key)
        {
            case Key.Up:
                // ScrollToVerticalOffset clamps at the ends, so stepping past the top or bottom
                // lands on the edge.
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset - ArrowStep);
                break;
            case Key.Down:
                viewer.ScrollToVerticalOffset(viewer.VerticalOffset + ArrowStep);
                break;
            case Key.PageUp:
                viewer.PageUp();
                break;
            case Key.PageDown:
                viewer.PageDown();
                break;
            case Key.Home:
                viewer.ScrollToTop();
                break;
            case Key.End:
                viewer.ScrollToBottom();
                break;
            default:
                return;
        }
        // Handled so the list doesn't also act on the same keypress.
        e.Handled = true;
    }
}
