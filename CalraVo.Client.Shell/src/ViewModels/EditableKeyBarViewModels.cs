using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Shell.Keyboard;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// One key button; the only per-button thing that changes is <see cref="IsLatched"/>.
/// </summary>
internal sealed partial class KeyButtonViewModel : ObservableObject
{
    internal KeyButtonViewModel(TerminalKey key, System.Action<TerminalKey> press)
    {
        Key = key;
        // The lambda captures this button's key, so the command ignores any parameter the view
        // passes and always presses the same key.
        PressCommand = new RelayCommand(() => press(key));
    }

    internal TerminalKey Key { get; }
    /// <summary>
    /// Label, Hint and IsWide read through Key each time; Key is get-only, so they stay fixed for
    /// the button's lifetime.
    /// </summary>
    internal string Label => Key.Label;
    internal string Hint => Key.Hint;
    internal bool IsWide => Key.IsWide;
    internal IRelayCommand PressCommand { get; }

    /// <summary>
    /// The source generator makes a public IsLatched that raises change notification; latching is
    /// set from outside, since pressing here only calls press.
    /// </summary>
    [ObservableProperty] private bool isLatched;
}

/// <summary>One display row of the key grid.</summary>
internal sealed record KeyRowViewModel(IReadOnlyList<KeyButtonViewModel> Keys);

/// <summary>One group bounded by a title rule, with its rows.</summary>
internal sealed record KeyGroupViewModel(string Title, IReadOnlyList<KeyButtonViewModel> Keys);

/// <summary>
/// One row of the edit-bar page: a key on the Bar with its display row and the actions to act on
/// it. <paramref name="moveUp"/> / <paramref name="moveDown"/> are null at the Bar's ends.
/// </summary>
internal sealed class BarEditorRowViewModel
{
    internal BarEditorRowViewModel(TerminalKey key, string row, System.Action? moveUp, System.Action? moveDown, System.Action remove)
    {
        Label = key.Label;
        Hint = key.Hint;
        Row = row;
        // CanExecute is fixed at construction because moveUp never changes, so a row at the Bar's
        // ends keeps a disabled button until the rows are rebuilt.
        MoveUpCommand = new RelayCommand(() => moveUp?.Invoke(), () => moveUp != null);
        MoveDownCommand = new RelayCommand(() => moveDown?.Invoke(), () => moveDown != null);
        RemoveCommand = new RelayCommand(remove);
    }

    internal string Label { get; }
    internal string Hint { get; }
    internal string Row { get; }
    internal IRelayCommand MoveUpCommand { get; }
    internal IRelayCommand MoveDownCommand { get; }
    internal IRelayCommand RemoveCommand { get; }
}

/// <summary>
/// One row of the edit-bar page's GROUPS section: a group with its shown toggle.
/// <paramref name="moveUp"/> / <paramref name="moveDown"/> are null at the list's ends.
/// <see cref="Keys"/> is the group's keys. Setting <see cref="IsShown"/> calls <paramref name="setShown"/>.
/// </summary>
internal sealed partial class GroupEditorRowViewModel : ObservableObject
{
    private readonly System.Action<bool> setShown;

    internal GroupEditorRowViewModel(string title, bool isShown, System.Action<bool> setShown, System.Action? moveUp, System.Action? moveDown, IReadOnlyList<KeyChoiceViewModel> keys)
    {
        Title = title;
        this.isShown = isShown;
        this.setShown = setShown;
        Keys = keys;
        // Same rule as the Bar rows: a null action disables the button for this row's lifetime, so
        // the list must rebuild rows after a move to refresh which ends are disabled.
        MoveUpCommand = new RelayCommand(() => moveUp?.Invoke(), () => moveUp != null);
        MoveDownCommand = new RelayCommand(() => moveDown?.Invoke(), () => moveDown != null);
    }

    internal string Title { get; }
    /// <summary>The group's keys.</summary>
    internal IReadOnlyList<KeyChoiceViewModel> Keys { get; }
    internal IRelayCommand MoveUpCommand { get; }
    internal IRelayCommand MoveDownCommand { get; }

    [ObservableProperty] private bool isShown;

    /// <summary>
    /// Fires only when the value actually changes, and the constructor sets the backing field
    /// directly, so building a row never calls setShown; only a user toggle reaches the callback.
    /// </summary>
    partial void OnIsShownChanged(bool value) => setShown(value);
}

/// <summary>
/// One key in the edit-bar catalog: <see cref="IsOnBar"/> tells whether the key is on the Bar;
/// the toggle takes the key off the Bar or puts it back.
/// </summary>
internal sealed class KeyChoiceViewModel
{
    internal KeyChoiceViewModel(string label, bool isOnBar, System.Action toggle)
    {
        Label = label;
        // Read once and never raised as changed; after the toggle runs, the catalog entry must be
        // replaced for the view to show the new state.
        IsOnBar = isOnBar;
        ToggleCommand = new RelayCommand(toggle);
    }

    internal string Label { get; }
    internal bool IsOnBar { get; }
    internal IRelayCommand ToggleCommand { get; }
}

/// <summary>
/// One row of the edit-bar page's Custom keys section: a key that exists only because you defined
/// it, and must be deletable. <paramref name="label"/> is the rendered key name;
/// <paramref name="sequence"/> describes what the key sends.
/// </summary>
internal sealed class CustomKeyRowViewModel
{
    internal CustomKeyRowViewModel(string label, string sequence, System.Action delete)
    {
        Label = label;
        Sequence = sequence;
        DeleteCommand = new RelayCommand(delete);
    }

    internal string Label { get; }
    internal string Sequence { get; }
    internal IRelayCommand DeleteCommand { get; }
}
