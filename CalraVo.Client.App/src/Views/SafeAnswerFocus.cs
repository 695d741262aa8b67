using System;
using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace CalraVo.Client.App.Views;

internal static class SafeAnswerFocus
{
    // A Safe-answer card is created while its row is still invisible (pinned
    // but not the shown page), so focusing the control at that moment lands
    // keyboard focus in a hidden subtree - text then goes to the connection
    // behind the prompt. While attached to the visual tree, the card watches
    // its data context and, whenever the question property changes, focuses
    // the Safe answer if it is visible by then.
    internal static void Follow(
        Control card,
        string question,
        Func<Control?> safeAnswer)
    {
        // Null means nothing is subscribed.
        INotifyPropertyChanged? watched = null;

        void Focus()
        {
            Control? answer = safeAnswer();
            if (answer is { IsEffectivelyVisible: true })
            {
                answer.Focus();
            }
        }

        void OnQuestion(object? _, PropertyChangedEventArgs e)
        {
            if (!string.Equals(e.PropertyName, question, StringComparison.Ordinal)) return;
            // Posting at Loaded priority defers the check until after layout, so a page switch
            // triggered by the same change has made the answer visible first; focusing
            // synchronously would still see it hidden.
            Dispatcher.UIThread.Post(Focus, DispatcherPriority.Loaded);
        }

        void Watch(INotifyPropertyChanged? next)
        {
            // Unsubscribing before swapping keeps exactly one handler on the current context, so a
            // replaced or detached context never keeps focusing this card.
            if (watched is not null) watched.PropertyChanged -= OnQuestion;
            watched = next;
            if (watched is not null) watched.PropertyChanged += OnQuestion;
        }

        card.AttachedToVisualTree += (_, _) => Watch(card.DataContext as INotifyPropertyChanged);
        card.DetachedFromVisualTree += (_, _) => Watch(null);
        card.DataContextChanged += (_, _) =>
        {
            // Only rewatch while attached; a context set on a detached card is picked up on attach
            // instead.
            if (card.IsAttachedToVisualTree())
            {
                Watch(card.DataContext as INotifyPropertyChanged);
            }
        };
    }
}
