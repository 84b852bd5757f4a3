/*
 * Items become RadioButtons that share one group name per strip, so checking one unchecks the
 * rest. A click raises Checked, which writes SelectedIndex, and the property callback syncs the
 * radio state, moves the indicator and raises SelectionChanged. The indicator Border from the
 * template is placed through a TranslateTransform and its Width, and is rechecked on Loaded, after
 * every layout pass and after each selection change. Visibility requested before a tab's container
 * exists is held in a dictionary and applied when the container is prepared. Showing and hiding a
 * tab animates its width, margin and opacity together, and hiding the checked tab moves the
 * selection first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace BrabeVio.Views;

/// <summary>
/// A segmented control built from plain RadioButton containers: exactly one segment checked,
/// and one sliding indicator border behind the segments instead of a background per tab.
/// </summary>
public sealed class TabStrip : ItemsControl
{
    /// <summary>
    /// Defaults to 0 and binds two-way. There is no coercion: an out-of-range value makes Tab
    /// return null, so syncing and indicator moves then do nothing.
    /// </summary>
    public static readonly DependencyProperty SelectedIndexProperty =
        DependencyProperty.Register(
            nameof(SelectedIndex),
            typeof(int),
            typeof(TabStrip),
            new FrameworkPropertyMetadata(
                0,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnSelectedIndexChanged));

    /// <summary>
    /// A per-instance name keeps two strips in the same window from joining one radio group.
    /// </summary>
    private readonly string _group = "TabStrip-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Keyed by item index. Each entry is consumed once when that container is prepared, and
    /// IsTabVisible reads it before any container.
    /// </summary>
    private readonly Dictionary<int, bool> _pendingVisibility = new();
    private Border? _indicator;
    private TranslateTransform? _shift;
    /// <summary>
    /// -1 means the indicator was never placed. A negative width makes the next MoveIndicator snap
    /// instead of animate.
    /// </summary>
    private double _indicatorX = -1;
    private double _indicatorWidth = -1;
    /// <summary>
    /// Captured from the first container that SetTabVisible reaches, then reused as the full margin
    /// for every tab it shows or hides.
    /// </summary>
    private Thickness? _tabMargin;

    public TabStrip()
    {
        // Containers exist by now, so the radio state can match SelectedIndex and the indicator
        // can be placed.
        Loaded += (_, _) =>
        {
            SyncChecked();
            MoveIndicator(false);
        };
        // Layout passes are frequent, but MoveIndicator returns early unless the tab moved or
        // resized by half a pixel, so this mostly follows resizes and tab width animations.
        LayoutUpdated += (_, _) => MoveIndicator(false);
    }

    public int SelectedIndex
    {
        get => (int)GetValue(SelectedIndexProperty);
        set => SetValue(SelectedIndexProperty, value);
    }

    public event EventHandler? SelectionChanged;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // If the template has no such Border, _indicator stays null and MoveIndicator returns at
        // once.
        _indicator = GetTemplateChild("PART_Indicator") as Border;
        _shift = new TranslateTransform();
        if (_indicator != null)
        {
            _indicator.RenderTransform = _shift;
        }

        // A new template means a new indicator, so the next placement snaps rather than slides.
        _indicatorWidth = -1;
    }

    protected override AutomationPeer OnCreateAutomationPeer() =>
        new FrameworkElementAutomationPeer(this);

    protected override DependencyObject GetContainerForItemOverride() =>
        new RadioButton();

    protected override bool IsItemItsOwnContainerOverride(object item) =>
        item is RadioButton;

    protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
    {
        base.PrepareContainerForItemOverride(element, item);
        if (element is not RadioButton tab)
        {
            return;
        }

        var i = Items.IndexOf(item);
        tab.GroupName = _group;
        tab.ClipToBounds = true;
        tab.IsChecked = i == SelectedIndex;
        // The index is looked up when the event fires, not captured from i, and -1 is skipped.
        // Setting SelectedIndex runs OnSelectedIndexChanged, where SyncChecked finds this tab
        // already checked.
        tab.Checked += (_, _) =>
        {
            var index = ItemContainerGenerator.IndexFromContainer(tab);
            if (index >= 0)
            {
                SelectedIndex = index;
            }
        };

        // Only a pending hide changes anything here, with no animation. A pending show leaves the
        // default Visible.
        if (_pendingVisibility.Remove(i, out var visible) && !visible)
        {
            tab.Visibility = Visibility.Collapsed;
        }
    }

    public bool IsTabVisible(int index)
    {
        if (_pendingVisibility.TryGetValue(index, out var pending))
        {
            return pending;
        }

        // A tab with no container and no pending entry, including an out-of-range index, counts as
        // visible.
        var tab = Tab(index);
        return tab == null || tab.Visibility == Visibility.Visible;
    }

    private RadioButton? Tab(int index) =>
        index < 0 || index >= Items.Count
            ? null
            : ItemContainerGenerator.ContainerFromIndex(index) as RadioButton;

    private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var strip = (TabStrip)d;
        strip.SyncChecked();
        strip.MoveIndicator(true);
        strip.SelectionChanged?.Invoke(strip, EventArgs.Empty);
    }

    // Programmatic or binding changes must reach the native radio state; a click moves it first.
    private void SyncChecked()
    {
        // Checking the container unchecks its group peers. Its Checked handler then writes the
        // same SelectedIndex, which is no change, so the callback does not run again.
        if (Tab(SelectedIndex) is { IsChecked: not true } container)
        {
            container.IsChecked = true;
        }
    }

    private void MoveIndicator(bool animate)
    {
        if (_indicator == null || _shift == null)
        {
            return;
        }

        var container = Tab(SelectedIndex);
        if (container == null || container.ActualWidth <= 0)
        {
            return;
        }

        // This is the container's left edge in the strip's coordinates, used directly as the
        // transform's X.
        var origin = container.TranslatePoint(new Point(0, 0), this);
        var x = origin.X;
        var width = container.ActualWidth;
        // For example, a stored X of 120.0 against a new 120.3 returns here. This keeps layout
        // passes from restarting running animations.
        if (Math.Abs(x - _indicatorX) < 0.5 && Math.Abs(width - _indicatorWidth) < 0.5)
        {
            return;
        }

        var first = _indicatorWidth < 0;
        _indicatorX = x;
        _indicatorWidth = width;

        // Active animations are cleared first, because an animated value would hide the local
        // values set next.
        if (!animate || first)
        {
            _shift.BeginAnimation(TranslateTransform.XProperty, null);
            _indicator.BeginAnimation(WidthProperty, null);
            _shift.X = x;
            _indicator.Width = width;
            return;
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // To-only animations start from the current animated value, so a new selection in
        // mid-slide continues from where the indicator is.
        _shift.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(x, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
        _indicator.BeginAnimation(WidthProperty,
            new DoubleAnimation(width, TimeSpan.FromMilliseconds(200)) { EasingFunction = ease });
    }

    /// <summary>Shows or hides a tab. Hiding a selected tab selects the nearest shown one before
    /// it, or after it when none before is shown.
    /// The container's margin animates with the width, so the gap opens and closes with it
    /// instead of snapping.</summary>
    public void SetTabVisible(int index, bool visible, bool animate)
    {
        var tab = Tab(index);
        if (tab == null)
        {
            // Container not generated yet (early startup config): apply when it is.
            _pendingVisibility[index] = visible;
            return;
        }

        // DesiredSize includes Margin, so the margin is zeroed before measuring to get the tab's
        // own width.
        var margin = _tabMargin ??= tab.Margin;
        if (visible && tab.Visibility == Visibility.Visible && double.IsNaN(tab.Width))
        {
            return; // already fully shown; re-measuring would reverse-animate it
        }

        // Any grow, shrink or fade still running is dropped, so the new transition starts from the
        // present local values.
        tab.BeginAnimation(WidthProperty, null);
        tab.BeginAnimation(MarginProperty, null);
        tab.BeginAnimation(OpacityProperty, null);

        if (visible)
        {
            if (!animate)
            {
                tab.Width = double.NaN;
                tab.Margin = margin;
                tab.Opacity = 1;
                tab.Visibility = Visibility.Visible;
                return;
            }

            // Animatable width cannot step through the NaN auto-size sentinel: measure the
            // tab's natural width, invisible, and animate from zero to it.
            tab.Width = double.NaN;
            tab.Margin = new Thickness(0);
            tab.Visibility = Visibility.Visible;
            tab.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var natural = tab.DesiredSize.Width;
            tab.Width = 0;
            tab.Opacity = 0;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var grow = new DoubleAnimation(0, natural, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = ease,
            };
            // Restoring auto width lets later content changes resize the tab. It also lets the
            // already-shown check in this method match.
            grow.Completed += (_, _) =>
            {
                tab.BeginAnimation(WidthProperty, null);
                tab.Width = double.NaN;
            };
            var space = new ThicknessAnimation(new Thickness(0), margin, TimeSpan.FromMilliseconds(220))
            {
                EasingFunction = ease,
            };
            // The fade starts 80 ms in and ends at 260 ms, after the 220 ms grow.
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180))
            {
                BeginTime = TimeSpan.FromMilliseconds(80), // the space opens before the fade
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            tab.BeginAnimation(WidthProperty, grow);
            tab.BeginAnimation(MarginProperty, space);
            tab.BeginAnimation(OpacityProperty, fadeIn);
            return;
        }

        // Example with tabs 0 to 3, where tab 0 is hidden and tab 1 is being hidden: the backward
        // scan ends at -1, the forward scan stops at 2, and 2 is selected. If no other tab is
        // visible, next reaches Items.Count and the selection stays.
        if (tab.IsChecked == true)
        {
            // The nearest visible tab before it takes the selection, or the nearest after it when
            // none before is shown.
            var next = index - 1;
            while (next >= 0 && !IsTabVisible(next)) next--;
            if (next < 0)
            {
                next = index + 1;
                while (next < Items.Count && !IsTabVisible(next)) next++;
            }
            if (next < Items.Count) SelectedIndex = next;
        }

        // Selection is moved even for an already collapsed tab, but there is nothing left to
        // animate.
        if (tab.Visibility != Visibility.Visible)
        {
            return;
        }

        if (!animate)
        {
            tab.Visibility = Visibility.Collapsed;
            return;
        }

        // The width last laid out is what is on screen, also mid-grow, whose animated value was
        // released above; the shrink starts from it instead of jumping.
        var startWidth = tab.ActualWidth;
        var shrink = new DoubleAnimation(startWidth, 0, TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // Once collapsed, the local width, margin and opacity go back to auto, full and 1, so a
        // later show starts from a clean state.
        shrink.Completed += (_, _) =>
        {
            tab.Visibility = Visibility.Collapsed;
            tab.BeginAnimation(WidthProperty, null);
            tab.BeginAnimation(MarginProperty, null);
            tab.Width = double.NaN;
            tab.Margin = margin;
            tab.Opacity = 1;
        };
        var collapse = new ThicknessAnimation(margin, new Thickness(0),
            TimeSpan.FromMilliseconds(180))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // The 120 ms fade ends before the 180 ms shrink, so the text is gone before the space
        // closes.
        tab.BeginAnimation(OpacityProperty, fadeOut);
        tab.BeginAnimation(MarginProperty, collapse);
        tab.BeginAnimation(WidthProperty, shrink);
    }
}
