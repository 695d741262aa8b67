using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalraVo.Client.Storage;

namespace CalraVo.Client.Session;

/// <summary>
/// Which vaults one operator chooses to show and hide, kept in the local vault store.
/// </summary>
/// <remarks>
/// The hidden set is read once when loaded. A change is written to the store first and only
/// then recorded in memory, so a failed write leaves the in-memory copy unchanged.
/// </remarks>
public sealed class VaultVisibility
{
    private readonly VaultStore store;
    private readonly HashSet<Guid> hidden;

    private VaultVisibility(VaultStore store, IEnumerable<Guid> hidden)
    {
        this.store = store;
        // A private set makes duplicate ids in the loaded list collapse to one entry, and later
        // edits to that list cannot reach this register.
        HashSet<Guid> copy = [];
        foreach (Guid vault in hidden)
        {
            copy.Add(vault);
        }

        this.hidden = copy;
    }

    /// <summary>Loads the register for one signed-in vault session.</summary>
    /// <param name="session">The live session.</param>
    /// <param name="cancellationToken">A token observed while reading.</param>
    /// <exception cref="System.ArgumentNullException">
    /// Thrown when <paramref name="session"/> is <see langword="null"/>.
    /// </exception>
    public static async Task<VaultVisibility> LoadAsync(
        VaultSession session,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);

        VaultStore vaults = session.Vault;
        // An empty list means every vault starts shown.
        IReadOnlyList<Guid> hidden = await vaults.ListHiddenAsync(cancellationToken)
            .ConfigureAwait(false);
        return new VaultVisibility(vaults, hidden);
    }

    /// <summary>Reports whether a vault is hidden, by its identifier.</summary>
    public bool IsHidden(Guid vaultId) => hidden.Contains(vaultId);

    /// <summary>Reports whether a vault is shown, by its identifier.</summary>
    public bool IsShown(Guid vaultId) => !hidden.Contains(vaultId);

    /// <summary>Records one vault's visibility in memory and on disk.</summary>
    /// <param name="vaultId">The vault to change.</param>
    /// <param name="value">Whether the vault is hidden.</param>
    /// <param name="cancellationToken">A token observed before persisting.</param>
    public async Task SetHiddenAsync(Guid vaultId, bool value, CancellationToken cancellationToken)
    {
        await store.SetHiddenAsync(vaultId, value, cancellationToken).ConfigureAwait(false);
        // Add and Remove leave the set as it is when it already agrees, so repeating a call with
        // the same value changes nothing in memory.
        if (value)
        {
            hidden.Add(vaultId);
        }
        else
        {
            hidden.Remove(vaultId);
        }
    }
}
