/*
 * Holds the toast list the UI shows and keeps it to four by evicting the oldest auto-dismissing
 * toast. Auto-dismissing toasts are removed on the dispatcher after their duration. Dismiss either
 * raises DismissAnimating, so a view can animate and then call RemoveImmediate, or removes the
 * toast at once.
 */
using System.Collections.ObjectModel;
using System.Windows;
using BrabeVio.Models;

namespace BrabeVio.Services;

public class ToastService : IToastService
{
    /// <summary>
    /// Toasts that do not auto-dismiss are never evicted, so the list can exceed this when they
    /// fill it.
    /// </summary>
    private const int MaxVisible = 4;

    public ObservableCollection<Toast> Toasts { get; } = new();

    public event Action<Guid>? DismissAnimating;

    public void Success(string title, string? detail = null)
    {
        Show(new Toast { Type = ToastType.Success, Title = title, Detail = detail });
    }

    public void Error(string title, string? detail = null)
    {
        // Errors stay until dismissed by hand.
        Show(new Toast { Type = ToastType.Error, Title = title, Detail = detail, AutoDismiss = false });
    }

    public void Warning(string title, string? detail = null)
    {
        Show(new Toast { Type = ToastType.Warning, Title = title, Detail = detail });
    }

    public void Info(string title, string? detail = null)
    {
        Show(new Toast { Type = ToastType.Info, Title = title, Detail = detail });
    }

    public void Dismiss(Guid id)
    {
        // An unknown or already removed id is ignored, so a timer firing after a manual dismiss
        // does nothing.
        if (Toasts.All(t => t.Id != id)) return;

        // The handler is then responsible for calling RemoveImmediate once its animation ends.
        if (DismissAnimating is not null)
            DismissAnimating(id);
        else
            RemoveImmediate(id);
    }

    public void RemoveImmediate(Guid id)
    {
        var toast = Toasts.FirstOrDefault(t => t.Id == id);
        if (toast is not null)
            Toasts.Remove(toast);
    }

    public void Show(Toast toast)
    {
        while (Toasts.Count >= MaxVisible)
        {
            // Insertion order makes this the oldest. For example, in [Error, Info, Error, Info]
            // the Info at index 1 is removed.
            var oldest = Toasts.FirstOrDefault(t => t.AutoDismiss);
            if (oldest is null) break;
            Toasts.Remove(oldest);
        }

        Toasts.Add(toast);

        if (toast.AutoDismiss)
            ScheduleDismiss(toast);
    }

    private async void ScheduleDismiss(Toast toast)
    {
        await Task.Delay(toast.DurationMs);

        // The collection is changed on the dispatcher, and with no running Application the
        // dismissal is skipped.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
            await dispatcher.InvokeAsync(() => Dismiss(toast.Id));
    }
}
