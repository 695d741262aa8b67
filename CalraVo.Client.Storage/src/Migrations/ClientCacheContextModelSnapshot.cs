/*
 * Describes the SQLite schema of a client-side cache as an Entity Framework Core model snapshot,
 * which the migrations tooling compares with the current ClientCacheContext model to work out what
 * the next migration must change. It declares ten tables: per-vault item, vault, key-wrap,
 * conflict, outbox and sync-state tables, plus sign-in and unlock tables. Most of them are keyed
 * or indexed by vault_id, so one vault's rows can be read or cleared together. Item, outbox and
 * conflict rows all name an entity by the triple vault_id, entity_type and entity_id. Two tables
 * are limited to a single row by a check constraint that forces id to 1.
 */
using System;
using CalraVo.Client.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <summary>
    /// The attribute binds this snapshot to ClientCacheContext, so the migrations tooling uses it
    /// only for that context and not for any other context in the assembly.
    /// </summary>
    [DbContext(typeof(ClientCacheContext))]
    internal class ClientCacheContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Builds the model from entity names given as strings instead of CLR types, so the
        /// snapshot still builds after the row classes are renamed or changed; every column name,
        /// store type and constraint is spelled out here.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // Records the EF Core product version as a model annotation; the tooling reads it when
            // comparing models.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");
            // Maps the item table, which holds one cached row per vault, entity type and entity
            // id, with the change sequence, version, key data and payload blobs for that entity.
            modelBuilder.Entity("CalraVo.Client.Storage.CachedItemRow", b =>
                {
                    // Guids are stored as TEXT here and in every other table, so comparisons and
                    // index order follow their string form.
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<int>("EntityType")
                        .HasColumnType("INTEGER")
                        .HasColumnName("entity_type");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id");

                    // A byte property stored as an INTEGER column; SQLite does not check the
                    // width, so the 0 to 255 range is kept only on the CLR side.
                    b.Property<byte>("AadVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("aad_version");

                    // The non-null change sequence, together with the vault_id index further down,
                    // lets a vault's items be scanned in sequence order.
                    b.Property<long>("ChangeSequence")
                        .HasColumnType("INTEGER")
                        .HasColumnName("change_sequence");

                    // A nullable Guid and byte[] columns without IsRequired (payload,
                    // protected_fields, wrapped_data_key) accept NULL, so an item row can exist
                    // with no key or payload data, for example one with is_deleted set.
                    b.Property<Guid?>("DataKeyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("data_key_id");

                    // Booleans are stored as INTEGER 0 or 1 here and in every other table.
                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    // A uint stored as INTEGER; SQLite integers are 64-bit signed, so the full
                    // uint range up to 4294967295 fits without wrapping.
                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    b.Property<byte[]>("Payload")
                        .HasColumnType("BLOB")
                        .HasColumnName("payload");

                    b.Property<byte[]>("ProtectedFields")
                        .HasColumnType("BLOB")
                        .HasColumnName("protected_fields");

                    // Nullable, so an item row can be left without a sweep mark; compare
                    // sync_state.sweep_mark.
                    b.Property<long?>("SweepMark")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_mark");

                    // A timestamp kept as a plain INTEGER instead of a date type, so its unit and
                    // epoch are set by the code that writes it and not by the database.
                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<byte[]>("WrappedDataKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_data_key");

                    // A composite primary key: inserting a second row with the same vault, type
                    // and id fails. Because vault_id leads the key, lookups by vault alone can use
                    // it as well.
                    b.HasKey("VaultId", "EntityType", "EntityId")
                        .HasName("pk_item");

                    // Serves queries that filter on one vault and order or range over
                    // change_sequence; the index is not unique, so two items may share a sequence.
                    b.HasIndex("VaultId", "ChangeSequence")
                        .HasDatabaseName("ix_item_vault_id_change_sequence");

                    // Serves listing one vault's items of a single entity type.
                    b.HasIndex("VaultId", "EntityType")
                        .HasDatabaseName("ix_item_vault_id_entity_type");

                    // A null schema keeps the table in the default schema, which is the only one
                    // SQLite has.
                    b.ToTable("item", (string)null);
                });

            // Maps the vault_key_wrap table: one wrapped key per vault and key generation, so a
            // vault can keep several generations side by side.
            modelBuilder.Entity("CalraVo.Client.Storage.CachedVaultKeyWrapRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // IsRequired makes wrapped_key NOT NULL; a key-wrap row without its key is
                    // rejected.
                    b.Property<byte[]>("WrappedKey")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_key");

                    // The key (vault_id, key_generation) rejects a second wrap for the same
                    // generation; a newer generation needs a new row.
                    b.HasKey("VaultId", "KeyGeneration")
                        .HasName("pk_vault_key_wrap");

                    b.ToTable("vault_key_wrap", (string)null);
                });

            // Maps the vault table, one row per vault, holding its name, flags, permissions and
            // current key generation.
            modelBuilder.Entity("CalraVo.Client.Storage.CachedVaultRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<bool>("Hidden")
                        .HasColumnType("INTEGER")
                        .HasColumnName("hidden");

                    b.Property<bool>("IsPersonal")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_personal");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // Name is the only required text column here; the other nullable columns are
                    // team_id and wrapped_vault_key.
                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("name");

                    b.Property<int>("Permissions")
                        .HasColumnType("INTEGER")
                        .HasColumnName("permissions");

                    b.Property<bool>("RekeyRequired")
                        .HasColumnType("INTEGER")
                        .HasColumnName("rekey_required");

                    // Nullable, so a vault row need not belong to a team.
                    b.Property<Guid?>("TeamId")
                        .HasColumnType("TEXT")
                        .HasColumnName("team_id");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    // Unlike vault_key_wrap.wrapped_key, this wrapped key may be NULL.
                    b.Property<byte[]>("WrappedVaultKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_vault_key");

                    b.HasKey("VaultId")
                        .HasName("pk_vault");

                    b.ToTable("vault", (string)null);
                });

            // Maps the conflict table. Each conflict has its own Guid id, so several conflicts for
            // the same entity can coexist.
            modelBuilder.Entity("CalraVo.Client.Storage.ConflictRow", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<bool>("Acknowledged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("acknowledged");

                    // Detail is an opaque required blob; its layout is fixed by the code that
                    // writes it, not by the schema.
                    b.Property<byte[]>("Detail")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("detail");

                    b.Property<long>("DetectedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("detected_at_utc");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id");

                    b.Property<int>("EntityType")
                        .HasColumnType("INTEGER")
                        .HasColumnName("entity_type");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER")
                        .HasColumnName("kind");

                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.HasKey("Id")
                        .HasName("pk_conflict");

                    // Serves finding a vault's unacknowledged (or acknowledged) conflicts without
                    // a full table scan.
                    b.HasIndex("VaultId", "Acknowledged")
                        .HasDatabaseName("ix_conflict_vault_id_acknowledged");

                    // Not unique, unlike the outbox index on the same triple, so repeated
                    // conflicts for one entity are allowed.
                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .HasDatabaseName("ix_conflict_vault_id_entity_type_entity_id");

                    b.ToTable("conflict", (string)null);
                });

            // Maps the outbox table of queued operations, one row per pending change, carrying the
            // new state and, in the ancestor_ columns, a prior state.
            modelBuilder.Entity("CalraVo.Client.Storage.OutboxRow", b =>
                {
                    // ValueGeneratedOnAdd on an INTEGER primary key lets SQLite assign the
                    // sequence on insert, so callers leave it unset and read it back after saving.
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("sequence");

                    b.Property<byte>("AadVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("aad_version");

                    // Each ancestor_ column is nullable and matches an item column (aad_version,
                    // data_key_id, key_generation, payload, protected_fields, version,
                    // wrapped_data_key), so a row can carry no ancestor at all.
                    b.Property<byte?>("AncestorAadVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ancestor_aad_version");

                    b.Property<Guid?>("AncestorDataKeyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("ancestor_data_key_id");

                    b.Property<uint?>("AncestorKeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ancestor_key_generation");

                    b.Property<byte[]>("AncestorPayload")
                        .HasColumnType("BLOB")
                        .HasColumnName("ancestor_payload");

                    b.Property<byte[]>("AncestorProtectedFields")
                        .HasColumnType("BLOB")
                        .HasColumnName("ancestor_protected_fields");

                    b.Property<int?>("AncestorVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("ancestor_version");

                    b.Property<byte[]>("AncestorWrappedDataKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("ancestor_wrapped_data_key");

                    // Attempts and last_error hold per-operation retry state; last_error may be
                    // NULL.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER")
                        .HasColumnName("attempts");

                    b.Property<Guid?>("DataKeyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("data_key_id");

                    b.Property<Guid>("EntityId")
                        .HasColumnType("TEXT")
                        .HasColumnName("entity_id");

                    b.Property<int>("EntityType")
                        .HasColumnType("INTEGER")
                        .HasColumnName("entity_type");

                    // Nullable, so an operation can be queued with no expected version.
                    b.Property<int?>("ExpectedVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("expected_version");

                    // Together with the index on vault, parked flag and sequence, this splits a
                    // vault's outbox into parked and unparked rows.
                    b.Property<bool>("IsParked")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_parked");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    b.Property<string>("LastError")
                        .HasColumnType("TEXT")
                        .HasColumnName("last_error");

                    b.Property<int>("Operation")
                        .HasColumnType("INTEGER")
                        .HasColumnName("operation");

                    // OperationId has a unique index below, so the same operation id cannot be
                    // queued twice.
                    b.Property<Guid>("OperationId")
                        .HasColumnType("TEXT")
                        .HasColumnName("operation_id");

                    b.Property<byte[]>("Payload")
                        .HasColumnType("BLOB")
                        .HasColumnName("payload");

                    b.Property<byte[]>("ProtectedFields")
                        .HasColumnType("BLOB")
                        .HasColumnName("protected_fields");

                    b.Property<long>("QueuedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("queued_at_utc");

                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<byte[]>("WrappedDataKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_data_key");

                    b.HasKey("Sequence")
                        .HasName("pk_outbox");

                    b.HasIndex("OperationId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_operation_id");

                    // Unique on the entity triple: each vault keeps at most one outbox row per
                    // entity, so a second change to a queued entity must update the existing row;
                    // a plain insert fails.
                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_vault_id_entity_type_entity_id");

                    // Serves reading one vault's unparked (or parked) operations in sequence
                    // order.
                    b.HasIndex("VaultId", "IsParked", "Sequence")
                        .HasDatabaseName("ix_outbox_vault_id_is_parked_sequence");

                    b.ToTable("outbox", (string)null);
                });

            // Maps remembered_sign_in, a single-row table holding a sealed refresh token. Id has
            // no value generation, so the writer must set it.
            modelBuilder.Entity("CalraVo.Client.Storage.RememberedSignInRow", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    b.Property<byte[]>("SealedRefreshToken")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("sealed_refresh_token");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id")
                        .HasName("pk_remembered_sign_in");

                    b.ToTable("remembered_sign_in", (string)null, t =>
                        {
                            // The check constraint allows only id 1, so inserting a row with id 2
                            // fails and the table holds at most one row.
                            t.HasCheckConstraint("ck_remembered_sign_in_singleton", "id = 1");
                        });
                });

            // Maps spelunk_sign_in, keyed by a Guid with no singleton constraint, so it may hold
            // several rows; Sealed is required.
            modelBuilder.Entity("CalraVo.Client.Storage.SpelunkSignInRow", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<byte[]>("Sealed")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("sealed");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    b.HasKey("Id")
                        .HasName("pk_spelunk_sign_in");

                    b.ToTable("spelunk_sign_in", (string)null);
                });

            // Maps sync_state, one row per vault, holding the cursor, pull and push times, clock
            // skew and sweep markers.
            modelBuilder.Entity("CalraVo.Client.Storage.SyncStateRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    // Cursor is nullable, so a vault's row can exist before any cursor has been
                    // stored.
                    b.Property<string>("Cursor")
                        .HasColumnType("TEXT")
                        .HasColumnName("cursor");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // Both pull and push times are nullable; NULL means no value has been
                    // recorded.
                    b.Property<long?>("LastPulledAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("last_pulled_at_utc");

                    b.Property<long?>("LastPushedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("last_pushed_at_utc");

                    b.Property<string>("PulledTypes")
                        .HasColumnType("TEXT")
                        .HasColumnName("pulled_types");

                    // A non-null long count of milliseconds; 0 is the only value a new row can
                    // start with without one being supplied.
                    b.Property<long>("ServerTimeSkewMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("server_time_skew_ms");

                    // sweep_mark may be NULL while sweep_seen_up_to is always set, so the latter
                    // needs a value on every row.
                    b.Property<long?>("SweepMark")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_mark");

                    b.Property<long>("SweepSeenUpTo")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_seen_up_to");

                    b.HasKey("VaultId")
                        .HasName("pk_sync_state");

                    b.ToTable("sync_state", (string)null);
                });

            // Maps unlock_material, a single-row table holding the account identity, KDF settings
            // and wrapped private keys.
            modelBuilder.Entity("CalraVo.Client.Storage.UnlockMaterialRow", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

                    // Device id and device-wrapped private key are both nullable, so the row can
                    // be stored with neither.
                    b.Property<Guid?>("DeviceId")
                        .HasColumnType("TEXT")
                        .HasColumnName("device_id");

                    b.Property<byte[]>("DeviceWrappedPrivateKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("device_wrapped_private_key");

                    b.Property<string>("DisplayName")
                        .HasColumnType("TEXT")
                        .HasColumnName("display_name");

                    b.Property<string>("Email")
                        .HasColumnType("TEXT")
                        .HasColumnName("email");

                    b.Property<string>("Issuer")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("issuer");

                    // The KDF algorithm name, salt and the integer memory, parallelism and pass
                    // counts are all non-null, so a row always carries a full set of KDF settings.
                    b.Property<string>("KdfAlgorithm")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("kdf_algorithm");

                    b.Property<int>("KdfMemoryKibibytes")
                        .HasColumnType("INTEGER")
                        .HasColumnName("kdf_memory_kibibytes");

                    b.Property<int>("KdfParallelism")
                        .HasColumnType("INTEGER")
                        .HasColumnName("kdf_parallelism");

                    b.Property<int>("KdfPasses")
                        .HasColumnType("INTEGER")
                        .HasColumnName("kdf_passes");

                    b.Property<byte[]>("KdfSalt")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("kdf_salt");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    b.Property<string>("ServerUrl")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("server_url");

                    b.Property<string>("Subject")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("subject");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    b.Property<Guid>("UserId")
                        .HasColumnType("TEXT")
                        .HasColumnName("user_id");

                    // The wrapped private key is required, unlike the device-wrapped copy above.
                    b.Property<byte[]>("WrappedPrivateKey")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_private_key");

                    b.HasKey("Id")
                        .HasName("pk_unlock_material");

                    b.ToTable("unlock_material", (string)null, t =>
                        {
                            // As with remembered_sign_in, only id 1 is allowed, so the table holds
                            // at most one row.
                            t.HasCheckConstraint("ck_unlock_material_singleton", "id = 1");
                        });
                });
#pragma warning restore 612, 618
        }
    }
}
