/*
 * Adds two nullable columns to the single-row unlock_material table on upgrade and removes them on
 * downgrade. The existing row gets NULL in both, so nothing has to be backfilled.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace CalraVo.Client.Storage.Migrations
{
    /// <inheritdoc />
    public partial class AddDeviceWrap : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so the existing row (id = 1) reads NULL here until a
            // device id is stored.
            migrationBuilder.AddColumn<Guid>(
                name: "device_id",
                table: "unlock_material",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<byte[]>(
                name: "device_wrapped_private_key",
                table: "unlock_material",
                type: "BLOB",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards any stored device id and device-wrapped private key.
            migrationBuilder.DropColumn(
                name: "device_id",
                table: "unlock_material");

            migrationBuilder.DropColumn(
                name: "device_wrapped_private_key",
                table: "unlock_material");
        }
    }
}
