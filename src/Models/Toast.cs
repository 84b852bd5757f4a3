namespace BrabeVio.Models;

/// <summary>One toast on screen.</summary>
public class Toast
{
    public Guid Id { get; } = Guid.NewGuid();
    public ToastType Type { get; init; }
    public string Title { get; init; } = "";
    public string? Detail { get; init; }

    /// <summary>Errors set this to false and stay until dismissed.</summary>
    public bool AutoDismiss { get; init; } = true;

    public int DurationMs { get; init; } = 4000;

    /// <summary>Runs when the toast is clicked; null for a toast that only informs.</summary>
    public Action? OnClick { get; init; }
}
