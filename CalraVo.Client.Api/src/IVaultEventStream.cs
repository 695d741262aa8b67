using System.Diagnostics.CodeAnalysis;
using CalraVo.Contracts;

namespace CalraVo.Client.Api;

/// <summary>
/// The server's advisory change notices. A notice only says "pull now"; missing one is harmless.
/// </summary>
public interface IVaultEventStream : IDisposable
{
    bool IsConnected { get; }

    /// <summary>Waits for the next notice.</summary>
    ValueTask<VaultEvent> ReadAsync(CancellationToken cancellationToken);

    /// <summary>Takes a notice already queued, without waiting.</summary>
    bool TryRead([MaybeNullWhen(false)] out VaultEvent notice);
}
