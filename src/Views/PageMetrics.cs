using System;
using System.Windows;

namespace BrabeVio.Views;

/// <summary>
/// Dynamic layout data for pages whose content must stay readable when the
/// primary actions are pinned above the floating navigation bar.
/// </summary>
public sealed class PageMetrics : System.ComponentModel.INotifyPropertyChanged
{
    private double _barHeight;

    /// <summary>
    /// Single shared instance, so every page binds to the same bar height.
    /// </summary>
    public static PageMetrics Current { get; } = new();

    /// <summary>Actual height reserved by the shell for its floating notch bar.</summary>
    public double BarHeight
    {
        get => _barHeight;
        set
        {
            // Changes under half a unit are ignored, so layout jitter in the measured bar height
            // never re-raises the derived properties or relays out bound pages.
            if (Math.Abs(_barHeight - value) < 0.5)
                return;

            _barHeight = value;
            OnPropertyChanged();
            // Both derived values read BarHeight, so they are re-raised here; bindings to them
            // would otherwise keep the old clearance. Example: a 56 bar gives a clearance of 80.
            OnPropertyChanged(nameof(BottomClearance));
            OnPropertyChanged(nameof(ScrollBarInset));
        }
    }

    /// <summary>Bar height plus the normal resting inset above the pill.</summary>
    public double BottomClearance => BarHeight + 24;

    /// <summary>Keeps a content scrollbar alive until it reaches the indicator.</summary>
    public Thickness ScrollBarInset => new(0, 4, 0, BarHeight + 4);

    public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null) =>
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
}
