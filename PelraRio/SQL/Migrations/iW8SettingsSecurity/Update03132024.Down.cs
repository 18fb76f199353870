/*
 * Reverts this migration's schema change when it is rolled back: four tables are dropped, two
 * columns are removed from the users table, and the error log ID column gets its earlier default
 * back.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    /// <inheritdoc />
    public partial class Update03132024 : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table discards every row in it, so rolling back loses that stored data.
            migrationBuilder.DropTable(
                name: "IXDERO_APITokenLocations");

            migrationBuilder.DropTable(
                name: "IXDERO_DriverExternalKeys");

            migrationBuilder.DropTable(
                name: "IXDERO_APITokens");

            migrationBuilder.DropTable(
                name: "IXDERO_ExternalApplications");

            // Removing these columns discards their values for every user row.
            migrationBuilder.DropColumn(
                name: "LastSessionCreated_UTC",
                table: "ixdeRo_Users");

            migrationBuilder.DropColumn(
                name: "MobileDeliveryEnabled",
                table: "ixdeRo_Users");

            // Only the default changes; the column stays a non-null uniqueidentifier, and because
            // the default is one constant, rows inserted without an ID all get that same value.
            migrationBuilder.AlterColumn<Guid>(
                name: "ID",
                table: "ixdeRo_APIErrorLogs",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("9ff5f5d1-3e40-4470-8b41-9964660dc494"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldDefaultValue: new Guid("e58b7215-fd8c-462d-9a85-0dd4069e4511"));
        }
    }
}
