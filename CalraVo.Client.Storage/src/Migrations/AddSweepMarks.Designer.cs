using System;
using CalraVo.Client.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    [DbContext(typeof(ClientCacheContext))]
    [Migration("20261002152108_AddSweepMarks")]
    public partial class AddSweepMarks : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This records the EF Core tooling that generated the model; it has no effect on the
            // schema.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.10");

            // The composite key below makes one row per (vault, entity type, entity id); a second
            // write for the same triple has to update the row, not insert a new one.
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

                    // A nullable long, so null stays distinct from any stored mark, including 0.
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

                    b.HasKey("VaultId", "EntityType", "EntityId")
                        .HasName("pk_item");

                    // This index serves per-vault lookups and ordering by change_sequence.
                    b.HasIndex("VaultId", "ChangeSequence")
                        .HasDatabaseName("ix_item_vault_id_change_sequence");

                    // This index serves queries that filter one vault by entity type.
                    b.HasIndex("VaultId", "EntityType")
                        .HasDatabaseName("ix_item_vault_id_entity_type");

                    // The null schema is needed because SQLite has no schemas; table and column
                    // names are snake_case throughout.
                    b.ToTable("item", (string)null);
                });

            // This holds one wrapped key per vault and key generation, so a vault can keep keys
            // for several generations side by side.
            modelBuilder.Entity("CalraVo.Client.Storage.CachedVaultKeyWrapRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    b.Property<uint>("KeyGeneration")
                        .HasColumnType("INTEGER")
                        .HasColumnName("key_generation");

                    // The wrapped key is required, unlike the nullable wrapped columns on item and
                    // vault.
                    b.Property<byte[]>("WrappedKey")
                        .IsRequired()
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_key");

                    b.HasKey("VaultId", "KeyGeneration")
                        .HasName("pk_vault_key_wrap");

                    b.ToTable("vault_key_wrap", (string)null);
                });

            // This holds one row per vault, keyed by vault_id alone.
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

                    // The wrapped vault key is nullable, so a vault row can exist without one.
                    b.Property<byte[]>("WrappedVaultKey")
                        .HasColumnType("BLOB")
                        .HasColumnName("wrapped_vault_key");

                    b.HasKey("VaultId")
                        .HasName("pk_vault");

                    b.ToTable("vault", (string)null);
                });

            // Conflicts use their own id as the key, so one entity can have several conflict rows;
            // the vault/entity index below is not unique.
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

                    // This index serves per-vault queries filtered on the acknowledged flag.
                    b.HasIndex("VaultId", "Acknowledged")
                        .HasDatabaseName("ix_conflict_vault_id_acknowledged");

                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .HasDatabaseName("ix_conflict_vault_id_entity_type_entity_id");

                    b.ToTable("conflict", (string)null);
                });

            modelBuilder.Entity("CalraVo.Client.Storage.OutboxRow", b =>
                {
                    // A SQLite INTEGER primary key that is generated on add; new outbox rows get
                    // increasing sequence values.
                    b.Property<long>("Sequence")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER")
                        .HasColumnName("sequence");

                    b.Property<byte>("AadVersion")
                        .HasColumnType("INTEGER")
                        .HasColumnName("aad_version");

                    // The Ancestor* columns are all nullable, so a row can carry no ancestor
                    // snapshot at all.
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

                    // Each operation_id can appear only once; inserting a duplicate fails with a
                    // unique-constraint error.
                    b.HasIndex("OperationId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_operation_id");

                    // At most one outbox row per vault, entity type and entity id; a second
                    // pending change for the same entity has to replace or merge the existing row
                    // instead of adding one.
                    b.HasIndex("VaultId", "EntityType", "EntityId")
                        .IsUnique()
                        .HasDatabaseName("ix_outbox_vault_id_entity_type_entity_id");

                    // This index lets a vault's unparked entries be read in sequence order without
                    // a separate sort.
                    b.HasIndex("VaultId", "IsParked", "Sequence")
                        .HasDatabaseName("ix_outbox_vault_id_is_parked_sequence");

                    b.ToTable("outbox", (string)null);
                });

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

                    // The check constraint keeps this table to at most one row: any id other than
                    // 1 is rejected by SQLite.
                    b.ToTable("remembered_sign_in", (string)null, t =>
                        {
                            t.HasCheckConstraint("ck_remembered_sign_in_singleton", "id = 1");
                        });
                });

            // This holds one sync state row per vault.
            modelBuilder.Entity("CalraVo.Client.Storage.SyncStateRow", b =>
                {
                    b.Property<Guid>("VaultId")
                        .HasColumnType("TEXT")
                        .HasColumnName("vault_id");

                    // The cursor is nullable, so a vault with no stored cursor is represented by
                    // null.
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

                    // This is stored as a signed long, so the skew can be negative as well as
                    // positive.
                    b.Property<long>("ServerTimeSkewMs")
                        .HasColumnType("INTEGER")
                        .HasColumnName("server_time_skew_ms");

                    // Null here is a separate state from any numeric mark value.
                    b.Property<long?>("SweepMark")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_mark");

                    // This column is NOT NULL; rows that existed before the AddSweepMarks
                    // migration hold 0.
                    b.Property<long>("SweepSeenUpTo")
                        .HasColumnType("INTEGER")
                        .HasColumnName("sweep_seen_up_to");

                    b.HasKey("VaultId")
                        .HasName("pk_sync_state");

                    b.ToTable("sync_state", (string)null);
                });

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

                    b.Property<string>("Issuer")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("issuer");

                    b.Property<string>("KdfAlgorithm")
                        .IsRequired()
                        .HasColumnType("TEXT")
                        .HasColumnName("kdf_algorithm");

                    // The KDF cost parameters are stored next to the salt so the same derivation
                    // can be repeated.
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

                    // Like remembered_sign_in, this table can hold only the row with id 1.
                    b.ToTable("unlock_material", (string)null, t =>
                        {
                            t.HasCheckConstraint("ck_unlock_material_singleton", "id = 1");
                        });
                });
#pragma warning restore 612, 618
        }
    }
}
