/*
 * Migrates a cache file in a temporary folder and checks that no migrations are pending and the
 * expected number were applied. It then round-trips unlock material through UnlockStore and
 * migrates a second time. The folder is deleted in finally even when an assertion fails.
 */
using CalraVo.Client.Storage;
using CalraVo.Contracts;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CalraVo.Tests.Storage;

public sealed class ClientCacheTests
{
    [Fact]
    public async Task MigrateCreatesTheCacheFileAndItsSchema()
    {
        string folder = Directory.CreateTempSubdirectory("calravo-cache-").FullName;
        string path = Path.Combine(folder, "cache.db");
        CancellationToken ct = TestContext.Current.CancellationToken;
        try
        {
            // The factory is disposed at the end of this block, before the folder is deleted.
            using (ClientCacheFactory caches = ClientCacheFactory.ForFile(path))
            {
                await caches.MigrateAsync(ct);

                Assert.True(File.Exists(path));
                await using (ClientCacheContext context = caches.CreateDbContext())
                {
                    Assert.Empty(await context.Database.GetPendingMigrationsAsync(ct));
                    // This count has to change whenever a migration is added.
                    Assert.Equal(8, (await context.Database.GetAppliedMigrationsAsync(ct)).Count());
                }

                UnlockStore unlock = new(caches, TimeProvider.System);
                Guid userId = Guid.NewGuid();
                // The URL, issuer, key bytes and KDF values are placeholders. The test reads back
                // only the user id and email.
                await unlock.SaveAsync(new StoredUnlockMaterial(
                    "http://127.0.0.1:1", userId, "issuer", "subject", "a@example.test", "A", 1, [1, 2, 3],
                    new KdfParameters("argon2id", new byte[16], 65536, 3, 1), DateTimeOffset.UtcNow), ct);
                StoredUnlockMaterial? read = await unlock.ReadAsync(ct);
                Assert.Equal(userId, read?.UserId);
                Assert.Equal("a@example.test", read?.Email);

                // A second start finds the schema current and migrates nothing.
                await caches.MigrateAsync(ct);
            }
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
