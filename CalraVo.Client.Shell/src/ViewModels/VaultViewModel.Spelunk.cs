using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Domain;
using CalraVo.Client.Session;
using CalraVo.Client.Ssh;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>A host reached through Spelunk: its route in the host editor, the account sign-in, and the tunnel a connection rides.</summary>
internal sealed partial class VaultViewModel : ObservableObject, IAsyncDisposable
{
    private void FillSpelunkEditor(SpelunkRoute? route)
    {
        EditorThroughSpelunk = route is not null;
        EditorSpelunkApi = route?.ApiBase;
        EditorSpelunkServerId = route?.ServerId.ToString("D");
        EditorSpelunkSignIn = route?.SignInThroughSpelunk ?? false;
        SpelunkSignInFormApi = route?.ApiBase;
        SpelunkSignInFormNote = null;
    }

    /// <summary>The route the editor describes, or none; <see cref="HostSecret.TryValidate"/> refuses a bad address or server.</summary>
    private SpelunkRoute? BuildSpelunkRoute(SpelunkRoute? existing) => !EditorThroughSpelunk ? null : new SpelunkRoute
    {
        ApiBase = SpelunkRoute.TryNormalizeApiBase(EditorSpelunkApi, out var api, out _) ? api : EditorSpelunkApi ?? string.Empty,
        ServerId = Guid.TryParse(EditorSpelunkServerId?.Trim(), out var serverId) ? serverId : Guid.Empty,
        SignInThroughSpelunk = EditorSpelunkSignIn,
        SignedInDeviceId = existing?.SignedInDeviceId,
    };

    partial void OnEditorThroughSpelunkChanged(bool value) => _ = ShowEditorSpelunkSignInAsync(CancellationToken.None);

    partial void OnEditorSpelunkApiChanged(string? value) => _ = ShowEditorSpelunkSignInAsync(CancellationToken.None);

    /// <summary>Tells the editor whether this device holds an account sign-in at the route's Spelunk.</summary>
    private async Task ShowEditorSpelunkSignInAsync(CancellationToken cancellationToken)
    {
        var held = EditorThroughSpelunk && SpelunkRoute.TryNormalizeApiBase(EditorSpelunkApi, out var api, out _)
            ? await session.SpelunkSignIns.FindAsync(api, cancellationToken).ConfigureAwait(true)
            : null;
        EditorSpelunkNeedsSignIn = EditorThroughSpelunk && held is null;
        EditorSpelunkSignInNote = held is not null ? $"Signed in as {held}."
            : EditorThroughSpelunk ? "This device is not signed in to that Spelunk yet." : null;
    }

    /// <summary>Signs this device in to a Spelunk (the form's address, else the editor's) in the browser.</summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task SignInToSpelunkAsync(CancellationToken cancellationToken)
    {
        IsSigningInToSpelunk = true;
        SpelunkSignInFormNote = "Finish signing in to Spelunk in your browser…";
        try
        {
            var record = await spelunkAccounts.SignInAsync(
                SpelunkSignInFormApi is { Length: > 0 } typed ? typed : EditorSpelunkApi ?? string.Empty, cancellationToken).ConfigureAwait(true);
            SpelunkSignInFormNote = $"Signed in as {record}.";
        }
        catch (OperationCanceledException)
        {
            SpelunkSignInFormNote = "Signing in was cancelled.";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            SpelunkSignInFormNote = exception.Message;
        }
        finally
        {
            IsSigningInToSpelunk = false;
        }

        await ShowEditorSpelunkSignInAsync(CancellationToken.None).ConfigureAwait(true);
    }

    /// <summary>
    /// The request carried through a Spelunk tunnel, with this device's account sign-in there (asked for in the browser
    /// when there is none). A route that signs in through Spelunk brings a fresh key Spelunk lets in, and the account it names.
    /// </summary>
    private async Task<SshConnectionRequest> ThroughSpelunkAsync(SpelunkRoute route, SshConnectionRequest request)
    {
        var account = await session.SpelunkSignIns.FindAsync(route.ApiBase, CancellationToken.None).ConfigureAwait(true)
            ?? await spelunkAccounts.SignInAsync(route.ApiBase, CancellationToken.None).ConfigureAwait(true);
        var key = route.SignInThroughSpelunk ? SpelunkSignIn.Create() : null;
        var tunnel = await spelunkTunnel.OpenAsync(route.ApiBase, route.ServerId, account.Token, request.Port, key, CancellationToken.None).ConfigureAwait(true);
        return key is null
            ? request with { Proxy = tunnel.Proxy }
            : request with { Username = tunnel.User ?? SpelunkSignIn.DefaultUser, Credential = key.Credential, Proxy = tunnel.Proxy };
    }
}
