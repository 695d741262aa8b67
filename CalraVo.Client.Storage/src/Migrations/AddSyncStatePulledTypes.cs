/*
 * Adds a nullable TEXT column pulled_types to the sync_state table on upgrade and removes it on
 * rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <inheritdoc />
    public partial class AddSyncStatePulledTypes : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing sync_state rows get null for pulled_types.
            migrationBuilder.AddColumn<string>(
                name: "pulled_types",
                table: "sync_state",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rollback discards stored values; reapplying Up brings them back as null.
            migrationBuilder.DropColumn(
                name: "pulled_types",
                table: "sync_state");
        }
    }
}
