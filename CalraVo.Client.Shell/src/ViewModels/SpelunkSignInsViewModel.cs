/*
 * Lists the session's Spelunk sign-ins, each with a count of the hosts whose Spelunk route uses
 * its API base. Signing in goes through the accounts service under a CancellationTokenSource of
 * its own, kept in a field so that Cancel can stop a browser sign-in that is still waiting.
 * IsSigningIn disables the sign-in command until that attempt ends.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Session;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>The Security page's Spelunk sign-ins: sign in to a Spelunk API with the browser, list and sign out.</summary>
internal sealed partial class SpelunkSignInsViewModel(
    VaultSession session,
    ISpelunkAccounts accounts,
    Func<IEnumerable<HostRowViewModel>> hosts) : ObservableObject
{
    private CancellationTokenSource? signingIn;

    internal ObservableCollection<SpelunkSignInRowViewModel> SignIns { get; } = [];

    [ObservableProperty]
    private string apiAddress = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool isSigningIn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatus))]
    private string? status;

    internal bool HasStatus => Status is { Length: > 0 };

    internal async Task ReloadAsync(CancellationToken cancellationToken)
    {
        var records = await session.SpelunkSignIns.ListAsync(cancellationToken);
        SignIns.Clear();
        foreach (var record in records)
        {
            // The hosts delegate is called again for every record; matching API bases ignores
            // case, and hosts with no Spelunk route are not counted.
            var hostsUsingIt = hosts().Count(host => host.Host.Spelunk is { } route
                && string.Equals(route.ApiBase, record.ApiBase, StringComparison.OrdinalIgnoreCase));
            SignIns.Add(new SpelunkSignInRowViewModel(record, hostsUsingIt));
        }
    }

    [RelayCommand(CanExecute = nameof(IsNotSigningIn))]
    private async Task SignInAsync()
    {
        // A fresh source for each attempt; Cancel reaches it through the field, and the finally
        // block disposes it and clears the field.
        signingIn = new CancellationTokenSource();
        IsSigningIn = true;
        Status = "Finish signing in to Spelunk in your browser…";
        try
        {
            var record = await accounts.SignInAsync(ApiAddress.Trim(), signingIn.Token);
            Status = "Signed in as " + record + ".";
            ApiAddress = string.Empty;
            // Reloads with no token, because the sign-in token is disposed as soon as this method
            // ends.
            await ReloadAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            Status = "Signing in was cancelled.";
        }
        catch (Exception exception)
        {
            Status = exception.Message;
        }
        finally
        {
            IsSigningIn = false;
            signingIn.Dispose();
            signingIn = null;
        }
    }

    private bool IsNotSigningIn => !IsSigningIn;

    [RelayCommand]
    private void Cancel() => signingIn?.Cancel();

    [RelayCommand]
    private async Task SignOutAsync(SpelunkSignInRowViewModel? row, CancellationToken cancellationToken)
    {
        if (row is null)
        {
            return;
        }

        try
        {
            await accounts.SignOutAsync(row.Record, cancellationToken);
            Status = "Signed out of " + row.ApiBase + ".";
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            Status = exception.Message;
        }

        // The list is reloaded after a failed sign-out too, but a cancellation escapes before
        // reaching here.
        await ReloadAsync(cancellationToken);
    }
}
