/*
 * Adds a non-null boolean hidden column to the vault table on upgrade and removes it on downgrade.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <inheritdoc />
    public partial class AddVaultHidden : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of false fills this non-null column for vault rows that already exist.
            migrationBuilder.AddColumn<bool>(
                name: "hidden",
                table: "vault",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back loses every stored hidden flag, and running Up again sets all vaults
            // back to false.
            migrationBuilder.DropColumn(
                name: "hidden",
                table: "vault");
        }
    }
}
