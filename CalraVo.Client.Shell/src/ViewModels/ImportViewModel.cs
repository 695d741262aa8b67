/*
 * Scans the SSH config file through the locator into tickable rows, then hands the ticked rows to
 * the vault as import requests. ScanAsync comes first: it clears and refills Rows, Warnings and
 * KeyReport, and marks each row against the vault's current hosts. ImportAsync builds one request
 * per ticked row, reading a key file only when ImportsKeys is on and the row names one, then
 * rebuilds every row against the vault as it stands afterwards. Most displayed properties are
 * computed from the collections, so each change ends with RaiseListState to make the view re-read
 * them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraVo.Client.Import;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// Import an OpenSSH configuration file as hosts.
/// </summary>
internal sealed partial class ImportViewModel : ObservableObject
{
    private readonly VaultViewModel vault;
    private readonly SshConfigLocator locator;
    /// <summary>
    /// Optional; Cancel does nothing when it is null.
    /// </summary>
    private readonly Action? onCancel;

    public ImportViewModel(VaultViewModel vault, SshConfigLocator locator, Action? onCancel = null)
    {
        this.vault = vault;
        this.locator = locator;
        this.onCancel = onCancel;
    }

    internal ObservableCollection<ImportRowViewModel> Rows { get; } = [];

    internal ObservableCollection<string> Warnings { get; } = [];

    internal string ConfigPath => locator.ConfigPath;

    [ObservableProperty]
    public partial string Status { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool HasScanned { get; set; }

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    internal ObservableCollection<string> KeyReport { get; } = [];

    /// <summary>
    /// Off until the user opts in. Nothing ever reads a key because a host names it.
    /// </summary>
    [ObservableProperty]
    public partial bool ImportsKeys { get; set; }

    /// <summary>
    /// These computed properties raise no change notice of their own and reach the view only
    /// through RaiseListState.
    /// </summary>
    internal bool HasRows => Rows.Count > 0;

    internal bool HasWarnings => Warnings.Count > 0;

    internal bool HasKeyReport => KeyReport.Count > 0;

    internal bool HasKeyFiles => Rows.Any(row => row.HasKeyFile);

    internal int SelectedCount => Rows.Count(row => row.IsSelected);

    internal string ImportLabel =>
        SelectedCount == 1 ? "IMPORT 1 HOST" : $"IMPORT {SelectedCount} HOSTS";

    /// <summary>
    /// False for an empty list, so a scan that found no hosts does not show as all ticked.
    /// </summary>
    internal bool AllTicked => Rows.Count > 0 && SelectedCount == Rows.Count;

    internal string HeaderStatus => HasScanned
        ? $"{ConfigPath} · scanned"
        : $"{ConfigPath} · not scanned yet";

    internal string KeyMaterialIntro
    {
        get
        {
            var withKeys = Rows.Count(row => row.HasKeyFile);
            // GetDirectoryName returns null for a root path, and then the full config path is
            // shown instead.
            var folder = Path.GetDirectoryName(ConfigPath) ?? ConfigPath;
            // With withKeys at 1 this reads "1 host names a key file", with 3 it reads "3 hosts
            // name a key file".
            return $"The scan found {withKeys} {(withKeys == 1 ? "host names" : "hosts name")} a key file in {folder}. " +
                   "This is the only control in CalraVo that opens key material from a directory you did not point at " +
                   "file by file — nothing is read until Import is pressed.";
        }
    }

    internal string VaultName => vault.VaultName;

    /// <summary>
    /// Rows are not observed here, so whatever changes a row's tick must call this for counts and
    /// labels to update.
    /// </summary>
    internal void NoteSelectionChanged() => RaiseListState();

    [RelayCommand]
    private async Task ScanAsync(CancellationToken cancellationToken)
    {
        // Earlier results are dropped before the existence check, so a missing file leaves an
        // empty list rather than stale rows.
        Rows.Clear();
        Warnings.Clear();
        KeyReport.Clear();
        HasScanned = false;

        if (!locator.Exists)
        {
            Status = "There is no " + locator.ConfigPath + " on this machine.";
            RaiseListState();
            return;
        }

        IsBusy = true;
        try
        {
            var imported = await locator.ReadAsync(cancellationToken).ConfigureAwait(true);
            foreach (var host in imported.Hosts)
            {
                // Each row takes ImportsKeys as it is at scan time; later switches reach the rows
                // through OnImportsKeysChanged.
                Rows.Add(new ImportRowViewModel(host, IsAlreadyPresent(host), ImportsKeys));
            }

            foreach (var warning in imported.Warnings)
            {
                Warnings.Add(warning);
            }

            HasScanned = true;
            Status = Rows.Count == 0
                ? "Nothing in that file could be imported as a host."
                : "Found " + Rows.Count + " host(s). Nothing is stored until you press the button below.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Status = "Could not read " + locator.ConfigPath + ": " + ex.Message;
        }
        finally
        {
            IsBusy = false;
            RaiseListState();
        }
    }

    [RelayCommand]
    private async Task ImportAsync(CancellationToken cancellationToken)
    {
        var chosen = Rows.Where(row => row.IsSelected).ToList();
        // This return comes before IsBusy and RaiseListState, so only Status changes.
        if (chosen.Count == 0)
        {
            Status = "Nothing is ticked.";
            return;
        }

        IsBusy = true;
        try
        {
            KeyReport.Clear();
            // Key files are read here while requests are built, so a failed key read is already in
            // KeyReport even if the vault import then throws.
            var requests = chosen.Select(BuildRequest).ToList();
            var outcome = await vault.ImportHostsAsync(requests, cancellationToken: cancellationToken).ConfigureAwait(true);

            // Every row is checked again against the vault's hosts as they are now.
            foreach (var row in Rows.ToList())
            {
                // Each item is replaced rather than edited so the collection raises a Replace and
                // the view shows the new already-present flag; the loop walks a copy because
                // assigning into Rows while enumerating it would throw.
                Rows[Rows.IndexOf(row)] = new ImportRowViewModel(row.Host, IsAlreadyPresent(row.Host), ImportsKeys);
            }

            Status = Describe(outcome);
        }
        finally
        {
            IsBusy = false;
            RaiseListState();
        }
    }

    private static string Describe(ImportOutcome outcome)
    {
        // For example Hosts 3 and Keys 2 give "Imported 3 host(s). They are on the Hosts screen. 2
        // private keys came with them, …" followed directly by the Caveats text.
        var keys = outcome.Keys switch
        {
            0 => string.Empty,
            1 => " 1 private key came with them, and every host that named it is bound to it.",
            _ => $" {outcome.Keys} private keys came with them, and every host that named one is bound to it.",
        };

        return $"Imported {outcome.Hosts} host(s). They are on the Hosts screen.{keys}{outcome.Caveats}";
    }

    private ImportedHostRequest BuildRequest(ImportRowViewModel row)
    {
        var host = row.Host.ToSecret();
        // Without the opt-in or a named key file the host goes through with no key and nothing on
        // disk is opened.
        if (!ImportsKeys || !row.HasKeyFile)
        {
            return new ImportedHostRequest(host, null);
        }

        var identity = locator.ReadIdentity(row.KeyPath);
        // An unreadable key does not stop the host: it is still imported without a key, and the
        // reason goes into KeyReport.
        if (!identity.WasRead)
        {
            KeyReport.Add(row.Alias + ": " + identity.Path + " was not imported — " + identity.Failure + ".");
            return new ImportedHostRequest(host, null);
        }

        var secret = new CalraVo.Client.Domain.SshKeySecret
        {
            Label = Path.GetFileName(identity.Path),
            PrivateKeyPem = identity.PrivateKeyPem!,
            PublicKey = identity.PublicKey,
            Notes = $"Imported from {identity.Path} with {locator.ConfigPath}.",
        };

        KeyReport.Add(identity.IsEncrypted
            ? row.Alias + ": " + identity.Path + " was imported and is protected by a passphrase. Nothing on disk says what it is, so add it to the key on the keychain screen or the host will not connect."
            : row.Alias + ": " + identity.Path + " was imported.");

        return new ImportedHostRequest(host, secret, identity.Path);
    }

    [RelayCommand]
    private void ToggleAll()
    {
        // When every row is ticked this unticks all; otherwise, with say 2 of 5 ticked, it ticks
        // all 5. With no rows nothing changes.
        var ticking = SelectedCount < Rows.Count;
        foreach (var row in Rows)
        {
            row.IsSelected = ticking;
        }

        RaiseListState();
    }

    [RelayCommand]
    private void Cancel() => onCancel?.Invoke();

    partial void OnHasScannedChanged(bool value) => OnPropertyChanged(nameof(HeaderStatus));

    /// <summary>
    /// Rows without a key file are always set false, whatever the switch says.
    /// </summary>
    partial void OnImportsKeysChanged(bool value)
    {
        foreach (var row in Rows)
        {
            row.ImportsItsKey = value && row.HasKeyFile;
        }
    }

    /// <summary>
    /// A host counts as already present when hostname and username match ignoring case and the port
    /// matches exactly; on the vault side port and username come from the resolved values.
    /// </summary>
    private bool IsAlreadyPresent(ImportedHost host) => vault.Hosts.Any(existing =>
        string.Equals(existing.Host.Hostname, host.Hostname, StringComparison.OrdinalIgnoreCase) &&
        existing.Resolved.Port.Value == host.Port &&
        string.Equals(existing.Resolved.Username.Value, host.Username, StringComparison.OrdinalIgnoreCase));

    private void RaiseListState()
    {
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(HasKeyFiles));
        OnPropertyChanged(nameof(HasKeyReport));
        OnPropertyChanged(nameof(SelectedCount));
        OnPropertyChanged(nameof(ImportLabel));
        OnPropertyChanged(nameof(AllTicked));
        OnPropertyChanged(nameof(KeyMaterialIntro));
        OnPropertyChanged(nameof(SelectionSummary));
    }

    internal string SelectionSummary =>
        $"{SelectedCount} of {Rows.Count} {(Rows.Count == 1 ? "entry" : "entries")} selected · saving to {VaultName}";
}
