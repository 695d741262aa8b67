/*
 * Removes every cached row whose entity_type is 14 from the item, outbox and conflict tables, then
 * adds a spelunk_sign_in table that holds one sealed blob per GUID id together with an update
 * timestamp. The deletes run before the new table is created, and Down only drops that table.
 * BuildTargetModel describes the whole client cache schema as it stands once Up has run: items,
 * vault key wraps, vaults, conflicts, outbox, the single-row sign-in and unlock tables, the new
 * spelunk table and per-vault sync state. EF Core uses that recorded model as its starting point
 * when it computes the next migration. The Migration attribute's id sets where this step falls in
 * the order migrations are applied.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(ClientCacheContext))]
    [Migration("20261007152750_AddSpelunkSignIns")]
    public class AddSpelunkSignIns : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The three deletes filter only on entity_type and not on vault_id, so they clear type
            // 14 from every vault at once. The model declares no relationships between item,
            // outbox and conflict, so their order among themselves does not matter. Queued outbox
            // changes of this type are discarded along with the cached items and any recorded
            // conflicts for them.
            migrationBuilder.Sql("DELETE FROM item WHERE entity_type = 14;");
            migrationBuilder.Sql("DELETE FROM outbox WHERE entity_type = 14;");
            migrationBuilder.Sql("DELETE FROM conflict WHERE entity_type = 14;");

            // Unlike remembered_sign_in, this table gets no check constraint on its key, so it can
            // hold any number of rows, one per distinct GUID id.
            migrationBuilder.CreateTable(
                name: "spelunk_sign_in",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    @sealed = table.Column<byte[]>(type: "BLOB", nullable: false, name: "sealed"),
                    updated_at_utc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key name has to match HasName("pk_spelunk_sign_in") in BuildTargetModel
                    // so that later model comparisons see no difference.
                    table.PrimaryKey("pk_spelunk_sign_in", x => x.id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Only the new table is dropped. The type 14 rows removed from item, outbox and
            // conflict in Up are not restored, so rolling back leaves those tables without them.
            migrationBuilder.DropTable(
                name: "spelunk_sign_in");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation is stored in the model metadata only and does not change any table.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // The item table holds one cached row per vault, entity type and entity id, set by the
            // three-part key further down. Its entity_type column is the one filtered by the
            // delete at the start of Up.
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

                    // DataKeyId is nullable, and Payload, ProtectedFields and WrappedDataKey have
                    // no IsRequired under nullable-disabled context, so an item row can exist with
                    // none of them set.
                    b.Property<Guid?>("DataKeyId")
                        .HasColumnType("TEXT")
                        .HasColumnName("data_key_id");

                    b.Property<bool>("IsDeleted")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_deleted");

                    // KeyGeneration is a uint stored as INTEGER. SQLite's INTEGER is a signed
                    // 64-bit value, so the whole uint range fits without wrapping.
                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    b.Property<byte[]>("Payload")
                        .HasColumnType("BLOB")
                        .HasColumnName("payload");

                    b.Property<byte[]>("ProtectedFields")
                        .HasColumnType("BLOB")
                        .HasColumnName("protected_fields");

                    b.Property<long?>("SweepMark")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_mark");

                    b.Property<long>("UpdatedAtUtc")
                        .HasColumnType("INTEGER")
                        .HasColumnName("updated_at_utc");

                    b.Property<int>("Version")
                        .HasColumnType("INTEGER")
                        .HasColumnName("version");

                    b.Property<byte[]>("WrappedDataKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_data_key");

                    // The composite key makes a second row for the same vault, type and entity a
                    // key violation, so a changed entity has to be updated in place rather than
                    // inserted again.
                    b.HasKey("VaultId", "EntityType", "EntityId")
                        .HasName("pk_item");

                    // With vault_id first and change_sequence second, queries that filter on a
                    // vault and then range over or sort by change_sequence can use this index.
                    b.HasIndex("VaultId", "ChangeSequence")
                        .HasDatabaseName("ix_item_vault_id_change_sequence");

                    b.HasIndex("VaultId", "EntityType")
                        .HasDatabaseName("ix_item_vault_id_entity_type");

                    // Passing a null schema keeps the table in the default namespace. SQLite has
                    // no separate schemas.
                    b.ToTable("item", (string)null);
                });

            // The key pairs vault_id with key_generation, so several generations of wrapped key
            // for one vault can sit side by side, one row for each generation.
            modelBuilder.Entity("CalraVo.Client.Storage.CachedVaultKeyWrapRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // WrappedKey is required here, whereas WrappedVaultKey on the vault table is
                    // nullable.
                    b.Property<byte[]>("WrappedKey")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_key");

                    b.HasKey("VaultId", "KeyGeneration")
                        .HasName("pk_vault_key_wrap");

                    b.ToTable("vault_key_wrap", (string)null);
                });

            // The vault table holds exactly one row per vault_id. Name is required, while TeamId
            // and WrappedVaultKey may be null.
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

            // Each conflict gets its own GUID key, and the index on vault, type and entity is not
            // unique, so one entity can have several conflict rows at once.
            modelBuilder.Entity("CalraVo.Client.Storage.ConflictRow", b =>
                {
                    b.Property<Guid>("Id")
                        .HasColumnType("TEXT")
                        .HasColumnName("id");

                    b.Property<bool>("Acknowledged")
                        .HasColumnType("INTEGER")
                        .HasColumnName("acknowledged");

                    // Detail is required, so a conflict row cannot be saved without a detail blob.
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

                    // This index serves lookups that filter on a vault together with the
                    // acknowledged flag.
                    b.HasIndex("VaultId", "Acknowledged")
                        .HasDatabaseName("ix_conflict_vault_id_acknowledged");

                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .HasDatabaseName("ix_conflict_vault_id_entity_type_entity_id");

                    b.ToTable("conflict", (string)null);
                });

            // Sequence is the key and has ValueGeneratedOnAdd, so the database assigns it on
            // insert. Rows therefore get increasing numbers in the order they are written.
            modelBuilder.Entity("CalraVo.Client.Storage.OutboxRow", b =>
                {
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("sequence");

                    b.Property<byte>("AadVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("aad_version");

                    // Every Ancestor column is nullable, so an outbox row can carry either a full
                    // ancestor snapshot or none at all.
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

                    // ExpectedVersion is nullable, unlike the non-null version column on item.
                    b.Property<int?>("ExpectedVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("expected_version");

                    b.Property<bool>("IsParked")
                        .HasColumnType("INTEGER")
                        .HasColumnName("is_parked");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // LastError is nullable text, next to the attempts count that starts as a
                    // plain non-null int.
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

                    // This unique index makes a second outbox row with the same operation_id fail
                    // on insert.
                    b.HasIndex("OperationId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_operation_id");

                    // Being unique, this index allows at most one pending outbox row per vault,
                    // entity type and entity id. A later change to the same entity has to update
                    // or replace that row, because inserting another one violates the index.
                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_vault_id_entity_type_entity_id");

                    // The leading vault_id and is_parked columns, followed by sequence, let
                    // queries for a vault's parked or unparked rows walk them in sequence order
                    // straight from the index.
                    b.HasIndex("VaultId", "IsParked", "Sequence")
                        .HasDatabaseName("ix_outbox_vault_id_is_parked_sequence");

                    b.ToTable("outbox", (string)null);
                });

            // remembered_sign_in uses an int key that the check constraint below pins to 1, which
            // limits the table to a single row.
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

                    b.ToTable("remembered_sign_in", null, t =>
                        {
                            // Any insert or update that sets id to a value other than 1 fails this
                            // constraint. Together with the primary key, this keeps the table at
                            // no more than one row.
                            t.HasCheckConstraint("ck_remembered_sign_in_singleton", "id = 1");
                        });
                });

            // This entry matches the table created in Up: a GUID key with a required blob and a
            // timestamp, and no singleton constraint.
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

            // sync_state is keyed by vault_id alone, giving at most one sync record per vault.
            // Cursor, the last-pulled and last-pushed times and PulledTypes are all nullable.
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

                    b.Property<string>("PulledTypes")
                        .HasColumnType("TEXT")
                        .HasColumnName("pulled_types");

                    // ServerTimeSkewMs and SweepSeenUpTo are non-null longs, so every sync_state
                    // row needs a value for both, while SweepMark may be null.
                    b.Property<long>("ServerTimeSkewMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("server_time_skew_ms");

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

            // unlock_material is another single-row table with an int key held to 1 by its check
            // constraint. It stores key-derivation parameters alongside wrapped private key
            // material.
            modelBuilder.Entity("CalraVo.Client.Storage.UnlockMaterialRow", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER")
                        .HasColumnName("id");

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

                    // Issuer, Subject, ServerUrl, KdfAlgorithm, KdfSalt and WrappedPrivateKey are
                    // required. The device fields, DisplayName and Email may be null.
                    b.Property<string>("Issuer")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("issuer");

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

                    b.Property<byte[]>("WrappedPrivateKey")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_private_key");

                    b.HasKey("Id")
                        .HasName("pk_unlock_material");

                    b.ToTable("unlock_material", null, t =>
                        {
                            // As with remembered_sign_in, any id other than 1 is rejected, which
                            // caps the table at a single row.
                            t.HasCheckConstraint("ck_unlock_material_singleton", "id = 1");
                        });
                });
#pragma warning restore 612, 618
        }
    }
}
