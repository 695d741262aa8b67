/*
 * Creates, and on rollback drops, the SQLite schema for the client cache context: six tables
 * (conflict, item, outbox, sync_state, unlock_material, vault) and their secondary indexes. Up
 * creates every table first and only then the indexes, because each CreateIndex names a table that
 * must already exist. No foreign keys are declared, so the order of tables within Up and within
 * Down is not forced by references. The partial designer class describes the same tables, keys and
 * indexes through BuildTargetModel, so the two halves must agree.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using CalraVo.Client.Storage;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    [DbContext(typeof(ClientCacheContext))]
    [Migration("20260729080003_InitialCache")]
    public partial class InitialCache : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A conflict row has its own id as key, so any number of rows may point at the same
            // vault_id, entity_type and entity_id triple. Guids are stored as TEXT and bools as
            // 0/1 INTEGER.
            migrationBuilder.CreateTable(
                name: "conflict",
                columns: table => new
                {
                    id = table.Column<Guid>(type: "TEXT", nullable: false),
                    vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entity_type = table.Column<int>(type: "INTEGER", nullable: false),
                    entity_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    kind = table.Column<int>(type: "INTEGER", nullable: false),
                    detail = table.Column<byte[]>(type: "BLOB", nullable: false),
                    detected_at_utc = table.Column<long>(type: "INTEGER", nullable: false),
                    acknowledged = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key is id alone; vault and entity columns are only indexed further down,
                    // without uniqueness.
                    table.PrimaryKey("pk_conflict", x => x.id);
                });

            // Only payload, protected_fields, data_key_id and wrapped_data_key are nullable here,
            // so the schema accepts an item row that has is_deleted set and no content.
            migrationBuilder.CreateTable(
                name: "item",
                columns: table => new
                {
                    vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entity_type = table.Column<int>(type: "INTEGER", nullable: false),
                    entity_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    version = table.Column<int>(type: "INTEGER", nullable: false),
                    change_sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    payload = table.Column<byte[]>(type: "BLOB", nullable: true),
                    protected_fields = table.Column<byte[]>(type: "BLOB", nullable: true),
                    data_key_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                    aad_version = table.Column<byte>(type: "INTEGER", nullable: false),
                    wrapped_data_key = table.Column<byte[]>(type: "BLOB", nullable: true),
                    is_deleted = table.Column<bool>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one item row per (vault_id, entity_type,
                    // entity_id); inserting the same triple again fails, so writers must update
                    // the existing row. With vault_id leading, lookups by vault alone can use this
                    // key too.
                    table.PrimaryKey("pk_item", x => new { x.vault_id, x.entity_type, x.entity_id });
                });

            // Each ancestor_* column mirrors a content column of the same name and is nullable, so
            // an outbox row can be stored with no ancestor values at all.
            migrationBuilder.CreateTable(
                name: "outbox",
                columns: table => new
                {
                    sequence = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    operation_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    entity_type = table.Column<int>(type: "INTEGER", nullable: false),
                    entity_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    operation = table.Column<int>(type: "INTEGER", nullable: false),
                    expected_version = table.Column<int>(type: "INTEGER", nullable: true),
                    payload = table.Column<byte[]>(type: "BLOB", nullable: true),
                    protected_fields = table.Column<byte[]>(type: "BLOB", nullable: true),
                    data_key_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                    aad_version = table.Column<byte>(type: "INTEGER", nullable: false),
                    wrapped_data_key = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ancestor_version = table.Column<int>(type: "INTEGER", nullable: true),
                    ancestor_payload = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ancestor_protected_fields = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ancestor_data_key_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    ancestor_key_generation = table.Column<uint>(type: "INTEGER", nullable: true),
                    ancestor_aad_version = table.Column<byte>(type: "INTEGER", nullable: true),
                    ancestor_wrapped_data_key = table.Column<byte[]>(type: "BLOB", nullable: true),
                    queued_at_utc = table.Column<long>(type: "INTEGER", nullable: false),
                    attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    last_error = table.Column<string>(type: "TEXT", nullable: true),
                    is_parked = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // As a single INTEGER primary key, sequence is the rowid itself, and SQLite
                    // assigns it when an insert supplies none.
                    table.PrimaryKey("pk_outbox", x => x.sequence);
                });

            // One sync_state row per vault. Cursor and both last_*_at_utc columns are nullable, so
            // a row may exist before any pull or push value is recorded.
            migrationBuilder.CreateTable(
                name: "sync_state",
                columns: table => new
                {
                    vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    cursor = table.Column<string>(type: "TEXT", nullable: true),
                    key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                    last_pulled_at_utc = table.Column<long>(type: "INTEGER", nullable: true),
                    last_pushed_at_utc = table.Column<long>(type: "INTEGER", nullable: true),
                    server_time_skew_ms = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // Keyed on vault_id alone; a second row for the same vault is rejected.
                    table.PrimaryKey("pk_sync_state", x => x.vault_id);
                });

            // Only email and display_name are nullable; every kdf_* column and wrapped_private_key
            // must be present when the row is written.
            migrationBuilder.CreateTable(
                name: "unlock_material",
                columns: table => new
                {
                    id = table.Column<int>(type: "INTEGER", nullable: false),
                    server_url = table.Column<string>(type: "TEXT", nullable: false),
                    user_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    issuer = table.Column<string>(type: "TEXT", nullable: false),
                    subject = table.Column<string>(type: "TEXT", nullable: false),
                    email = table.Column<string>(type: "TEXT", nullable: true),
                    display_name = table.Column<string>(type: "TEXT", nullable: true),
                    key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                    wrapped_private_key = table.Column<byte[]>(type: "BLOB", nullable: false),
                    kdf_algorithm = table.Column<string>(type: "TEXT", nullable: false),
                    kdf_salt = table.Column<byte[]>(type: "BLOB", nullable: false),
                    kdf_memory_kibibytes = table.Column<int>(type: "INTEGER", nullable: false),
                    kdf_passes = table.Column<int>(type: "INTEGER", nullable: false),
                    kdf_parallelism = table.Column<int>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key on id works together with the check constraint on the next
                    // line.
                    table.PrimaryKey("pk_unlock_material", x => x.id);
                    // The check rejects any id other than 1, so an insert with id 2 fails. A
                    // second insert with id 1 breaks the primary key instead, so the table holds
                    // at most one row, and changes must update that row.
                    table.CheckConstraint("ck_unlock_material_singleton", "id = 1");
                });

            // team_id and wrapped_vault_key are nullable, so a vault row can be stored without
            // either. name is required.
            migrationBuilder.CreateTable(
                name: "vault",
                columns: table => new
                {
                    vault_id = table.Column<Guid>(type: "TEXT", nullable: false),
                    name = table.Column<string>(type: "TEXT", nullable: false),
                    is_personal = table.Column<bool>(type: "INTEGER", nullable: false),
                    team_id = table.Column<Guid>(type: "TEXT", nullable: true),
                    key_generation = table.Column<uint>(type: "INTEGER", nullable: false),
                    permissions = table.Column<int>(type: "INTEGER", nullable: false),
                    wrapped_vault_key = table.Column<byte[]>(type: "BLOB", nullable: true),
                    rekey_required = table.Column<bool>(type: "INTEGER", nullable: false),
                    updated_at_utc = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // vault_id is the only key; no other table references it through a declared
                    // constraint.
                    table.PrimaryKey("pk_vault", x => x.vault_id);
                });

            // Lets a query select one vault's conflicts by acknowledged flag without scanning
            // other vaults.
            migrationBuilder.CreateIndex(
                name: "ix_conflict_vault_id_acknowledged",
                table: "conflict",
                columns: new[] { "vault_id", "acknowledged" });

            // Not unique, matching the id-keyed conflict table: one entity may have several
            // conflict rows.
            migrationBuilder.CreateIndex(
                name: "ix_conflict_vault_id_entity_type_entity_id",
                table: "conflict",
                columns: new[] { "vault_id", "entity_type", "entity_id" });

            // Puts a vault's items in change_sequence order within the index, so a range read over
            // one vault needs no separate sort.
            migrationBuilder.CreateIndex(
                name: "ix_item_vault_id_change_sequence",
                table: "item",
                columns: new[] { "vault_id", "change_sequence" });

            // Covers reads of one vault's items restricted to a single entity_type.
            migrationBuilder.CreateIndex(
                name: "ix_item_vault_id_entity_type",
                table: "item",
                columns: new[] { "vault_id", "entity_type" });

            // Unique, so a second outbox row with the same operation_id is rejected.
            migrationBuilder.CreateIndex(
                name: "ix_outbox_operation_id",
                table: "outbox",
                column: "operation_id",
                unique: true);

            // Unique, so at most one outbox row exists per entity; queuing another change for an
            // entity that is already queued must update that row or the insert fails.
            migrationBuilder.CreateIndex(
                name: "ix_outbox_vault_id_entity_type_entity_id",
                table: "outbox",
                columns: new[] { "vault_id", "entity_type", "entity_id" },
                unique: true);

            // With is_parked between vault_id and sequence, a query for one vault's unparked rows
            // reads them straight from the index in sequence order.
            migrationBuilder.CreateIndex(
                name: "ix_outbox_vault_id_is_parked_sequence",
                table: "outbox",
                columns: new[] { "vault_id", "is_parked", "sequence" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also drops its indexes, so Down needs no DropIndex calls.
            migrationBuilder.DropTable(
                name: "conflict");

            // Drops the cached items and both of their indexes.
            migrationBuilder.DropTable(
                name: "item");

            // Drops queued outbox rows along with their unique and ordering indexes.
            migrationBuilder.DropTable(
                name: "outbox");

            // Drops per-vault sync_state rows.
            migrationBuilder.DropTable(
                name: "sync_state");

            // Drops the single unlock_material row and its check constraint.
            migrationBuilder.DropTable(
                name: "unlock_material");

            // After this last drop none of the tables created by Up remain.
            migrationBuilder.DropTable(
                name: "vault");
        }
    }
}
