/*
 * Remembers one sealed JSON record per server API base in the local cache. Each row is sealed
 * under the BridgeGrant resource type with its own row Id as context, and Open reverses this,
 * returning null for anything that will not unprotect or parse. The API base exists only inside
 * the sealed bytes. So finding, saving and forgetting all load and open every row, then compare in
 * memory with ordinal comparison. Saving and forgetting also delete any row that no longer opens.
 */
using System.Text.Json;
using CalraVo.Contracts;
using CalraVo.Crypto;
using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

/// <summary>
/// A server this device has signed into. Records are stored sealed on this
/// device.
/// </summary>
public sealed record SpelunkSignInRecord(
    string ApiBase,
    string Token,
    Guid SessionId,
    string Email,
    string DisplayName,
    DateTimeOffset SignedInAtUtc)
{
    /// <summary>
    /// Only Email and ApiBase appear here, so the token and session id never show up in the string
    /// form.
    /// </summary>
    public override string ToString() => Email + " at " + ApiBase;
}

public sealed class SpelunkSignInStore
{
    private readonly IDbContextFactory<ClientCacheContext> contexts;
    private readonly LocalCacheProtector protector;
    private readonly TimeProvider clock;

    public SpelunkSignInStore(
        IDbContextFactory<ClientCacheContext> contexts,
        LocalCacheProtector protector,
        TimeProvider clock)
    {
        this.contexts = contexts;
        this.protector = protector;
        this.clock = clock;
    }

    /// <summary>Every remembered server, ordered by API base; unreadable rows skipped.</summary>
    public async Task<IReadOnlyList<SpelunkSignInRecord>> ListAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        List<SpelunkSignInRow> rows = await context.Set<SpelunkSignInRow>()
            .AsNoTracking()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // Open returns null for unreadable rows and OfType drops them. Ordinal order puts "B"
        // before "a", because the code unit 66 is less than 97.
        return rows.Select(Open).OfType<SpelunkSignInRecord>()
            .OrderBy(record => record.ApiBase, StringComparer.Ordinal)
            .ToList();
    }

    public async Task<SpelunkSignInRecord?> FindAsync(string apiBase, CancellationToken cancellationToken)
    {
        IReadOnlyList<SpelunkSignInRecord> all = await ListAsync(cancellationToken)
            .ConfigureAwait(false);
        // The match is exact, so a difference in case or a trailing slash finds nothing. Each
        // lookup decrypts every row.
        return all.FirstOrDefault(record => string.Equals(
            record.ApiBase, apiBase, StringComparison.Ordinal));
    }

    /// <summary>
    /// One record per server: the new sign-in replaces whatever was
    /// remembered for the same API base.
    /// </summary>
    public async Task SaveAsync(SpelunkSignInRecord record, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(record);
        await using ClientCacheContext context = contexts.CreateDbContext();
        List<SpelunkSignInRow> rows = await context.Set<SpelunkSignInRow>()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // These rows are loaded with tracking so that RemoveRange can mark them. Both the deletes
        // and the insert below are committed in the one SaveChangesAsync call.
        context.RemoveRange(rows.Where(row =>
        {
            SpelunkSignInRecord? existing = Open(row);
            return existing is null || string.Equals(
                existing.ApiBase, record.ApiBase, StringComparison.Ordinal);
        }));

        // Every save gets a fresh time-ordered id. That id is also the Protect context, so Open
        // must pass the same row Id back.
        Guid id = Guid.CreateVersion7();
        // This buffer holds the token in plaintext and is zeroed once Protect has run or failed.
        byte[] bytes = Serialize(record);
        try
        {
            context.Add(new SpelunkSignInRow
            {
                Id = id,
                Sealed = protector.Protect(CryptoSpec.AadResourceType.BridgeGrant, id, bytes),
                UpdatedAtUtc = clock.GetUtcNow(),
            });
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }

        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ForgetAsync(string apiBase, CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        List<SpelunkSignInRow> rows = await context.Set<SpelunkSignInRow>()
            .ToListAsync(cancellationToken).ConfigureAwait(false);
        // The filter matches the one in SaveAsync: rows that no longer open are removed too, even
        // when apiBase matches none of them.
        context.RemoveRange(rows.Where(row =>
        {
            SpelunkSignInRecord? existing = Open(row);
            return existing is null || string.Equals(
                existing.ApiBase, apiBase, StringComparison.Ordinal);
        }));
        await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ForgetAllAsync(CancellationToken cancellationToken)
    {
        await using ClientCacheContext context = contexts.CreateDbContext();
        // All rows are deleted directly in the database, with no decryption and no SaveChanges.
        await context.Set<SpelunkSignInRow>()
            .ExecuteDeleteAsync(cancellationToken).ConfigureAwait(false);
    }

    private SpelunkSignInRecord? Open(SpelunkSignInRow row)
    {
        byte[]? bytes = protector.TryUnprotect(
            CryptoSpec.AadResourceType.BridgeGrant, row.Id, row.Sealed);
        if (bytes is null)
        {
            return null;
        }
        try
        {
            // Deserialize can also return null. The decrypted bytes are zeroed either way.
            return Deserialize(bytes);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// The short property names must stay in step with Deserialize. The Guid and DateTimeOffset
    /// overloads write standard text forms that GetGuid and GetDateTimeOffset read back.
    /// </summary>
    private static byte[] Serialize(SpelunkSignInRecord record)
    {
        using MemoryStream stream = new();
        // The inner using disposes the writer, which flushes it before ToArray. Without it the
        // stream could hold an incomplete document.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("api", record.ApiBase);
            writer.WriteString("token", record.Token);
            writer.WriteString("session", record.SessionId);
            writer.WriteString("email", record.Email);
            writer.WriteString("name", record.DisplayName);
            writer.WriteString("at", record.SignedInAtUtc);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }

    /// <summary>
    /// A missing property raises KeyNotFoundException, a wrong value kind raises
    /// InvalidOperationException, a malformed GUID or date raises FormatException, and bad JSON
    /// raises JsonException. Each of these turns into null, so the row is treated as unreadable.
    /// </summary>
    private static SpelunkSignInRecord? Deserialize(byte[] bytes)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(bytes);
            JsonElement root = document.RootElement;
            return new SpelunkSignInRecord(
                root.GetProperty("api").GetString()!,
                root.GetProperty("token").GetString()!,
                root.GetProperty("session").GetGuid(),
                root.GetProperty("email").GetString()!,
                root.GetProperty("name").GetString()!,
                root.GetProperty("at").GetDateTimeOffset());
        }
        catch (Exception exception) when (
            exception is JsonException or KeyNotFoundException
                or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
