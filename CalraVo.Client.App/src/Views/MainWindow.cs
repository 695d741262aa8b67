using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using CalraVo.Client.Shell.ViewModels;

namespace CalraVo.Client.App.Views;

/// <summary>
/// The window. Code-behind only wires the shell's view model to the views
/// inside it; every decision about what is on screen lives in the shell.
/// What is left here is where the keyboard goes when that changes.
/// </summary>
internal sealed partial class MainWindow : Window
{
    private const string ReleaseFocusMessage = "calravo.release-focus";

    private MainWindowViewModel? shell;
    private bool wasUnlocked;
    private ShellState? closedState;
    private bool wasAskingAboutHostKey;

    public MainWindow()
    {
        InitializeComponent();

        DataContextChanged += delegate
        {
            // Any data context that is not the shell view model detaches the current one and
            // leaves the window with no shell.
            Attach(DataContext as MainWindowViewModel);
        };
        Terminal.EnvironmentRequested += OnTerminalEnvironmentRequested;
        Terminal.WebMessageReceived += delegate(object? _, WebMessageReceivedEventArgs e)
        {
            // The terminal page posts this exact text to hand the keyboard back. The compare is
            // ordinal, so any other text or casing is ignored.
            if (string.Equals(e.Body, ReleaseFocusMessage, StringComparison.Ordinal))
            {
                ReleaseKeyboardTo(KeyboardHome);
            }
        };
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);
        NativeWindowFrame.MatchTo(this);
    }

    /// <summary>
    /// On GTK, have the terminal page drawn offscreen.
    /// </summary>
    private static void OnTerminalEnvironmentRequested(object? sender, EventArgs e)
    {
        if (e is GtkWebViewEnvironmentRequestedEventArgs gtk)
        {
            // Other platforms pass other argument types and are left as they are.
            gtk.ExperimentalOffscreen = true;
        }
    }

    /// <summary>
    /// The place the keyboard goes back to: the shown screen's own target,
    /// the terminal while it is showing, else this window. A window is the
    /// right last answer — it always exists and always takes focus.
    /// </summary>
    private IInputElement KeyboardHome =>
        shell is { IsSettingsMode: false, IsTerminalShowing: false, Screen: ShellScreen.Hosts }           ? HostsPane.KeyboardTarget :
        shell is { IsSettingsMode: false, IsTerminalShowing: false, Screen: ShellScreen.Keychain }        ? VaultPane.KeyboardTarget :
        shell is { IsSettingsMode: false, IsTerminalShowing: false, Screen: ShellScreen.KnownHosts }      ? PinsPane.KeyboardTarget :
        shell is { IsSettingsMode: false, IsTerminalShowing: false, Screen: ShellScreen.Snippets }        ? SnippetsPane.KeyboardTarget :
        shell is { IsSettingsMode: false, IsTerminalShowing: false, Screen: ShellScreen.Logs }            ? LogsPane.KeyboardTarget :
        shell is { IsSettingsMode: false, IsTerminalShowing: true }                                       ? Terminal :
        (IInputElement)this;

    /// <summary>
    /// Give the keyboard to the terminal page after the terminal has been laid
    /// out.
    ///
    /// <para>Posted at Loaded priority so the layout passes end first, then
    /// rechecked, because the terminal may no longer be showing by then.</para>
    /// </summary>
    private void FocusTerminalWhenLaidOut()
    {
        Dispatcher.UIThread.Post(delegate
        {
            // The user may have gone back to Hosts while this waited.
            if (shell is { IsTerminalShowing: true })
            {
                Terminal.Focus();
            }
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The input on the card that is on screen while no vault is open, else
    /// this window.
    /// </summary>
    private IInputElement ClosedVaultKeyboardHome =>
        shell?.State switch
        {
            ShellState.NoKeychain => UnlockPane.PassphraseBox,
            ShellState.Setup => ServerUrlBox,
            ShellState.FirstVault => NewPassphraseBox,
            _ => this,
        };

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Without a shell no shortcut applies, and the key only gets the default handling.
        if (shell is null)
        {
            base.OnKeyDown(e);
            return;
        }

        // In this order. The host-key question outranks the palette in front
        // of it: Esc answers the question before the palette sees the key.
        if (e.Key == Key.K && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // Ctrl is tested with HasFlag, so Ctrl+Shift+K and other added modifiers count too.
            // This test comes first, so Ctrl+K toggles search even while the host-key question
            // shows.
            shell.ToggleSearchCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.KeyModifiers.HasFlag(KeyModifiers.Control) && TerminalFontCommand(shell, e.Key) is { } fontCommand)
        {
            // This window's command for the terminal font size, never the
            // page's own zoom.
            fontCommand.Execute(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && shell.IsHostKeyDecisionShowing)
        {
            // Reject: the safe answer to a key that has not been checked.
            shell.Vault?.RejectHostKeyCommand.Execute(null);
            e.Handled = true;
        }
        else if (shell.IsSearching)
        {
            // While searching, every key not taken above goes to the palette, which sets Handled
            // itself.
            Palette.HandleKey(e);
        }
        else if (e.Key == Key.Escape && CloseTheNearestThing(shell))
        {
            // Esc also closes the thing on top of the screen.
            e.Handled = true;
        }

        // Runs for every key, handled or not.
        base.OnKeyDown(e);
    }

    /// <summary>
    /// Close the thing on top of the screen the way Esc means it: a question
    /// showing is declined, never confirmed.
    /// </summary>
    private static bool CloseTheNearestThing(MainWindowViewModel viewModel)
    {
        if (AnswerNoToTheQuestionShowing(viewModel))
        {
            return true;
        }

        // What is on top closes first; the import is above everything else.
        if (viewModel.IsImportOpen)
        {
            viewModel.CloseImportCommand.Execute(null);
            return true;
        }

        // Arms are tried in order. The members panel closes before settings is left, so one Esc
        // closes one layer. The drawer closes only on the Hosts screen with the vault open and no
        // terminal.
        CommunityToolkit.Mvvm.Input.IRelayCommand? close = viewModel switch
        {
            // Who has, above what has.
            { IsSettingsMode: true, Settings.IsManagingMembers: true } => viewModel.Settings!.CloseMembersCommand,
            { IsSettingsMode: true } => viewModel.LeaveSettingsCommand,
            { IsUnlocked: true, IsTerminalShowing: false, Screen: ShellScreen.Hosts, Vault.IsDrawerOpen: true } => viewModel.Vault!.CloseDrawerCommand,
            _ => null,
        };
        close?.Execute(null);
        return close is not null;
    }

    /// <summary>
    /// Decline the question showing, if there is one: signing out, or
    /// deleting from the vault.
    /// </summary>
    private static bool AnswerNoToTheQuestionShowing(MainWindowViewModel viewModel)
    {
        // Sign-out is checked before deletion, so when both are asking, one Esc cancels only the
        // sign-out.
        if (viewModel.IsConfirmingSignOut)
        {
            viewModel.CancelSignOutCommand.Execute(null);
            return true;
        }

        if (viewModel is { IsUnlocked: true, IsTerminalShowing: false, Vault.IsConfirmingDeletion: true })
        {
            viewModel.Vault!.CancelDeleteCommand.Execute(null);
            return true;
        }

        return false;
    }

    /// <summary>
    /// The terminal font command for plus, minus or zero, on the main keys or
    /// the keypad. Null for every other key.
    /// </summary>
    private static System.Windows.Input.ICommand? TerminalFontCommand(MainWindowViewModel viewModel, Key key) =>
        key switch
        {
            Key.Add or Key.OemPlus => viewModel.EnlargeTerminalFontCommand,
            Key.Subtract or Key.OemMinus => viewModel.ShrinkTerminalFontCommand,
            Key.D0 or Key.NumPad0 => viewModel.ResetTerminalFontCommand,
            _ => null,
        };

    private void Attach(MainWindowViewModel? viewModel)
    {
        // Unhooked first so a replaced view model can no longer move focus here.
        if (shell is not null)
        {
            shell.TerminalSessionOpened -= OnTerminalSessionOpened;
            shell.TerminalFocusRequested -= OnTerminalFocusRequested;
            shell.PropertyChanged -= OnShellPropertyChanged;
        }

        shell = viewModel;
        if (viewModel is null)
        {
            return;
        }

        // Set on every attach, so each view model points the terminal page at its own address.
        Terminal.Source = viewModel.TerminalPageUrl;
        // Baselines come from the new view model, so its first change is compared with its own
        // state, not the previous shell's.
        wasUnlocked = viewModel.IsUnlocked;
        // Cleared here. FocusClosedVaultCard sets it again when the vault is closed.
        closedState = null;
        wasAskingAboutHostKey = viewModel.IsHostKeyDecisionShowing;

        if (!viewModel.IsUnlocked)
        {
            FocusClosedVaultCard(viewModel);
        }

        viewModel.TerminalSessionOpened += OnTerminalSessionOpened;
        viewModel.TerminalFocusRequested += OnTerminalFocusRequested;
        viewModel.PropertyChanged += OnShellPropertyChanged;
    }
    private void OnTerminalSessionOpened(object? sender, EventArgs e) => FocusTerminalWhenLaidOut();
    private void OnTerminalFocusRequested(object? sender, EventArgs e) => FocusTerminalWhenLaidOut();

    private void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (shell is not { } viewModel) { return; }
        switch (e.PropertyName)
        {
            case nameof(MainWindowViewModel.IsUnlocked):
                OnVaultOpenedOrClosed(viewModel);
                break;
            case nameof(MainWindowViewModel.IsSearching):
                OnPaletteToggled(viewModel);
                break;
            case nameof(MainWindowViewModel.IsHostKeyDecisionShowing):
                OnHostKeyDecision(viewModel);
                break;
            // Either property can change what is shown, so both take the same path.
            case nameof(MainWindowViewModel.Surface):
            case nameof(MainWindowViewModel.Screen):
                OnShowingSomethingElse(viewModel);
                break;
            case nameof(MainWindowViewModel.SelectedTab):
                OnSelectedTabChanged(viewModel);
                break;
        }
    }

    /// <summary>
    /// Change focus only on an actual change of the closed-vault card.
    /// </summary>
    private void OnVaultOpenedOrClosed(MainWindowViewModel viewModel)
    {
        bool unlocked = viewModel.IsUnlocked;
        // Locking moves focus at once. While the vault stays closed, only a different State moves
        // it again, so repeated notices with the same State leave focus alone.
        if (wasUnlocked && !unlocked)
        {
            ReleaseKeyboardTo(ClosedVaultKeyboardHome);
        }
        else if (!unlocked
                 && viewModel.State != closedState)
        {
            FocusClosedVaultCard(viewModel);
        }

        // Recorded after the branches so the next call compares against this one. Null while open
        // makes the next close count as a change.
        closedState = unlocked ? null : viewModel.State;
        wasUnlocked = unlocked;
    }

    /// <summary>
    /// Record the closed-vault card, then shift focus into it after its
    /// layout pass.
    /// </summary>
    private void FocusClosedVaultCard(MainWindowViewModel viewModel)
    {
        closedState = viewModel.State;
        // The target is picked now, from the State at the time of the call, not when the posted
        // focus runs.
        var home = ClosedVaultKeyboardHome;
        Dispatcher.UIThread.Post(delegate
        {
            home.Focus();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Change focus only on a change of the host-key decision itself — the
    /// question is new or answered. Setting the flag again is ignored.
    /// </summary>
    private void OnHostKeyDecision(MainWindowViewModel viewModel)
    {
        bool asking = viewModel.IsHostKeyDecisionShowing;
        if (asking == wasAskingAboutHostKey)
        {
            return;
        }

        wasAskingAboutHostKey = asking;
        // Posted, not done now: the card is laid out first, and the move is
        // dropped if the shell or the question changed in the meantime.
        Dispatcher.UIThread.Post(delegate
        {
            // Also dropped when another view model was attached while this waited.
            if (shell != viewModel || viewModel.IsHostKeyDecisionShowing != asking)
            {
                return;
            }

            if (asking)
            {
                ReleaseKeyboardTo(HostKeyPane.SafeAnswer);
            }
            else
            {
                // Once answered, focus goes back as for a screen change, which does nothing while
                // the vault is closed.
                OnShowingSomethingElse(viewModel);
            }
        }, DispatcherPriority.Loaded);
    }

    private void OnPaletteToggled(MainWindowViewModel viewModel)
    {
        // Opening the palette moves no focus here. Only closing it hands the keyboard back.
        if (viewModel.IsSearching)
        {
            return;
        }

        if (viewModel.IsTerminalShowing)
        {
            FocusTerminalWhenLaidOut();
            return;
        }

        ReleaseKeyboardTo(KeyboardHome);
    }

    private void OnShowingSomethingElse(MainWindowViewModel viewModel)
    {
        // The closed-vault card has its own focus handling.
        if (!viewModel.IsUnlocked)
        {
            return;
        }

        if (viewModel.IsTerminalShowing)
        {
            FocusTerminalWhenLaidOut();
            return;
        }

        ReleaseKeyboardTo(KeyboardHome);
    }

    private void OnSelectedTabChanged(MainWindowViewModel viewModel)
    {
        // A cleared selection moves no focus.
        if (viewModel.SelectedTab is not null && viewModel.IsTerminalShowing)
        {
            FocusTerminalWhenLaidOut();
        }
    }

    /// <summary>
    /// Take the native keyboard focus back from the web page, then give it to
    /// <paramref name="target"/>.
    /// </summary>
    private void ReleaseKeyboardTo(IInputElement target)
    {
        NativeKeyboardFocus.ReturnTo(this);
        target.Focus();
    }
}
