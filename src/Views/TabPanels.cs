using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace BrabeVio.Views;

/// <summary>
/// Shows one of N sibling tab panels: fades the active one out, then fades the new one in.
/// </summary>
public static class TabPanels
{
    // The panel becoming the active content. A switch arriving mid-fade retargets this
    // instead of the hide's original destination, so the latest click always wins.
    private static readonly DependencyProperty WantedProperty =
        DependencyProperty.RegisterAttached(
            "Wanted",
            typeof(FrameworkElement),
            typeof(TabPanels));

    private static FrameworkElement? GetWanted(FrameworkElement panel) =>
        (FrameworkElement?)panel.GetValue(WantedProperty);

    private static void SetWanted(FrameworkElement panel, FrameworkElement wanted) =>
        panel.SetValue(WantedProperty, wanted);

    public static FrameworkElement Show(
        IReadOnlyList<FrameworkElement> panels, int index, FrameworkElement? active)
    {
        if (index < 0 || index >= panels.Count)
        {
            // An out-of-range index leaves the current panel as is, including returning null if
            // none was active.
            return active!;
        }
        var show = panels[index];
        if (active != null && active != show && active.Visibility == Visibility.Visible)
        {
            var hide = active;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100));
            fade.Completed += (_, _) =>
            {
                hide.Visibility = Visibility.Collapsed;
                // Each switch overwrites Wanted on the panel being hidden, so only the completion
                // whose target still matches reveals anything.
                if (GetWanted(hide) != show)
                {
                    return; // a newer switch already took over; it owns the show side
                }
                // Only reached once the old panel is collapsed, so two panels are never visible
                // together.
                show.Visibility = Visibility.Visible;
                show.Opacity = 0;
                show.BeginAnimation(
                    UIElement.OpacityProperty,
                    new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
            };
            SetWanted(hide, show); // retarget an animation still fading this panel
            hide.BeginAnimation(UIElement.OpacityProperty, fade);
        }
        else
        {
            // First show (or re-show of an already-settled panel): nothing to interrupt.
            foreach (var panel in panels)
            {
                // Clearing the animations lets the local Opacity and Visibility assignments below
                // take effect on panels left mid-fade.
                panel.BeginAnimation(UIElement.OpacityProperty, null);
                panel.Visibility = Visibility.Collapsed;
            }
            show.Opacity = 1;
            show.Visibility = Visibility.Visible;
        }
        return show;
    }
}
