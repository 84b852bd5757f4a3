using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BrabeVio.Helpers;

/// <summary>
/// Keeps an ItemsControl pinned to its newest item when the list grows, unless the user has scrolled away.
///
/// The list's ScrollViewer is scrolled to its end rather than asking the list to bring its last item into view, so
/// the jump works the same whether or not the list virtualizes its items. The collection is re-hooked whenever the
/// ItemsSource is swapped.
/// </summary>
public static class AutoScroll
{
    /// <summary>
    /// Set while a scroll is queued, so further adds in the same pass do not queue another.
    /// </summary>
    private static readonly DependencyProperty ScrollPendingProperty = DependencyProperty.RegisterAttached(
        "ScrollPending", typeof(bool), typeof(AutoScroll), new PropertyMetadata(false));

    /// <summary>
    /// Whether the list scrolls to its newest item as it grows.
    /// </summary>
    public static readonly DependencyProperty FollowTailProperty = DependencyProperty.RegisterAttached(
        "FollowTail", typeof(bool), typeof(AutoScroll), new PropertyMetadata(false, OnFollowTailChanged));

    /// <summary>
    /// True while the view is at the end; starts true so a freshly hooked list follows.
    /// </summary>
    private static readonly DependencyProperty StickyProperty = DependencyProperty.RegisterAttached(
        "Sticky", typeof(bool), typeof(AutoScroll), new PropertyMetadata(true));

    private static readonly DependencyProperty HandlerProperty = DependencyProperty.RegisterAttached(
        "Handler", typeof(NotifyCollectionChangedEventHandler), typeof(AutoScroll));

    private static readonly DependencyProperty ScrollHandlerProperty = DependencyProperty.RegisterAttached(
        "ScrollHandler", typeof(ScrollChangedEventHandler), typeof(AutoScroll));

    /// <summary>
    /// Stored so Unhook detaches from the collection it actually joined, even after ItemsSource has
    /// changed.
    /// </summary>
    private static readonly DependencyProperty HookedSourceProperty = DependencyProperty.RegisterAttached(
        "HookedSource", typeof(INotifyCollectionChanged), typeof(AutoScroll));

    private static readonly DependencyPropertyDescriptor ItemsSourceDescriptor = DependencyPropertyDescriptor.FromProperty(
        ItemsControl.ItemsSourceProperty, typeof(ItemsControl));

    public static bool GetFollowTail(DependencyObject element) => (bool)element.GetValue(FollowTailProperty);

    public static void SetFollowTail(DependencyObject element, bool value) => element.SetValue(FollowTailProperty, value);

    private static void OnFollowTailChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ItemsControl list)
        {
            return;
        }
        if ((bool)e.NewValue)
        {
            // Hooks on Loaded because the ScrollViewer only exists once the template is applied.
            list.Loaded += OnLoaded;
            list.Unloaded += OnUnloaded;
            // When the property is set on a list that is already loaded, Loaded will not fire
            // again.
            if (list.IsLoaded)
            {
                OnLoaded(list, new RoutedEventArgs());
            }
        }
        else
        {
            list.Loaded -= OnLoaded;
            list.Unloaded -= OnUnloaded;
            ItemsSourceDescriptor.RemoveValueChanged(list, OnItemsSourceChanged);
            // Also removes collection and scroll handlers so the list no longer holds the
            // collection alive.
            Unhook(list);
        }
    }

    private static void OnItemsSourceChanged(object? sender, EventArgs e)
    {
        // Before Loaded there is no viewer to hook; OnLoaded will hook the new source then.
        if (sender is ItemsControl list && list.IsLoaded)
        {
            Hook(list);
        }
    }

    private static void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is ItemsControl list)
        {
            // The descriptor holds the list strongly, so it is joined only while the list is
            // loaded; removing first keeps a repeated Loaded from joining it twice.
            ItemsSourceDescriptor.RemoveValueChanged(list, OnItemsSourceChanged);
            ItemsSourceDescriptor.AddValueChanged(list, OnItemsSourceChanged);
            Hook(list);
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ItemsControl list)
        {
            ItemsSourceDescriptor.RemoveValueChanged(list, OnItemsSourceChanged);
            Unhook(list);
        }
    }

    private static void Hook(ItemsControl list)
    {
        // Unhooking first keeps Hook idempotent; Loaded can fire repeatedly and a source swap
        // calls it again.
        Unhook(list);
        // A plain list raises no change events, so only the initial scroll state is reset for it.
        if (list.ItemsSource is not INotifyCollectionChanged observable)
        {
            return;
        }
        NotifyCollectionChangedEventHandler handler = (_, args) =>
        {
            // Reset covers Clear and a full reload; Remove, Replace and Move never scroll.
            if (args.Action is NotifyCollectionChangedAction.Add or NotifyCollectionChangedAction.Reset)
            {
                RequestScroll(list);
            }
        };
        observable.CollectionChanged += handler;
        list.SetValue(HandlerProperty, handler);
        list.SetValue(HookedSourceProperty, observable);

        // A user scrolling up releases the pin; scrolling back to the end re-engages it, so the list resumes following
        // rather than staying released. Extent growing alongside the viewport is content being appended, not the user,
        // so it never releases the pin - only an actual change of offset does.
        ScrollViewer? viewer = FindScrollViewer(list);
        if (viewer is not null)
        {
            ScrollChangedEventHandler scrollHandler = (_, args) =>
            {
                if (args.ExtentHeightChange == 0 && args.VerticalChange != 0)
                {
                    // The 1-pixel tolerance treats a fractional offset just short of the end as
                    // being at the end.
                    list.SetValue(StickyProperty, viewer.VerticalOffset >= viewer.ScrollableHeight - 1);
                }
            };
            viewer.ScrollChanged += scrollHandler;
            list.SetValue(ScrollHandlerProperty, scrollHandler);
        }

        // Each newly hooked source starts pinned to its end.
        list.SetValue(StickyProperty, true);
        RequestScroll(list);
    }

    private static void Unhook(ItemsControl list)
    {
        if (list.GetValue(HandlerProperty) is NotifyCollectionChangedEventHandler handler
            && list.GetValue(HookedSourceProperty) is INotifyCollectionChanged observable)
        {
            observable.CollectionChanged -= handler;
        }
        if (list.GetValue(ScrollHandlerProperty) is ScrollChangedEventHandler scrollHandler)
        {
            ScrollViewer? viewer = FindScrollViewer(list);
            if (viewer is not null)
            {
                viewer.ScrollChanged -= scrollHandler;
            }
        }
        list.ClearValue(HandlerProperty);
        list.ClearValue(HookedSourceProperty);
        list.ClearValue(ScrollHandlerProperty);
    }

    /// <summary>
    /// Coalesces to one scroll per dispatcher pass, so a burst of added lines - a fetch landing tens of rows at once -
    /// scrolls the list once at the end rather than once per line.
    /// </summary>
    private static void RequestScroll(ItemsControl list)
    {
        if ((bool)list.GetValue(ScrollPendingProperty))
        {
            return;
        }
        list.SetValue(ScrollPendingProperty, true);
        // Background priority runs after layout, so ScrollableHeight already includes the new
        // rows.
        list.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Cleared before scrolling, so an add raised during the scroll can queue another pass.
            list.SetValue(ScrollPendingProperty, false);
            // Checked when the scroll runs, not when it was requested, so a user scroll in between
            // still wins.
            if ((bool)list.GetValue(StickyProperty))
            {
                FindScrollViewer(list)?.ScrollToBottom();
            }
        });
    }

    /// <summary>
    /// Depth-first; the first viewer found is the list's own, not a nested one inside an item.
    /// </summary>
    internal static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer viewer)
        {
            return viewer;
        }
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            ScrollViewer? found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found is not null)
            {
                return found;
            }
        }
        return null;
    }
}
