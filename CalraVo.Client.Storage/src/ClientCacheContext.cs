/*
 * Maps the client cache's row classes onto EF Core tables: OnModelCreating calls one Configure
 * method per table, and each sets the table name, key, required columns and indexes. Two tables
 * are held to a single row by check constraints. The item, outbox and conflict indexes lead with
 * VaultId, so rows group by vault.
 */
using Microsoft.EntityFrameworkCore;

namespace CalraVo.Client.Storage;

public sealed class ClientCacheContext(DbContextOptions<ClientCacheContext> options)
    : DbContext(options)
{
    /// <summary>
    /// EF Core runs this before OnModelCreating, so every DateTimeOffset property in the model gets
    /// the Unix-milliseconds converter without a per-entity call.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        ArgumentNullException.ThrowIfNull(configurationBuilder);

        // Once, at the model level, so no property can drift back to provider-default text.
        configurationBuilder.Properties<DateTimeOffset>()
            .HaveConversion<UnixMillisecondsConverter>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        ArgumentNullException.ThrowIfNull(modelBuilder);

        ConfigureUnlockMaterial(modelBuilder);
        ConfigureRememberedSignIn(modelBuilder);
        ConfigureSpelunkSignIns(modelBuilder);
        ConfigureVaults(modelBuilder);
        ConfigureItems(modelBuilder);
        ConfigureOutbox(modelBuilder);
        ConfigureSyncState(modelBuilder);
        ConfigureConflicts(modelBuilder);
    }

    private static void ConfigureUnlockMaterial(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UnlockMaterialRow>(entity =>
        {
            // The check constraint holds the table to one row: the singleton Id is 1 and is never
            // generated, so an insert with Id 2 is rejected by the database.
            entity.ToTable("unlock_material", table => table.HasCheckConstraint(
                "ck_unlock_material_singleton",
                $"id = {UnlockMaterialRow.SingletonId}"));

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).ValueGeneratedNever();
            entity.Property(row => row.ServerUrl).IsRequired();
            entity.Property(row => row.Issuer).IsRequired();
            entity.Property(row => row.Subject).IsRequired();
            // Email and DisplayName columns accept NULL; the other text and key columns here are
            // required.
            entity.Property(row => row.Email).IsRequired(false);
            entity.Property(row => row.DisplayName).IsRequired(false);
            entity.Property(row => row.WrappedPrivateKey).IsRequired();
            entity.Property(row => row.KdfAlgorithm).IsRequired();
            entity.Property(row => row.KdfSalt).IsRequired();
        });
    }

    private static void ConfigureRememberedSignIn(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<RememberedSignInRow>(entity =>
        {
            entity.ToTable("remembered_sign_in", table => table.HasCheckConstraint(
                "ck_remembered_sign_in_singleton",
                $"id = {RememberedSignInRow.SingletonId}"));

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).ValueGeneratedNever();
            entity.Property(row => row.SealedRefreshToken).IsRequired();
        });
    }

    private static void ConfigureSpelunkSignIns(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<SpelunkSignInRow>(entity =>
        {
            entity.ToTable("spelunk_sign_in");

            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).ValueGeneratedNever();
            entity.Property(row => row.Sealed).IsRequired();
        });
    }

    private static void ConfigureVaults(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CachedVaultRow>(entity =>
        {
            entity.ToTable("vault");
            entity.HasKey(row => row.VaultId);
            entity.Property(row => row.VaultId).ValueGeneratedNever();
            entity.Property(row => row.Name).IsRequired();
        });

        modelBuilder.Entity<CachedVaultKeyWrapRow>(entity =>
        {
            entity.ToTable("vault_key_wrap");
            // Composite key of vault and key generation, so one vault can keep a wrapped key per
            // generation, for example generations 1 and 2 side by side.
            entity.HasKey(row => new { row.VaultId, row.KeyGeneration });
            entity.Property(row => row.WrappedKey).IsRequired();
        });
    }

    private static void ConfigureItems(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<CachedItemRow>(entity =>
        {
            entity.ToTable("item");
            // An entity is identified by vault, type and id together, so the same EntityId under
            // two types or two vaults is two rows.
            entity.HasKey(row => new { row.VaultId, row.EntityType, row.EntityId });
            entity.HasIndex(row => new { row.VaultId, row.EntityType });
            entity.HasIndex(row => new { row.VaultId, row.ChangeSequence });
        });
    }

    private static void ConfigureOutbox(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<OutboxRow>(entity =>
        {
            entity.ToTable("outbox");
            entity.HasKey(row => row.Sequence);
            // The database assigns Sequence on insert, which gives the outbox its queue order.
            entity.Property(row => row.Sequence).ValueGeneratedOnAdd();
            // At most one outbox row per vault, type and id: a second change to the same entity
            // has to update the existing row, or SaveChanges fails.
            entity.HasIndex(row => new { row.VaultId, row.EntityType, row.EntityId }).IsUnique();
            // Supports selecting a vault's unparked rows in Sequence order.
            entity.HasIndex(row => new { row.VaultId, row.IsParked, row.Sequence });
            // A duplicate OperationId is rejected by the database.
            entity.HasIndex(row => row.OperationId).IsUnique();
        });
    }

    private static void ConfigureSyncState(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<SyncStateRow>(entity =>
        {
            entity.ToTable("sync_state");
            entity.HasKey(row => row.VaultId);
            entity.Property(row => row.VaultId).ValueGeneratedNever();
        });

    private static void ConfigureConflicts(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ConflictRow>(entity =>
        {
            entity.ToTable("conflict");
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).ValueGeneratedNever();
            entity.Property(row => row.Detail).IsRequired();
            // Conflicts are keyed by their own Id, so one entity can have several; these indexes
            // serve filtering a vault's conflicts by acknowledgement and lookup by entity.
            entity.HasIndex(row => new { row.VaultId, row.Acknowledged });
            entity.HasIndex(row => new { row.VaultId, row.EntityType, row.EntityId });
        });
    }
}
