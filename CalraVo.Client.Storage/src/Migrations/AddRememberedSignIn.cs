/*
 * Creates a remembered_sign_in table holding a sealed refresh token and an update time, and drops
 * it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace CalraVo.Client.Storage.Migrations;

/// <inheritdoc />
public partial class AddRememberedSignIn : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "remembered_sign_in",
            columns: table => new
            {
                id = table.Column<int>(type: "INTEGER", nullable: false),
                sealed_refresh_token = table.Column<byte[]>(type: "BLOB", nullable: false),
                updated_at_utc = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("pk_remembered_sign_in", x => x.id);
                // With the primary key on id, this check allows at most one row: any insert whose
                // id is not 1 fails, so writers must update row 1 in place.
                table.CheckConstraint("ck_remembered_sign_in_singleton", "id = 1");
            });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back deletes any stored token along with the table.
        migrationBuilder.DropTable(
            name: "remembered_sign_in");
    }
}
