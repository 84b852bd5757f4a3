using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using BrabeVio.Models;

namespace BrabeVio.Views;

/// <summary>Startup splash: version header + step-based progress bar.</summary>
public partial class SplashWindow : Window
{
    private const double CornerRadius = 12;
    private static readonly TimeSpan ShortestFinish = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan ReadyHold = TimeSpan.FromMilliseconds(350);

    // Progress only moves when a step is reported, and never goes back.
    private double _fraction;

    public SplashWindow(string version)
    {
        InitializeComponent();
        VersionText.Text = version;

        Loaded += (_, _) =>
        {
            // Subtle fade-in.
            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            Root.BeginAnimation(OpacityProperty, fade);

            // Layout has run by Loaded, so this applies any fraction reported before the card had
            // a width.
            SetFill(_fraction, TimeSpan.Zero);
        };

        // Clip to the rounded card and keep the fill proportional on resize.
        Card.SizeChanged += (_, _) =>
        {
            Card.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, Card.ActualWidth, Card.ActualHeight),
                CornerRadius, CornerRadius);
            SetFill(_fraction, TimeSpan.Zero);
        };
    }

    /// <summary>A step arrived: updates the label and raises the fill (never lowers it)
    /// with a short transition.</summary>
    public void Report(StartupStep step)
    {
        if (step == StartupStep.Ready)
        {
            return; // Ready is the finish transition, not a bar position
        }

        StatusText.Text = StartupProgress.Describe(step);
        // Max keeps the bar monotonic: a step reported out of order with a lower fraction changes
        // the label but leaves the bar where it is.
        _fraction = Math.Max(_fraction, StartupProgress.Fraction(step));
        SetFill(_fraction, TimeSpan.FromMilliseconds(300));
    }

    /// <summary>Fills to 100% over the remaining wait (at least ShortestFinish), then shows
    /// the ready text and holds briefly.</summary>
    public async Task FinishAsync(TimeSpan remaining)
    {
        // Set before the fill starts so a resize during the finish keeps the bar full instead of
        // snapping back to the last reported step.
        _fraction = 1;
        // A remaining wait shorter than 250 ms, or zero or negative, is raised to ShortestFinish
        // so the last stretch of the bar still reads as motion rather than a jump.
        var fill = remaining < ShortestFinish ? ShortestFinish : remaining;
        SetFill(1, fill);
        await Task.Delay(fill);
        StatusText.Text = StartupProgress.Describe(StartupStep.Ready);
        await Task.Delay(ReadyHold);
    }

    public async Task FadeOutAndCloseAsync()
    {
        var tcs = new TaskCompletionSource();
        var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn },
        };
        // TrySetResult tolerates Completed being raised more than once.
        fade.Completed += (_, _) => tcs.TrySetResult();
        Root.BeginAnimation(OpacityProperty, fade);
        await tcs.Task;
        Close();
    }

    private void SetFill(double fraction, TimeSpan over)
    {
        // Width comes from the card, so a fraction of 0.5 on the 360-wide card gives 180; before
        // layout ActualWidth is 0, which is why Loaded and SizeChanged both reapply it.
        var target = Card.ActualWidth * fraction;
        if (over <= TimeSpan.Zero)
        {
            // Clearing the running animation first is required, otherwise the animated value would
            // keep overriding the local Width assignment.
            ProgressFill.BeginAnimation(WidthProperty, null);
            ProgressFill.Width = target;
        }
        else
        {
            ProgressFill.BeginAnimation(WidthProperty,
                new DoubleAnimation(target, over));
        }
    }
}
