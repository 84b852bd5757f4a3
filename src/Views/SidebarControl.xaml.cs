/*
 * Draws the sidebar's selection indicator and highlight, and animates the expandable account
 * panel. Button offsets relative to SidebarRoot are measured into _positions, which is rebuilt
 * before every indicator move because resizing and the account panel shift the buttons. Changes to
 * the view model's SelectedTarget, IsUserPanelExpanded and IsLoggedIn drive the indicator slide,
 * the panel expand or collapse, and a deferred re-measure. While Account is selected, the panel
 * animations move the indicator in step, then snap it to the freshly measured position when they
 * finish.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BrabeVio.Models;
using BrabeVio.ViewModels;

namespace BrabeVio.Views;

public partial class SidebarControl : UserControl
{
    static readonly TimeSpan PanelDuration = TimeSpan.FromMilliseconds(200);
    static readonly TimeSpan FadeDuration = TimeSpan.FromMilliseconds(150);
    static readonly CubicEase EaseOut = new() { EasingMode = EasingMode.EaseOut };
    static readonly CubicEase EaseIn = new() { EasingMode = EasingMode.EaseIn };
    static readonly CubicEase EaseInOut = new() { EasingMode = EasingMode.EaseInOut };
    /// <summary>
    /// Maps each target to the top offset and height of its button within SidebarRoot; a target
    /// absent here leaves the indicator where it is.
    /// </summary>
    readonly Dictionary<NavigationTarget, (double Y, double Height)> _positions = new();

    public SidebarControl()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Button offsets change with size, so the cached map is rebuilt on every resize and the
        // indicator put back on the selected page.
        SizeChanged += (_, _) => SnapIndicatorToCurrentTarget();
        DataContextChanged += OnDataContextChanged;
    }

    void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Deferred to Loaded priority so TransformToAncestor measures a completed layout; the
        // first placement snaps without animation.
        Dispatcher.InvokeAsync(() =>
        {
            RebuildPositionMap();
            if (DataContext is SidebarViewModel vm)
                MoveIndicator(vm.SelectedTarget, animate: false);
        }, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Subscribes to any INotifyPropertyChanged, but the handler acts only when the sender is a
        // SidebarViewModel.
        if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
            oldVm.PropertyChanged -= OnViewModelPropertyChanged;
        if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
            newVm.PropertyChanged += OnViewModelPropertyChanged;
    }

    void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not SidebarViewModel vm) return;
        switch (e.PropertyName)
        {
            case nameof(SidebarViewModel.SelectedTarget):
                MoveIndicator(vm.SelectedTarget, animate: true);
                break;
            case nameof(SidebarViewModel.IsUserPanelExpanded):
                AnimateUserPanel(vm.IsUserPanelExpanded);
                break;
            case nameof(SidebarViewModel.IsLoggedIn):
                // The collapsed signed-out panel has smaller vertical spacing
                // than the signed-in panel. Re-measure after WPF has completed
                // that small layout before moving the indicator; otherwise it
                // can snap from the stale position captured in OnLoaded and
                // sail past Account while the route has already resolved.
                Dispatcher.InvokeAsync(() => MoveIndicator(vm.SelectedTarget, animate: true), System.Windows.Threading.DispatcherPriority.Loaded);
                break;
        }
    }

    void RebuildPositionMap()
    {
        // TransformToAncestor needs the control in the visual tree, so before loading the map is
        // left as it was.
        if (!IsLoaded) return;
        _positions.Clear();

        if (NavButtonPanel is not null)
        {
            // Order matches the visual button order in the XAML
            var targets = new[]
            {
                NavigationTarget.Home, NavigationTarget.Game, NavigationTarget.Addons,
                NavigationTarget.Forum, NavigationTarget.Friends, NavigationTarget.Messages,
                NavigationTarget.Achievements, NavigationTarget.Settings
            };
            // Stops at whichever is shorter, the panel's children or the target list; a child that
            // is not a FrameworkElement leaves its target unmapped.
            for (int i = 0; i < NavButtonPanel.Children.Count && i < targets.Length; i++)
            {
                if (NavButtonPanel.Children[i] is not FrameworkElement btn) continue;
                var transform = btn.TransformToAncestor(SidebarRoot);
                var point = transform.Transform(new Point(0, 0));
                // A button not yet measured (ActualHeight 0) gets height 44, the same floor
                // AnimateIndicatorParallel applies.
                _positions[targets[i]] = (point.Y, btn.ActualHeight > 0 ? btn.ActualHeight : 44);
            }
        }

        var panelPoint = UserPanelOuter.TransformToAncestor(SidebarRoot).Transform(new Point(0, 0));
        // Account is measured from the whole user panel, so its height includes any expanded part;
        // 56 is used until it has been measured.
        _positions[NavigationTarget.Account] = (panelPoint.Y, UserPanelOuter.ActualHeight > 0 ? UserPanelOuter.ActualHeight : 56);
    }

    void MoveIndicator(NavigationTarget target, bool animate)
    {
        // Measured afresh on every move; a target still unmapped after the rebuild makes the call
        // do nothing.
        RebuildPositionMap();
        if (!_positions.TryGetValue(target, out var pos)) return;

        if (!animate)
        {
            SnapIndicatorTo(pos.Y, pos.Height);
            return;
        }

        var duration = TimeSpan.FromMilliseconds(200);

        // The indicator and highlight get separate copies of one animation, so they travel and
        // resize in step over 200 ms.
        var indicatorY = new DoubleAnimation(pos.Y, duration) { EasingFunction = EaseInOut };
        NavIndicatorTranslate.BeginAnimation(TranslateTransform.YProperty, indicatorY);
        NavHighlightTranslate.BeginAnimation(TranslateTransform.YProperty, indicatorY.Clone());

        var heightAnim = new DoubleAnimation(pos.Height, duration) { EasingFunction = EaseInOut };
        NavIndicator.BeginAnimation(FrameworkElement.HeightProperty, heightAnim);
        NavHighlight.BeginAnimation(FrameworkElement.HeightProperty, heightAnim.Clone());
    }

    void SnapIndicatorTo(double y, double height)
    {
        // Passing null removes running animations; otherwise their held values would hide the
        // local Y and Height set below.
        NavIndicatorTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        NavHighlightTranslate.BeginAnimation(TranslateTransform.YProperty, null);
        NavIndicator.BeginAnimation(FrameworkElement.HeightProperty, null);
        NavHighlight.BeginAnimation(FrameworkElement.HeightProperty, null);
        NavIndicatorTranslate.Y = y;
        NavHighlightTranslate.Y = y;
        NavIndicator.Height = height;
        NavHighlight.Height = height;
    }

    // An animation fill is not the same as the transform's base value. Restore
    // that base after release; otherwise ExpandPanel's Height=0 reassignment
    // can be masked by the snapped Account position (same Y, different height).
    void SnapIndicatorToCurrentTarget() => Dispatcher.InvokeAsync(() =>
    {
        if (DataContext is SidebarViewModel vm)
            MoveIndicator(vm.SelectedTarget, animate: false);
    }, System.Windows.Threading.DispatcherPriority.Loaded);

    void UserPanel_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is SidebarViewModel vm)
            vm.ToggleUserPanelCommand.Execute(null);
    }

    void AnimateUserPanel(bool expand)
    {
        // Unfinished panel or fade animations are dropped first, so a quick second toggle starts
        // from the properties' local values.
        UserPanelExpanded.BeginAnimation(FrameworkElement.HeightProperty, null);
        UserPanelContent.BeginAnimation(UIElement.OpacityProperty, null);

        if (expand)
            ExpandPanel();
        else
            CollapsePanel();
    }

    /// <summary>
    /// The indicator follows the panel's resizing only while Account is the selected page.
    /// </summary>
    bool IsTrackingAccount =>
        DataContext is SidebarViewModel vm && vm.SelectedTarget == NavigationTarget.Account;

    // Slide the indicator and highlight together with the growing or
    // shrinking account panel.
    void AnimateIndicatorParallel(double deltaHeight, TimeSpan duration, IEasingFunction ease)
    {
        RebuildPositionMap();
        if (!_positions.TryGetValue(NavigationTarget.Account, out var pos)) return;

        // With Account at Y 500 and height 56, a delta of 120 gives Y 380 and height 176, and a
        // delta of -120 from there returns to Y 500 and height 56; height never drops below 44.
        double newY = pos.Y - deltaHeight;
        double newHeight = Math.Max(pos.Height + deltaHeight, 44);

        var yAnim = new DoubleAnimation(newY, duration) { EasingFunction = ease };
        NavIndicatorTranslate.BeginAnimation(TranslateTransform.YProperty, yAnim);
        NavHighlightTranslate.BeginAnimation(TranslateTransform.YProperty, yAnim.Clone());

        var hAnim = new DoubleAnimation(newHeight, duration) { EasingFunction = ease };
        NavIndicator.BeginAnimation(FrameworkElement.HeightProperty, hAnim);
        NavHighlight.BeginAnimation(FrameworkElement.HeightProperty, hAnim.Clone());
    }

    void ExpandPanel()
    {
        // Content stays hidden while the panel opens and fades in only once the height animation
        // completes.
        UserPanelContent.Opacity = 0;

        // Measured at natural height once, then set back to 0 and laid out again so the animation
        // starts from closed and the indicator's start is measured from the closed panel.
        UserPanelExpanded.Height = double.NaN;
        UserPanelExpanded.UpdateLayout();
        double targetHeight = UserPanelExpanded.ActualHeight;
        UserPanelExpanded.Height = 0;
        UserPanelExpanded.UpdateLayout();

        if (IsTrackingAccount)
            AnimateIndicatorParallel(targetHeight, PanelDuration, EaseOut);

        var panelAnim = new DoubleAnimation(0, targetHeight, PanelDuration)
        {
            EasingFunction = EaseOut,
            FillBehavior = FillBehavior.Stop
        };
        // FillBehavior.Stop drops the animated height on completion, so the local value changes
        // from 0 to NaN (automatic size). Then the fade starts and the indicator snaps to the
        // measured layout.
        panelAnim.Completed += (_, _) =>
        {
            UserPanelExpanded.Height = double.NaN;
            FadeInContent();
            SnapIndicatorToCurrentTarget();
        };
        UserPanelExpanded.BeginAnimation(FrameworkElement.HeightProperty, panelAnim);
    }

    void CollapsePanel()
    {
        var fadeAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(100))
        {
            EasingFunction = EaseIn
        };
        // The panel starts shrinking only after the content has faded out over 100 ms.
        fadeAnim.Completed += (_, _) =>
        {
            UserPanelContent.BeginAnimation(UIElement.OpacityProperty, null);
            UserPanelContent.Opacity = 0;

            // Pinning the rendered height as the local value starts the collapse from where the
            // panel actually is, and the indicator shrinks by the same amount.
            double currentHeight = UserPanelExpanded.ActualHeight;
            UserPanelExpanded.BeginAnimation(FrameworkElement.HeightProperty, null);
            UserPanelExpanded.Height = currentHeight;

            if (IsTrackingAccount)
                AnimateIndicatorParallel(-currentHeight, PanelDuration, EaseIn);

            var panelAnim = new DoubleAnimation(currentHeight, 0, PanelDuration)
            {
                EasingFunction = EaseIn,
                FillBehavior = FillBehavior.Stop
            };
            panelAnim.Completed += (_, _) =>
            {
                // With Stop fill the height would revert to the pinned currentHeight, so 0 is set
                // to keep the panel closed.
                UserPanelExpanded.Height = 0;
                SnapIndicatorToCurrentTarget();
            };
            UserPanelExpanded.BeginAnimation(FrameworkElement.HeightProperty, panelAnim);
        };
        UserPanelContent.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
    }

    void FadeInContent()
    {
        var fadeAnim = new DoubleAnimation(0, 1, FadeDuration)
        {
            EasingFunction = EaseOut
        };
        fadeAnim.Completed += (_, _) =>
        {
            // Removing the animation and setting 1 as the local value lets later code change
            // Opacity directly.
            UserPanelContent.BeginAnimation(UIElement.OpacityProperty, null);
            UserPanelContent.Opacity = 1;
        };
        UserPanelContent.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
    }
}
