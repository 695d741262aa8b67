/*
 * Keeps a single refresh token for the local cache, sealed by the protector under the
 * RememberedSignIn resource type with this store's userId as context. SaveAsync updates the one
 * row or creates it, ReadAsync opens it, and ForgetAsync deletes it. Each call creates and
 * disposes its own context, so nothing is shared between calls except the database.
 */
using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

public sealed class RememberedSignInStore
{
    private readonly IDbContextFactory<ClientCacheContext> contexts;
    private readonly LocalCacheProtector protector;
    private readonly Guid userId;
    private readonly TimeProvider clock;

    public RememberedSignInStore(
        IDbContextFactory<ClientCacheContext> contexts,
        LocalCacheProtector protector,
        Guid userId,
        TimeProvider clock)
    {
        this.contexts = contexts;
        this.protector = protector;
        this.userId = userId;
        this.clock = clock;
    }

    /// <summary>
    /// Records the refresh token, replacing any token remembered before.
    /// </summary>
    public async Task SaveAsync(string refreshToken, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(refreshToken);

        await using ClientCacheContext context = contexts.CreateDbContext();
        // SingleOrDefaultAsync throws if the table holds more than one row, so every write must
        // keep at most one. The row is tracked so that the property changes below are saved.
        RememberedSignInRow? row = await context.Set<RememberedSignInRow>()
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            row = new RememberedSignInRow();
            context.Add(row);
        }

        // The plaintext buffer is zeroed in the finally block even if Protect throws; the token
        // string itself cannot be wiped.
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(refreshToken);
        try
        {
            row.SealedRefreshToken = protector.Protect(
                CalraVo.Crypto.CryptoSpec.AadResourceType.RememberedSignIn,
                userId,
                bytes);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }

        // The injected clock supplies the timestamp.
        row.UpdatedAtUtc = clock.GetUtcNow();
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<string?> ReadAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        RememberedSignInRow? row = await context.Set<RememberedSignInRow>()
            .AsNoTracking()
            .SingleOrDefaultAsync(cancellationToken).ConfigureAwait(false);
        if (row is null)
        {
            return null;
        }

        byte[]? bytes = protector.TryUnprotect(
            CalraVo.Crypto.CryptoSpec.AadResourceType.RememberedSignIn,
            userId,
            row.SealedRefreshToken);
        // This returns null both when no row exists and when the sealed value will not open, so a
        // caller cannot tell these cases apart.
        return bytes is null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Removes the remembered refresh token.
    /// </summary>
    public async Task ForgetAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        // ExecuteDeleteAsync runs in the database without loading rows or calling SaveChanges, and
        // removes every row in the set.
        await context.Set<RememberedSignInRow>()
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }
}
