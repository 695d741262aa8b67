/*
 * Adds a table that stores a wrapped key for each pair of vault id and key generation, so one
 * vault can keep several generations side by side. Up creates that table with a composite primary
 * key, and Down drops it. BuildTargetModel describes the whole cache schema as it stands once Up
 * has run, including every table this migration leaves unchanged. The two attributes on the class
 * bind the migration to ClientCacheContext and give it the id that EF Core uses to order it and to
 * record it as applied.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace CalraVo.Client.Storage.Migrations;

/// <summary>
/// EF Core sorts migrations by the id in the Migration attribute and writes that id to its history
/// table after Up succeeds. If the id changes, a database that has already applied this migration
/// treats it as new and unapplied.
/// </summary>
[DbContext(typeof(ClientCacheContext))]
[Migration("20260803202241_AddVaultKeyWrapHistory")]
public class AddVaultKeyWrapHistory : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All three columns are non-nullable, and no foreign key to the vault table is declared.
        // Rows are therefore tied to vaults only by the vault_id value, and deleting a vault row
        // does not remove that vault's wraps.
        migrationBuilder.CreateTable(
            name: "vault_key_wrap",
            columns: table => new
            {
                vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                wrapped_key = table.Column<byte[]>(type: "BLOB", nullable: false)
            },
            constraints: table =>
            {
                // The composite key allows many generations per vault but only one row for each
                // vault and generation pair. For example, vault V with generation 3 and vault V
                // with generation 4 can both exist, but a second insert of V with generation 3 is
                // rejected.
                table.PrimaryKey("pk_vault_key_wrap", x => new { x.vault_id, x.key_generation });
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards the table and every wrapped key stored in it; the other cache
        // tables are not touched.
        migrationBuilder.DropTable(
            name: "vault_key_wrap");
    }

    /// <inheritdoc />
    protected override void BuildTargetModel(ModelBuilder modelBuilder)
    {
#pragma warning disable 612, 618
        modelBuilder
            .HasAnnotation("ProductVersion", "10.0.10");

        // Item rows use a three-part key, so an entity id can appear once per entity type within a
        // vault; the same id under two entity types makes two separate rows.
        modelBuilder.Entity("CalraVo.Client.Storage.CachedItemRow", b =>
            {
                b.Property<Guid>("VaultId")
                    .HasColumnType("TEXT")
                    .HasColumnName("vault_id");

                b.Property<int>("EntityType")
                    .HasColumnType("INTEGER")
                    .HasColumnName("entity_type");

                b.Property<Guid>("EntityId")
                    .HasColumnType("TEXT")
                    .HasColumnName("entity_id");

                b.Property<byte>("AadVersion")
                    .HasColumnType("INTEGER")
                    .HasColumnName("aad_version");

                b.Property<long>("ChangeSequence")
                    .HasColumnType("INTEGER")
                    .HasColumnName("change_sequence");

                // Properties of nullable type, and arrays without IsRequired, map to nullable
                // columns. An item row may therefore lack data_key_id, payload, protected_fields
                // and wrapped_data_key, so readers have to handle null for each of them.
                b.Property<Guid?>("DataKeyId")
                    .HasColumnType("TEXT")
                    .HasColumnName("data_key_id");

                b.Property<bool>("IsDeleted")
                    .HasColumnType("INTEGER")
                    .HasColumnName("is_deleted");

                b.Property<uint>("KeyGeneration")
                    .HasColumnType("INTEGER")
                    .HasColumnName("key_generation");

                b.Property<byte[]>("Payload")
                    .HasColumnType("BLOB")
                    .HasColumnName("payload");

                b.Property<byte[]>("ProtectedFields")
                    .HasColumnType("BLOB")
                    .HasColumnName("protected_fields");

                b.Property<long>("UpdatedAtUtc")
                    .HasColumnType("INTEGER")
                    .HasColumnName("updated_at_utc");

                b.Property<int>("Version")
                    .HasColumnType("INTEGER")
                    .HasColumnName("version");

                b.Property<byte[]>("WrappedDataKey")
                    .HasColumnType("BLOB")
                    .HasColumnName("wrapped_data_key");

                b.HasKey("VaultId", "EntityType", "EntityId")
                    .HasName("pk_item");

                // This index serves queries that filter on one vault and range over or order by
                // change_sequence, such as reading vault V's items after a given sequence, without
                // scanning every vault's rows.
                b.HasIndex("VaultId", "ChangeSequence")
                    .HasDatabaseName("ix_item_vault_id_change_sequence");

                // This non-unique index serves lookups of one vault's items of a single entity
                // type.
                b.HasIndex("VaultId", "EntityType")
                    .HasDatabaseName("ix_item_vault_id_entity_type");

                // Passing a null schema maps the table to the database's default schema; the other
                // tables in this model do the same.
                b.ToTable("item", (string)null);
            });

        // This entry must match the table that Up creates: the same columns, the same key name,
        // and WrappedKey marked required to match the non-nullable wrapped_key column. That keeps
        // the recorded model and the built schema in step.
        modelBuilder.Entity("CalraVo.Client.Storage.CachedVaultKeyWrapRow", b =>
            {
                b.Property<Guid>("VaultId")
                    .HasColumnType("TEXT")
                    .HasColumnName("vault_id");

                b.Property<uint>("KeyGeneration")
                    .HasColumnType("INTEGER")
                    .HasColumnName("key_generation");

                b.Property<byte[]>("WrappedKey")
                    .IsRequired()
                    .HasColumnType("BLOB")
                    .HasColumnName("wrapped_key");

                b.HasKey("VaultId", "KeyGeneration")
                    .HasName("pk_vault_key_wrap");

                b.ToTable("vault_key_wrap", (string)null);
            });

        // Vault rows are keyed by vault id alone. Each one carries a single key generation and an
        // optional wrapped vault key, so this table can hold at most one wrap per vault.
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

                // Name is the only required property here; the team id and wrapped vault key may
                // be null.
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

                b.Property<Guid?>("TeamId")
                    .HasColumnType("TEXT")
                    .HasColumnName("team_id");

                b.Property<long>("UpdatedAtUtc")
                    .HasColumnType("INTEGER")
                    .HasColumnName("updated_at_utc");

                b.Property<byte[]>("WrappedVaultKey")
                    .HasColumnType("BLOB")
                    .HasColumnName("wrapped_vault_key");

                b.HasKey("VaultId")
                    .HasName("pk_vault");

                b.ToTable("vault", (string)null);
            });

        // Each conflict has its own Guid key, and the per-entity index is not unique, so one
        // entity can collect several conflict rows.
        modelBuilder.Entity("CalraVo.Client.Storage.ConflictRow", b =>
            {
                b.Property<Guid>("Id")
                    .HasColumnType("TEXT")
                    .HasColumnName("id");

                b.Property<bool>("Acknowledged")
                    .HasColumnType("INTEGER")
                    .HasColumnName("acknowledged");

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

                // This index serves queries on one vault's conflicts filtered by the Acknowledged
                // flag, such as listing the conflicts in vault V that have not yet been
                // acknowledged.
                b.HasIndex("VaultId", "Acknowledged")
                    .HasDatabaseName("ix_conflict_vault_id_acknowledged");

                b.HasIndex("VaultId", "EntityType", "EntityId")
                    .HasDatabaseName("ix_conflict_vault_id_entity_type_entity_id");

                b.ToTable("conflict", (string)null);
            });

        modelBuilder.Entity("CalraVo.Client.Storage.OutboxRow", b =>
            {
                // The database assigns Sequence when a row is added, so callers insert without
                // setting it, and EF Core reads the assigned value back after saving.
                b.Property<long>("Sequence")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER")
                    .HasColumnName("sequence");

                b.Property<byte>("AadVersion")
                    .HasColumnType("INTEGER")
                    .HasColumnName("aad_version");

                // Every Ancestor column is nullable, so an outbox row can be stored with no
                // ancestor snapshot, or with only part of one.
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

                // ExpectedVersion is nullable, unlike the non-nullable Version on item rows.
                b.Property<int?>("ExpectedVersion")
                    .HasColumnType("INTEGER")
                    .HasColumnName("expected_version");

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

                // OperationId is unique, so queuing a second row with the same operation id fails
                // at insert.
                b.HasIndex("OperationId")
                    .IsUnique()
                    .HasDatabaseName("ix_outbox_operation_id");

                // This unique index allows at most one outbox row for each combination of vault,
                // entity type and entity id. A second insert for the same entity is rejected by
                // the database.
                b.HasIndex("VaultId", "EntityType", "EntityId")
                    .IsUnique()
                    .HasDatabaseName("ix_outbox_vault_id_entity_type_entity_id");

                // This index serves queries filtered by vault and parked flag and ordered by
                // sequence. For example, vault V's rows with IsParked false can be read
                // oldest-first straight from the index.
                b.HasIndex("VaultId", "IsParked", "Sequence")
                    .HasDatabaseName("ix_outbox_vault_id_is_parked_sequence");

                b.ToTable("outbox", (string)null);
            });

        modelBuilder.Entity("CalraVo.Client.Storage.RememberedSignInRow", b =>
            {
                b.Property<int>("Id")
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                // The sealed refresh token is required, so a remembered sign-in row cannot exist
                // without one.
                b.Property<byte[]>("SealedRefreshToken")
                    .IsRequired()
                    .HasColumnType("BLOB")
                    .HasColumnName("sealed_refresh_token");

                b.Property<long>("UpdatedAtUtc")
                    .HasColumnType("INTEGER")
                    .HasColumnName("updated_at_utc");

                b.HasKey("Id")
                    .HasName("pk_remembered_sign_in");

                b.ToTable("remembered_sign_in", null, t =>
                    {
                        // The check constraint accepts only id 1, so the table holds at most one
                        // row; inserting a row with id 2 is rejected by the database.
                        t.HasCheckConstraint("ck_remembered_sign_in_singleton", "id = 1");
                    });
            });

        // Sync state is keyed by vault id, so each vault has at most one row. The last pull and
        // push times are nullable, while ServerTimeSkewMs and KeyGeneration always have a value.
        modelBuilder.Entity("CalraVo.Client.Storage.SyncStateRow", b =>
            {
                b.Property<Guid>("VaultId")
                    .HasColumnType("TEXT")
                    .HasColumnName("vault_id");

                b.Property<string>("Cursor")
                    .HasColumnType("TEXT")
                    .HasColumnName("cursor");

                b.Property<uint>("KeyGeneration")
                    .HasColumnType("INTEGER")
                    .HasColumnName("key_generation");

                b.Property<long?>("LastPulledAtUtc")
                    .HasColumnType("INTEGER")
                    .HasColumnName("last_pulled_at_utc");

                b.Property<long?>("LastPushedAtUtc")
                    .HasColumnType("INTEGER")
                    .HasColumnName("last_pushed_at_utc");

                b.Property<long>("ServerTimeSkewMs")
                    .HasColumnType("INTEGER")
                    .HasColumnName("server_time_skew_ms");

                b.HasKey("VaultId")
                    .HasName("pk_sync_state");

                b.ToTable("sync_state", (string)null);
            });

        modelBuilder.Entity("CalraVo.Client.Storage.UnlockMaterialRow", b =>
            {
                b.Property<int>("Id")
                    .HasColumnType("INTEGER")
                    .HasColumnName("id");

                // The device id and the device-wrapped private key are nullable, but
                // WrappedPrivateKey is required, so an unlock row always carries the wrapped
                // private key even when no device data is stored.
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

                // The KDF algorithm name and salt are required, while memory, parallelism and
                // passes are non-nullable integers. A stored row therefore always has a full set
                // of KDF settings.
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

                // ServerUrl, Issuer and Subject are all required, while DisplayName and Email may
                // be null.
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

                b.Property<byte[]>("WrappedPrivateKey")
                    .IsRequired()
                    .HasColumnType("BLOB")
                    .HasColumnName("wrapped_private_key");

                b.HasKey("Id")
                    .HasName("pk_unlock_material");

                b.ToTable("unlock_material", null, t =>
                    {
                        // The same singleton rule as remembered_sign_in applies here: only id 1
                        // passes the check, so at most one set of unlock material is stored.
                        t.HasCheckConstraint("ck_unlock_material_singleton", "id = 1");
                    });
            });
#pragma warning restore 612, 618
    }
}
