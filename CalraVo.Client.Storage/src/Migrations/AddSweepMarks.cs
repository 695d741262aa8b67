/*
 * Adds the sweep columns to the client cache schema, and Down removes them: a nullable sweep_mark
 * on both sync_state and item, plus a non-null sweep_seen_up_to on sync_state.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <inheritdoc />
    public partial class AddSweepMarks : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<long>(
                name: "sweep_mark",
                table: "sync_state",
                type: "INTEGER",
                nullable: true);

            // Existing sync_state rows need a value for this non-null column, so each one gets 0.
            migrationBuilder.AddColumn<long>(
                name: "sweep_seen_up_to",
                table: "sync_state",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0L);

            // Nullable with no default, so every existing item row starts with no mark.
            migrationBuilder.AddColumn<long>(
                name: "sweep_mark",
                table: "item",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the three columns Up added, and any marks stored in them are lost.
            migrationBuilder.DropColumn(
                name: "sweep_mark",
                table: "sync_state");

            migrationBuilder.DropColumn(
                name: "sweep_seen_up_to",
                table: "sync_state");

            migrationBuilder.DropColumn(
                name: "sweep_mark",
                table: "item");
        }
    }
}
