using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BrabeVio.Helpers;

/// <summary>
/// Animates mouse-wheel scrolling toward a target offset instead of jumping by the full wheel step.
/// </summary>
public static class SmoothScrollBehavior
{
    public static bool GetIsEnabled(DependencyObject obj)
        => (bool)obj.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject obj, bool value)
        => obj.SetValue(IsEnabledProperty, value);

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    /// <summary>
    /// Holds one pending target per viewer, and an entry is removed once its viewer arrives or
    /// leaves the tree.
    /// Access comes from the UI thread's wheel and render events.
    /// </summary>
    private static readonly Dictionary<ScrollViewer, double> Targets = new();
    private static bool _renderingHooked;

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer sv) return;
        if ((bool)e.NewValue)
            sv.PreviewMouseWheel += OnPreviewMouseWheel;
        else
            sv.PreviewMouseWheel -= OnPreviewMouseWheel;
    }

    private static void OnPreviewMouseWheel(object? sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer sv) return;
        // With nothing to scroll the event is left unhandled, so an outer viewer scrolls instead.
        if (sv.ScrollableHeight <= 0) return; // nothing to scroll — let the wheel bubble
        e.Handled = true;
        // A new wheel notch adds to the pending target, so fast spins accumulate instead of
        // restarting from the current offset.
        if (!Targets.TryGetValue(sv, out var target))
            target = sv.VerticalOffset;
        // One notch of Delta 120 moves the target 96 pixels, upward for positive delta.
        target -= e.Delta * 0.8;
        // The target is clamped to 0..ScrollableHeight so the animation can always reach it.
        target = Math.Max(0, Math.Min(target, sv.ScrollableHeight));
        Targets[sv] = target;
        // Hook rendering once; OnRendering unhooks itself when no targets remain.
        if (!_renderingHooked)
        {
            CompositionTarget.Rendering += OnRendering;
            _renderingHooked = true;
        }
    }

    private static void OnRendering(object? sender, EventArgs e)
    {
        var done = new List<ScrollViewer>();
        foreach (var (sv, pending) in Targets)
        {
            // Clamped again each frame, since content that shrank since the wheel leaves the
            // pending target out of reach.
            var target = Math.Min(pending, sv.ScrollableHeight);
            var current = sv.VerticalOffset;
            var diff = target - current;
            // Within half a pixel the viewer snaps to the target, which ends that viewer's
            // animation; a viewer that left the tree ends it too.
            if (Math.Abs(diff) < 0.5 || !sv.IsLoaded)
            {
                sv.ScrollToVerticalOffset(target);
                done.Add(sv);
            }
            else
            {
                // Each frame closes 10% of the remaining gap. From 100px away, about 44 frames
                // bring it within 0.5.
                sv.ScrollToVerticalOffset(current + diff * 0.1);
            }
        }
        // Finished viewers are removed after the loop, since the dictionary cannot change while it
        // is enumerated.
        foreach (var sv in done) Targets.Remove(sv);
        if (Targets.Count == 0)
        {
            CompositionTarget.Rendering -= OnRendering;
            _renderingHooked = false;
        }
    }
}
