using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using CalraVo.Client.App.Platform;
using Key = Avalonia.Input.Key;

namespace CalraVo.Client.App.Views;

/// <summary>
/// Asks for the PIN that locks the device key to the TPM.
///
/// A PIN is a few digits long. That is safe only because the TPM counts the
/// failures, rather than anything living on disk doing it for us.
/// </summary>
public sealed partial class DevicePinWindow : Window
{
    private const int ShortestPin = 4;

    private TaskCompletionSource<string?>? answer;

    /// PIN is the PIN the user typed, or null when they cancelled.
    public static ValueTask<string?> AskAsync(
        Func<Window?> owner, DevicePinPurpose purpose, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(owner, nameof(owner));
        return new(Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var parent = owner();
            // With no window to own the dialog, the request counts as cancelled.
            if (parent is null) return null;

            var dialog = new DevicePinWindow();
            dialog.Prepare(purpose);
            // Closing on cancellation runs the Closed handler, which completes the answer with
            // null, so a cancelled token yields no PIN rather than a hang.
            using var cancelled = cancellationToken.Register(() => Dispatcher.UIThread.Post(dialog.Close));
            return await dialog.ShowFor(parent).ConfigureAwait(true);
        }));
    }

    private void Prepare(DevicePinPurpose purpose)
    {
        var setting = purpose == DevicePinPurpose.Choosing;

        Heading.Text = setting ? "Choose a PIN for this computer" : "Enter your CalraVo PIN";
        Explanation.Text = setting
            ? "Your device key is sealed into this computer's TPM. The PIN is checked by " +
              "the TPM itself, which stops answering after a few wrong tries — so a short " +
              "one is enough, and it only ever works on this computer."
            : "This unlocks the key sealed into this computer's TPM. Cancel to use your " +
              "passphrase instead.";

        // Whether Confirm is shown is the only record of the purpose; Submit reads it to tell
        // choosing from unlocking.
        Confirm.IsVisible = setting;
        Accept.Content = setting ? "SET PIN" : "UNLOCK";
    }

    private async Task<string?> ShowFor(Window parent)
    {
        // Continuations run asynchronously so the awaiting code does not resume inside Close or
        // the key handler.
        answer = new TaskCompletionSource<string?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // Covers the title-bar close and the token's Close, which never pass through Complete;
        // TrySetResult lets this lose quietly when Complete already set the PIN.
        Closed += (_, _) => answer.TrySetResult(null);

        await ShowDialog(parent).ConfigureAwait(true);
        // ShowDialog finishes on close, by which time Closed or Complete has always set the
        // answer, so this await does not block.
        return await answer.Task.ConfigureAwait(true);
    }

    private void OnKeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { Submit(); e.Handled = true; }
        else if (e.Key == Key.Escape) { Complete(null); e.Handled = true; }
    }

    private void OnAccept(object? sender, RoutedEventArgs e) => Submit();

    private void OnCancel(object? sender, RoutedEventArgs e) => Complete(null);

    private void Submit()
    {
        var pin = Pin.Text ?? string.Empty;

        if (!Confirm.IsVisible)
        {
            // Unlocking: the TPM is the one that decides whether this is right,
            // so there is nothing useful to check about it here.
            if (pin.Length > 0) Complete(pin);
            return;
        }

        if (pin.Length < ShortestPin)
        {
            Show($"A PIN needs at least {ShortestPin} characters.");
            return;
        }
        // Ordinal, so two PINs match only when every character is the same.
        if (!string.Equals(pin, Confirm.Text ?? string.Empty, StringComparison.Ordinal))
        {
            Show("Those two do not match.");
            return;
        }
        Complete(pin);
    }

    private void Show(string problem)
    {
        Problem.Text = problem;
        Problem.IsVisible = true;
    }

    private void Complete(string? pin)
    {
        answer?.TrySetResult(pin);
        Close();
    }
}
