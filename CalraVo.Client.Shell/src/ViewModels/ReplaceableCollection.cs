using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// An <see cref="ObservableCollection{T}"/> that can be swapped out wholesale.
/// The base class exposes no bulk operation, so rebuilding it by hand — a clear,
/// then an add per entry — raises a change notification for every step.
/// Replacing it notifies once, with consumers free to re-read it as a whole.
/// </summary>
internal sealed class ReplaceableCollection<T> : ObservableCollection<T>
{
    /// <summary>
    /// Installs the given items as the collection's content, raising a single
    /// change notification in place of one per added item.
    /// </summary>
    /// <param name="items">The items to install; defines the new content and order.</param>
    internal void ReplaceAll(IEnumerable<T> items)
    {
        ArgumentNullException.ThrowIfNull(items);

        // Throws if a CollectionChanged handler is changing the collection during a notification.
        CheckReentrancy();

        // Changing the inner list raises no per-item notifications.
        Items.Clear();
        foreach (var item in items)
        {
            Items.Add(item);
        }

        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        // Reset tells consumers to re-read everything, as a wholesale swap has no item-level
        // change to describe.
        OnCollectionChanged(new(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}
