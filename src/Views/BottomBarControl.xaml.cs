/*
 * Animates a bottom bar as its view model changes: button label crossfades, a secondary button
 * that slides in and out, a download progress fill, and bar height changes. For a State change,
 * OnViewModelPropertyChanging captures bitmap snapshots of both buttons first, and
 * OnViewModelPropertyChanged then uses them to lay an image of the old label over the new one. The
 * progress fill moves through a small state machine: an armed flag, a glide guard with one queued
 * target, and exit paths that check the flag again in their completion callbacks. The fields are
 * shared between event handlers and animation Completed callbacks, and those callbacks run later
 * on the UI thread.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using BrabeVio.ViewModels;

namespace BrabeVio.Views
{
    public partial class BottomBarControl : UserControl
    {
        /// <summary>
        /// Last bar height seen by BarBorder_SizeChanged; zero means no height has been recorded
        /// yet, so the first height change is only stored and not animated.
        /// </summary>
        private double _lastBarHeight;
        /// <summary>
        /// Set while the height animation runs, so the SizeChanged events the animation itself
        /// causes are ignored.
        /// </summary>
        private bool _isAnimatingHeight;

        // True while the download fill is the one sitting on screen.
        private bool _fillArmed;

        /// <summary>
        /// Last visibility requested for the secondary button; ShowSecondary compares against it to
        /// skip repeats, and the slide-out callback reads it to detect a reversal.
        /// </summary>
        private bool _secondaryShown;

        // Per-update scratch state, captured in PropertyChanging.
        private ButtonSnapshot _primaryBefore;
        /// <summary>
        /// Both snapshots are null outside a State change and are cleared once the change has been
        /// applied.
        /// </summary>
        private ButtonSnapshot _secondaryBefore;

        // The glide guard keeps a single transition chained and lets in-flight
        // updates queue one retarget.
        private bool _gliding;
        /// <summary>
        /// Only the newest target is kept; each call made during a glide overwrites the one before.
        /// </summary>
        private double? _pendingTarget;

        /// <summary>
        /// A hidden or unmeasured button yields Width 0 and no Picture, and SwapLabel treats that
        /// as nothing to crossfade from.
        /// </summary>
        private sealed record ButtonSnapshot(string Text, bool Visible,
            double Width, ImageSource Picture)
        {
            public static ButtonSnapshot Take(Button button, string text, bool visible)
            {
                // A button with no rendered size has nothing to draw, so the snapshot keeps only
                // its text and visibility.
                if (!visible ||
                    button.ActualWidth <= 0 || button.ActualHeight <= 0)
                {
                    return new ButtonSnapshot(text, visible, 0, null);
                }

                // Pixel size is scaled by the monitor DPI and the bitmap carries that DPI, so it
                // shows at the button's layout size: a 120-wide button at 1.5 scale becomes 180
                // pixels at 144 DPI, which displays as 120 again.
                var dpi = VisualTreeHelper.GetDpi(button);
                var bitmap = new RenderTargetBitmap(
                    (int)Math.Ceiling(button.ActualWidth * dpi.DpiScaleX),
                    (int)Math.Ceiling(button.ActualHeight * dpi.DpiScaleY),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY,
                    PixelFormats.Pbgra32);
                bitmap.Render(button);
                return new ButtonSnapshot(text, visible, button.ActualWidth, bitmap);
            }
        }

        public BottomBarControl()
        {
            // Handlers attach in OnDataContextChanged, so a view model that is set or swapped
            // later is still followed.
            InitializeComponent();
            // Follow whatever DataContext holds instead of subscribing to one
            // fixed object.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Detaching from the old model stops it from driving animations on this control once
            // it is replaced.
            if (e.OldValue is BottomBarViewModel oldVm)
            {
                oldVm.PropertyChanged -= OnViewModelPropertyChanged;
                oldVm.PropertyChanging -= OnViewModelPropertyChanging;
            }
            if (e.NewValue is BottomBarViewModel vm)
            {
                vm.PropertyChanged += OnViewModelPropertyChanged;
                vm.PropertyChanging += OnViewModelPropertyChanging;
                // Reconcile visibility state from the model directly, every time
                // the context changes, releasing a slide still running for the old one.
                _secondaryShown = vm.SecondaryVisible;
                ResetSecondaryAnimation();
                SecondaryButton.Visibility = vm.SecondaryVisible
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void OnViewModelPropertyChanging(object sender,
            PropertyChangingEventArgs e)
        {
            if (e.PropertyName != nameof(BottomBarViewModel.State) ||
                sender is not BottomBarViewModel vm)
            {
                return;
            }

            // Captured before State changes, while both buttons still show their
            // old content.
            _primaryBefore = ButtonSnapshot.Take(
                PrimaryButton, vm.PrimaryText, vm.PrimaryVisible);
            _secondaryBefore = ButtonSnapshot.Take(
                SecondaryButton, vm.SecondaryText, vm.SecondaryVisible);
        }

        /// <summary>
        /// The fill update runs before the sender check because UpdateProgressFill reads
        /// DataContext itself.
        /// </summary>
        private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(BottomBarViewModel.IsInDownloadMode)
                or nameof(BottomBarViewModel.DownloadProgress))
            {
                UpdateProgressFill();
            }

            if (sender is not BottomBarViewModel vm)
            {
                return;
            }

            if (e.PropertyName == nameof(BottomBarViewModel.State))
            {
                // The primary label is crossfaded whenever both the old and new states show it;
                // SwapLabel itself skips unchanged text.
                SwapLabel(PrimaryButton, PrimaryContent, PrimaryGhost,
                    _primaryBefore, vm.PrimaryText, vm.PrimaryVisible);

                // A secondary entering or leaving does not crossfade - it slides.
                if (_secondaryBefore is { Visible: true } && vm.SecondaryVisible)
                {
                    SwapLabel(SecondaryButton, SecondaryContent, SecondaryGhost,
                        _secondaryBefore, vm.SecondaryText, vm.SecondaryVisible);
                }

                // Clearing the snapshots releases their bitmaps, and ensures a later State change
                // that arrives without a PropertyChanging event finds null and skips the
                // crossfade.
                _primaryBefore = null;
                _secondaryBefore = null;
            }

            if (e.PropertyName == nameof(BottomBarViewModel.SecondaryVisible))
            {
                // Visibility changes go through ShowSecondary rather than the binding, so they can
                // animate.
                ShowSecondary(vm.SecondaryVisible);
            }
        }

        // ==================== SECONDARY SLIDE ====================

        private void ShowSecondary(bool show)
        {
            // Repeated notifications with the same value would otherwise restart the slide from
            // its start position.
            if (show == _secondaryShown)
            {
                return;
            }
            _secondaryShown = show;
            if (show)
            {
                AnimateSecondarySlideIn();
            }
            else
            {
                AnimateSecondarySlideOut();
            }
        }

        // ==================== LABEL CROSSFADE ====================

        private void SwapLabel(Button button, FrameworkElement content, Image ghost,
            ButtonSnapshot before, string text, bool visible)
        {
            // Skipped when there is no old picture, the button is now hidden, or the text is
            // unchanged; in those cases the label simply updates in place.
            if (before is not { Visible: true, Picture: not null } || !visible ||
                before.Text == text)
            {
                return;
            }

            // Release whatever a previous transition held.
            button.BeginAnimation(WidthProperty, null);
            // Width NaN means auto size, and UpdateLayout forces a measure right away, so
            // ActualWidth reflects the new text before any animation runs.
            button.Width = double.NaN;
            button.UpdateLayout();
            var afterWidth = button.ActualWidth;
            if (afterWidth <= 0)
            {
                return;
            }

            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };

            // The ghost image shows the old label at its old width on top of the real content, so
            // the old text can fade while the new text appears.
            ghost.Source = before.Picture;
            ghost.Width = before.Width;
            ghost.Opacity = 1;
            // The old label fades out over 0 to 120 ms, and the new one fades in over 60 to 210
            // ms, so the two overlap in the middle.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120))
            {
                EasingFunction = easing
            };
            fadeOut.Completed += (_, _) =>
            {
                // Removing the animation lets the local Opacity of 0 take effect, and clearing
                // Source drops the reference to the bitmap.
                ghost.BeginAnimation(UIElement.OpacityProperty, null);
                ghost.Opacity = 0;
                ghost.Source = null;
            };
            ghost.BeginAnimation(UIElement.OpacityProperty, fadeOut);

            content.Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150))
            {
                BeginTime = TimeSpan.FromMilliseconds(60),
                EasingFunction = easing
            };
            fadeIn.Completed += (_, _) =>
            {
                content.BeginAnimation(UIElement.OpacityProperty, null);
                content.Opacity = 1;
            };
            content.BeginAnimation(UIElement.OpacityProperty, fadeIn);

            // The local width is pinned to the old width, then animated to the measured new one,
            // for example from 96 to 140 over 200 ms.
            button.Width = before.Width;
            var resize = new DoubleAnimation(before.Width, afterWidth,
                TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = easing
            };
            resize.Completed += (_, _) =>
            {
                // Returning to auto width lets the button follow later content changes without an
                // animation holding its width.
                button.BeginAnimation(WidthProperty, null);
                button.Width = double.NaN;
            };
            button.BeginAnimation(WidthProperty, resize);
        }

        private void AnimateSecondarySlideIn()
        {
            // The button becomes visible fully transparent and 24 px to the right, then fades and
            // slides to its resting place together over 200 ms.
            SecondaryButton.Visibility = Visibility.Visible;
            SecondaryButton.Opacity = 0;
            SecondaryTranslate.X = 24;

            var easeOut = new CubicEase { EasingMode = EasingMode.EaseOut };
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = easeOut
            };
            var slideIn = new DoubleAnimation(24, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = easeOut
            };

            SecondaryButton.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            SecondaryTranslate.BeginAnimation(TranslateTransform.XProperty, slideIn);
        }

        private void AnimateSecondarySlideOut()
        {
            // Exit runs faster (150 ms) with ease-in and leaves Visibility alone until the fade
            // completes.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            var slideOut = new DoubleAnimation(0, 24, TimeSpan.FromMilliseconds(150))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) =>
            {
                // A second SecondaryVisible change could have reversed this
                // transition mid-flight.
                if (_secondaryShown)
                {
                    return;
                }
                // Only when the button should stay hidden does the reset collapse it and restore
                // opacity and offset for the next slide-in.
                ResetSecondaryAnimation();
            };

            SecondaryButton.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            SecondaryTranslate.BeginAnimation(TranslateTransform.XProperty, slideOut);
        }

        private void ResetSecondaryAnimation()
        {
            // Removing the animations first is needed because an active animation outranks the
            // local values set next.
            SecondaryButton.BeginAnimation(UIElement.OpacityProperty, null);
            SecondaryButton.Opacity = 1;
            SecondaryTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            SecondaryTranslate.X = 0;

            // Re-stamp from the model.
            if (DataContext is BottomBarViewModel vm)
            {
                // Visibility is read from the model rather than _secondaryShown, so whatever the
                // model currently says is applied.
                SecondaryButton.Visibility = vm.SecondaryVisible
                    ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // ==================== DOWNLOAD FILL ====================

        private void UpdateProgressFill()
        {
            // Without a bar view model there is no progress to show.
            if (DataContext is not BottomBarViewModel vm)
            {
                return;
            }

            if (vm.IsInDownloadMode)
            {
                // Before the bar has been laid out its width is 0, so no fill is placed; a later
                // width change is handled in BarBorder_SizeChanged.
                var maxWidth = BarBorder.ActualWidth;
                if (maxWidth <= 0)
                {
                    return;
                }

                // Progress is a percentage of the bar width: a 400-wide bar at 37.5 gives a
                // 150-wide fill.
                var targetWidth = maxWidth * (vm.DownloadProgress / 100.0);

                // Once the fill is on screen, later updates animate toward the new width instead
                // of jumping.
                if (_fillArmed)
                {
                    GlideTo(targetWidth);
                    return;
                }

                // Clear a previous Width timeline before setting the value; a live
                // animation outranks a local value.
                ResetGlide();
                // The first update of a download sets the width directly, so the fill appears at
                // its true position while it brightens from transparent over 200 ms.
                ProgressFill.Width = targetWidth;
                _fillArmed = true;

                var brighten = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
                };
                ProgressFill.BeginAnimation(OpacityProperty, brighten);
            }
            else if (_fillArmed || ProgressFill.Opacity > 0)
            {
                // The exit also runs when a fill that is no longer armed is still visible, which
                // covers a fade that was interrupted.
                _fillArmed = false;
                // A progress of 99.5 or more counts as complete and gets the grow-and-flash
                // exit. Anything lower just fades out in place.
                LeaveDownloadMode((vm.DownloadProgress >= 99.5));
            }
        }

        private void LeaveDownloadMode(bool completed)
        {
            // Dropping the glide state stops a queued target from chaining, and the completion
            // check in GlideTo also sees _fillArmed false.
            _gliding = false;
            _pendingTarget = null;

            if (!completed)
            {
                // Without completion the fill just fades out from its current width, starting at
                // once.
                Fade(TimeSpan.Zero);
                return;
            }

            // With no From value the grow starts at the fill's current, possibly animated, width
            // and runs to the full bar width in 160 ms.
            var growToFull = new DoubleAnimation(BarBorder.ActualWidth,
                TimeSpan.FromMilliseconds(160))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            growToFull.Completed += (_, _) =>
            {
                // The flash overlay rises to 0.55 opacity by 90 ms and falls back to 0 by 380 ms,
                // starting from whatever opacity it has.
                var flash = new DoubleAnimationUsingKeyFrames();
                flash.KeyFrames.Add(new EasingDoubleKeyFrame(0.55,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(90)),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));
                flash.KeyFrames.Add(new EasingDoubleKeyFrame(0,
                    KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(380)),
                    new CubicEase { EasingMode = EasingMode.EaseIn }));
                ProgressFlash.BeginAnimation(OpacityProperty, flash);

                // The fill starts fading 120 ms into the flash, so the flash peaks over a fill
                // that is still full.
                Fade(TimeSpan.FromMilliseconds(120));
            };
            ProgressFill.BeginAnimation(WidthProperty, growToFull);
        }

        private void GlideTo(double target)
        {
            // While one glide runs, further targets are parked, so only one width animation is
            // chained at a time.
            if (_gliding)
            {
                _pendingTarget = target;
                return;
            }
            _gliding = true;
            _pendingTarget = null;

            // Starting from the current width keeps the motion continuous; each leg lasts 200 ms
            // whatever the distance.
            var glide = new DoubleAnimation(target, TimeSpan.FromMilliseconds(200));
            glide.Completed += (_, _) =>
            {
                _gliding = false;
                // If a newer target arrived during the run, chain it now rather
                // than waiting for the next progress tick.
                if (_fillArmed && _pendingTarget is { } next)
                {
                    GlideTo(next);
                }
            };
            ProgressFill.BeginAnimation(WidthProperty, glide);
        }

        private void Fade(TimeSpan after)
        {
            // Opacity goes to 0 over 320 ms, starting after the given delay.
            var fadeOut = new DoubleAnimation(0, TimeSpan.FromMilliseconds(320))
            {
                BeginTime = after,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOut.Completed += (_, _) =>
            {
                // A fill re-armed while this fade was running must not be cleared.
                if (_fillArmed)
                {
                    return;
                }
                // Both timelines are removed and the values zeroed, so a later download starts
                // from an empty, transparent fill.
                ProgressFill.BeginAnimation(OpacityProperty, null);
                ProgressFill.Opacity = 0;
                ProgressFill.BeginAnimation(WidthProperty, null);
                ProgressFill.Width = 0;
            };
            ProgressFill.BeginAnimation(OpacityProperty, fadeOut);
        }

        // ==================== GLIDE RELEASE ====================

        private void ResetGlide()
        {
            // Removing the width timeline lets a local Width set next take effect, and the guard
            // is reset so the next GlideTo starts a fresh run.
            ProgressFill.BeginAnimation(WidthProperty, null);
            _gliding = false;
            _pendingTarget = null;
        }

        // ==================== BAR HEIGHT ====================

        private void BarBorder_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keep the fill proportional to the new width while downloading; a height-only change
            // leaves the running glide alone.
            if (e.WidthChanged && DataContext is BottomBarViewModel vm && vm.IsInDownloadMode)
            {
                // A width change snaps the fill to its new proportional width: any running glide
                // and queued target are dropped, since they were measured against the old width.
                ResetGlide();
                ProgressFill.Width = e.NewSize.Width *
                                     (vm.DownloadProgress / 100.0);
            }

            // Height changes made by the running animation are ignored; _lastBarHeight already
            // holds its target.
            if (!e.HeightChanged || _isAnimatingHeight)
            {
                return;
            }

            if (_lastBarHeight == 0)
            {
                _lastBarHeight = e.NewSize.Height;
                return;
            }

            var oldHeight = _lastBarHeight;
            _lastBarHeight = e.NewSize.Height;

            // Changes under 2 px are taken without animation, which also absorbs the small size
            // event after the animated height is released.
            if (Math.Abs(oldHeight - e.NewSize.Height) < 2)
            {
                return;
            }

            _isAnimatingHeight = true;
            // Pinning Height to the old value before starting keeps the bar from jumping to the
            // new size for a frame.
            BarBorder.Height = oldHeight;

            var heightAnim = new DoubleAnimation(oldHeight, e.NewSize.Height,
                TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
            };
            heightAnim.Completed += (_, _) =>
            {
                BarBorder.BeginAnimation(HeightProperty, null);
                // Height NaN returns the bar to automatic sizing once it has reached its target.
                BarBorder.Height = double.NaN;
                _isAnimatingHeight = false;
            };

            BarBorder.BeginAnimation(HeightProperty, heightAnim);
        }
    }
}
