using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CalraVo.Client.Domain;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class TransfersScreen : UserControl
{
    private TransfersViewModel? _sub;

    public TransfersScreen() => AvaloniaXamlLoader.Load(this);

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unhooks the previous view model first, so a replaced DataContext no longer raises path
        // prompts on this screen.
        if (_sub is not null) _sub.PathPrompt -= OnPathPrompt;

        _sub = DataContext as TransfersViewModel;
        if (_sub is not null) _sub.PathPrompt += OnPathPrompt;
    }

    private void OnLocalRowChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not LocalEntry entry)
            return;
        // Deferred to the next dispatcher pass rather than applied inside the Click handler; the
        // box's binding is OneWay, so the view model's flag is set only here from the box's final
        // IsChecked.
        DispatcherTimer.RunOnce(() => _sub?.SetLocalChecked(entry, box.IsChecked == true), TimeSpan.Zero);
    }
}
