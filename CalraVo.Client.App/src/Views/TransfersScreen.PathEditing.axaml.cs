/*
 * Connects the transfers screen's controls to its TransfersViewModel. It follows data context
 * changes to subscribe to the view model's PathPrompt event and answers that event with the system
 * folder picker. It also passes row check boxes on to the view model and turns keys and focus loss
 * in the local and remote path boxes into commit or leave actions.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Input;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

internal sealed partial class TransfersScreen : UserControl
{
    private TransfersViewModel? _sub;

    protected override void OnDataContextChanged(EventArgs e)
    {
        // Unsubscribe from the previous view model first, so a replaced one no longer raises
        // prompts into this screen.
        if (_sub is not null) _sub.PathPrompt -= OnPathPrompt;

        _sub = DataContext as TransfersViewModel;
        if (_sub is not null) _sub.PathPrompt += OnPathPrompt;
    }

    private void OnLocalRowChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not LocalEntryRowViewModel entry)
            return;
        // The call goes through the dispatcher, so it runs after this handler returns; an
        // unchecked or indeterminate box both count as false.
        DispatcherTimer.RunOnce(() => _sub?.SetLocalChecked(entry, box.IsChecked == true), TimeSpan.Zero);
    }

    /// <summary>The view model asks for a local folder to show: the system's folder picker.</summary>
    private async void OnPathPrompt(object? sender, EventArgs e)
    {
        // Returns quietly when the control has no top level or the platform can't pick folders.
        if (TopLevel.GetTopLevel(this)?.StorageProvider is not { CanPickFolder: true } storage) return;
        var folders = await storage.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions { AllowMultiple = false });
        // A cancelled picker, or a folder with no local file system path, leaves the view
        // unchanged.
        if (folders.Count > 0 && Avalonia.Platform.Storage.StorageProviderExtensions.TryGetLocalPath(folders[0]) is { } path)
        {
            _sub?.ShowLocal(path);
        }
    }

    // Enter goes to the typed path, Esc leaves it; leaving the box goes to what it holds.
    private void OnLocalPathInputKeyDown(object? sender, KeyEventArgs e) =>
        e.Handled = PathKey(e.Key, _sub?.CommitLocalPathCommand, () => _sub!.IsLocalPathEditing = false);

    private void OnRemotePathInputKeyDown(object? sender, KeyEventArgs e) =>
        e.Handled = PathKey(e.Key, _sub?.CommitRemotePathCommand, () => _sub!.IsRemotePathEditing = false);

    private void OnLocalPathLostFocus(object? sender, RoutedEventArgs e)
    {
        // Commits only while editing, so focus lost after Esc has ended editing doesn't commit.
        if (_sub is { IsLocalPathEditing: true }) _sub.CommitLocalPathCommand.Execute(null);
    }

    private void OnRemotePathLostFocus(object? sender, RoutedEventArgs e)
    {
        if (_sub is { IsRemotePathEditing: true }) _sub.CommitRemotePathCommand.Execute(null);
    }

    /// <summary>
    /// Returns true only for Enter or Escape with a view model attached, so other keys still reach
    /// the text box.
    /// </summary>
    private bool PathKey(Key key, System.Windows.Input.ICommand? commit, Action leave)
    {
        if (_sub is null) return false;
        if (key == Key.Enter) { commit?.Execute(null); return true; }
        if (key == Key.Escape) { leave(); return true; }
        return false;
    }
}
