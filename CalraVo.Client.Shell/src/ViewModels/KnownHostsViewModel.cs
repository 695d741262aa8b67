/*
 * Lists the approved host keys of every switched-on vault, narrowed by a free-text filter, and
 * lets the user forget one or copy its fingerprint. Each KnownHostRowViewModel wraps one stored
 * pin with its vault's id and name and whether some host dials it. The screen subscribes to the
 * vault's pin collection when built and rebuilds VisiblePins whenever that collection or Filter
 * changes; Detach drops the subscription. Its selection is written through to
 * vault.SelectedKnownHost, and the forget and copy commands run on the vault with no parameter.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CalraVo.Client.Sync;
using CalraVo.Client.Domain;

namespace CalraVo.Client.Shell.ViewModels;

/// <summary>
/// A host key approved in a vault.
/// </summary>
internal sealed class KnownHostRowViewModel
{
    public KnownHostRowViewModel(VaultItem<KnownHostSecret> pin, bool isDialledByAHost, Guid vaultId, string vaultName)
    {
        this.pin = pin;
        this.vaultId = vaultId;
        this.vaultName = vaultName;
        IsDialledByAHost = isDialledByAHost;
    }

    private readonly VaultItem<KnownHostSecret> pin;
    private readonly Guid vaultId;
    private readonly string vaultName;

    /// <summary>The vault this entry is kept in.</summary>
    internal Guid VaultId => vaultId;
    internal string VaultName => vaultName;

    /// Its stable id in that vault.
    internal Guid EntityId => pin.EntityId;

    internal KnownHostSecret Pin => pin.Secret;

    internal string Host => pin.Secret.Host;
    internal int Port => pin.Secret.Port;
    internal string Algorithm => pin.Secret.Algorithm;
    internal string Label => pin.Secret.Label;
    internal string Fingerprint => pin.Secret.Fingerprint;

    /// <summary>
    /// Whether any host dials this host and port.
    /// </summary>
    internal bool IsDialledByAHost { get; }

    internal bool HasUnsyncedChanges => pin.HasUnsyncedChanges;

    /// <summary>
    /// A pin that no host dials shows "no host uses this" in place of its blocked, read-only or
    /// unsynced badge.
    /// </summary>
    internal string Badge => IsDialledByAHost ? ItemBadge.For(pin.IsBlocked, pin.IsReadOnly, pin.HasUnsyncedChanges) : "no host uses this";

    /// <summary>
    /// When the fingerprint was written into the vault. The bytes themselves carry no such
    /// a time: they are a digest.
    /// </summary>
    internal string Approved
    {
        get
        {
            // The time comes from the entity id; when Uuid7Timestamp.Of yields nothing a dash is
            // shown. The date is day, short month name and year in the current culture.
            return Uuid7Timestamp.Of(EntityId) is { } at ? at.ToLocalTime().ToString("d MMM yyyy", CultureInfo.CurrentCulture) : "—";
        }
    }
}

/// <summary>
/// The known_hosts screen.
/// </summary>
internal sealed partial class KnownHostsViewModel : ObservableObject
{
    private readonly VaultViewModel vault;
    private readonly Action? onBack;

    internal KnownHostsViewModel(VaultViewModel vault, Action? onBack = null)
    {
        this.vault = vault;
        this.onBack = onBack;
        // While this handler is attached the vault holds a reference to this view model; Detach
        // removes it.
        vault.KnownHostPins.CollectionChanged += OnPinsChanged;
        Rebuild();
    }

    internal ObservableCollection<KnownHostRowViewModel> VisiblePins { get; } = [];

    /// Plain filtering, applied on top of the per-vault exclusion.
    [ObservableProperty]
    public partial string Filter { get; set; } = string.Empty;

    [ObservableProperty]
    public partial KnownHostRowViewModel? Selected { get; set; }

    /// <summary>
    /// Each read walks vault.KnownHostPins afresh, so HasPins, Count and Summary follow the current
    /// pins and which vaults are shown.
    /// </summary>
    private IEnumerable<KnownHostRowViewModel> Shown => vault.KnownHostPins.Where(pin => vault.IsVaultShown(pin.VaultId));

    internal bool HasPins => Shown.Any();

    internal int Count => Shown.Count();

    internal bool HasVisiblePins => VisiblePins.Count > 0;

    internal bool HasSelection => Selected is not null;

    internal string Summary
    {
        get
        {
            var total = Shown.Count();
            if (total == 0)
            {
                return string.Empty;
            }

            // For example 3 pins of which 1 is not dialled give "3 approved host keys · 1 that no
            // host dials".
            var unused = Shown.Count(pin => !pin.IsDialledByAHost);
            var plural = total == 1 ? "1 approved host key" : $"{total} approved host keys";
            return unused == 0 ? plural : $"{plural} · {unused} that no host dials";
        }
    }

    internal string EmptyMessage
    {
        get
        {
            // Pins exist in shown vaults, so it is the filter that leaves the list empty.
            if (HasPins)
            {
                return "No approved host key matches that.";
            }

            // A nonzero count here means pins exist but all sit in switched-off vaults.
            return vault.KnownHostPins.Count > 0
                ? "Every approved host key here is in a vault you have switched off. Press the ⌄ beside Vaults in the tab strip to switch one back on."
                : "Nothing approved yet. The first time you connect to a host, its fingerprint is shown for you to check — approving it puts it here.";
        }
    }

    [RelayCommand]
    private async Task ForgetSelectedAsync()
    {
        if (Selected is null)
        {
            return;
        }

        // The command gets no parameter; this screen's selection reaches the vault only through
        // SelectedKnownHost, set in OnSelectedChanged.
        await vault.ForgetPinCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task CopyFingerprintAsync()
    {
        if (Selected is null)
        {
            return;
        }

        await vault.CopyPinFingerprintCommand.ExecuteAsync(null).ConfigureAwait(true);
    }

    [RelayCommand]
    private void Back() => onBack?.Invoke();

    /// <summary>
    /// Pairs with the subscription in the constructor; until it is called, every change to the
    /// vault's pins rebuilds this screen.
    /// </summary>
    internal void Detach() => vault.KnownHostPins.CollectionChanged -= OnPinsChanged;

    partial void OnFilterChanged(string value) => Rebuild();

    partial void OnSelectedChanged(KnownHostRowViewModel? value)
    {
        vault.SelectedKnownHost = value;
        OnPropertyChanged(nameof(HasSelection));
    }

    private void OnPinsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // The id is kept because the rows are rebuilt: restoring by EntityId finds the same pin in
        // the new list, and if the filter or a vault switch hid it, Selected becomes null, which
        // also clears vault.SelectedKnownHost.
        var selectedId = Selected?.EntityId;

        VisiblePins.Clear();
        foreach (var pin in Shown.Where(Matches))
        {
            VisiblePins.Add(pin);
        }

        Selected = VisiblePins.FirstOrDefault(pin => pin.EntityId == selectedId);

        OnPropertyChanged(nameof(HasPins));
        OnPropertyChanged(nameof(Count));
        OnPropertyChanged(nameof(HasVisiblePins));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    private bool Matches(KnownHostRowViewModel pin)
    {
        // A blank or whitespace-only filter keeps every pin from a shown vault.
        if (string.IsNullOrWhiteSpace(Filter))
        {
            return true;
        }

        var query = Filter.Trim();
        // Label is not searched. The port is searched as text, so "22" matches port 22 and 2222 as
        // well as any host or fingerprint containing 22.
        return Contains(pin.Host, query) || Contains(pin.Algorithm, query) || Contains(pin.Fingerprint, query) ||
               Contains(pin.Port.ToString(CultureInfo.InvariantCulture), query);
    }

    /// <summary>
    /// Matching uses the current culture and ignores case.
    /// </summary>
    private static bool Contains(string haystack, string needle) =>
        haystack.Contains(needle, StringComparison.CurrentCultureIgnoreCase);
}
