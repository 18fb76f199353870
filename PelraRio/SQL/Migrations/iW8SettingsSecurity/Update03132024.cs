/*
 * Extends the SQL Server schema in one forward step: it adds two columns to ixdeRo_Users, changes
 * the default on the ixdeRo_APIErrorLogs ID column, creates four tables, and then indexes their
 * lookup columns. The steps run in the order written. IXDERO_ExternalApplications is created
 * before IXDERO_DriverExternalKeys so that the latter's foreign key has a target. The foreign keys
 * to ixdeRo_Companies and ixdeRo_Drivers need those tables to exist already when this runs. The
 * indexes come last, once every table they name is in place.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    /// <inheritdoc />
    [DbContext(typeof(iW8SettingsSecurityContext))]
    [Migration("20240313134812_Update 03.13.2024")]
    public partial class Update03132024 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable, so existing user rows get NULL and no default is needed.
            // Code that reads it must allow for users who have no recorded session time.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSessionCreated_UTC",
                table: "ixdeRo_Users",
                type: "datetime2",
                nullable: true);

            // Because the column is NOT NULL, adding it to a table that already has rows needs a
            // default. With false as the default, every existing user starts with mobile delivery
            // turned off until it is set explicitly.
            migrationBuilder.AddColumn<bool>(
                name: "MobileDeliveryEnabled",
                table: "ixdeRo_Users",
                type: "bit",
                nullable: false,
                defaultValue: false);

            // Only the default changes here; the type and nullability stay uniqueidentifier and
            // NOT NULL, so stored ID values are not rewritten. An insert that omits ID receives
            // this one fixed Guid rather than a freshly generated one.
            migrationBuilder.AlterColumn<Guid>(
                name: "ID",
                table: "ixdeRo_APIErrorLogs",
                type: "uniqueidentifier",
                nullable: false,
                defaultValue: new Guid("e58b7215-fd8c-462d-9a85-0dd4069e4511"),
                oldClrType: typeof(Guid),
                oldType: "uniqueidentifier",
                oldDefaultValue: new Guid("9ff5f5d1-3e40-4470-8b41-9964660dc494"));

            // Id (the token) and both timestamps are filled in by the server when an insert omits
            // them. Expiration defaults to the insert time, so a caller that wants a later expiry
            // must supply one; NULL means the token does not expire.
            migrationBuilder.CreateTable(
                name: "IXDERO_APITokens",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false, defaultValueSql: "NEWID()"),
                    Expiration = table.Column<DateTime>(type: "datetime2", nullable: true, defaultValueSql: "GETUTCDATE()"),
                    LastUpdatedTime_UTC = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    Inactive = table.Column<bool>(type: "bit", nullable: false),
                    IP = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: false),
                    UserAgent = table.Column<bool>(type: "bit", nullable: false, defaultValue: false),
                    Created_UTC = table.Column<DateTime>(type: "datetime2", nullable: true),
                    IW8CompanyID = table.Column<int>(type: "int", nullable: false),
                    APITokenType = table.Column<int>(type: "int", nullable: false),
                    LastContact = table.Column<DateTime>(type: "datetime2", nullable: false)
                },
                constraints: table =>
                {
                    // With the NEWID() default on Id, each insert that leaves the key out gets a
                    // new Guid, so inserts from different sources do not need to coordinate key
                    // values.
                    table.PrimaryKey("PK_IXDERO_APITokens", x => x.Id);
                    // Deleting a company row also deletes all of its API tokens through this
                    // cascade. The index on IW8CompanyID created below lets the database find
                    // those rows without scanning the table.
                    table.ForeignKey(
                        name: "FK_iW8Companies_iW8APITokens",
                        column: x => x.IW8CompanyID,
                        principalTable: "ixdeRo_Companies",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table must exist before IXDERO_DriverExternalKeys, whose foreign key points at its
            // Id. Id has no server default, so the inserting code has to supply the Guid.
            migrationBuilder.CreateTable(
                name: "IXDERO_ExternalApplications",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    CreatedDate = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    IW8CompanyID = table.Column<int>(type: "int", nullable: false),
                    ApiKey = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyID = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    LocationID = table.Column<string>(type: "nvarchar(128)", maxLength: 128, nullable: true),
                    BaseApiUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    BaseAuthUrl = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    PIN = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // Because the Id is supplied by the caller, inserting a Guid that is already
                    // present fails on this key instead of creating a second application.
                    table.PrimaryKey("PK_IXDERO_ExternalApplications", x => x.Id);
                    // The cascade means deleting a company removes its external applications.
                    // Through the cascade on IXDERO_DriverExternalKeys, it also removes the driver
                    // keys tied to those applications.
                    table.ForeignKey(
                        name: "FK_IXDERO_ExternalApplications_ixdeRo_Companies_IW8CompanyID",
                        column: x => x.IW8CompanyID,
                        principalTable: "ixdeRo_Companies",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // This table declares no constraints, so neither Token nor IW8LocationID is checked
            // against another table. Created_UTC and LastUpdatedTime_UTC are filled with the
            // current UTC time when an insert omits them.
            migrationBuilder.CreateTable(
                name: "IXDERO_APITokenLocations",
                columns: table => new
                {
                    Token = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IW8LocationID = table.Column<int>(type: "int", nullable: false),
                    Created_UTC = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    LastUpdatedTime_UTC = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    Inactive = table.Column<bool>(type: "bit", nullable: false),
                    Configs = table.Column<string>(type: "nvarchar(max)", nullable: true)
                });

            // Each row links one internal driver, IW8DriverID, to the identifier and name that one
            // external application uses for that driver. Id has no server default and must be
            // supplied on insert.
            migrationBuilder.CreateTable(
                name: "IXDERO_DriverExternalKeys",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Created_UTC = table.Column<DateTime>(type: "datetime2", nullable: false, defaultValueSql: "GETUTCDATE()"),
                    ExternalApplicationID = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    IW8DriverID = table.Column<int>(type: "int", nullable: false),
                    LastUpdatedTime_UTC = table.Column<DateTime>(type: "datetime2", nullable: true),
                    ExternalDriverID = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true),
                    ExternalDriverName = table.Column<string>(type: "nvarchar(256)", maxLength: 256, nullable: true)
                },
                constraints: table =>
                {
                    // Rows are identified only by the caller-supplied Id, so this key alone does
                    // not stop the same driver and application pair from appearing twice.
                    table.PrimaryKey("PK_IXDERO_DriverExternalKeys", x => x.Id);
                    // Deleting an external application removes every driver key recorded for it.
                    table.ForeignKey(
                        name: "FK_IXDERO_DriverExternalKeys_IXDERO_ExternalApplications_ExternalApplicationID",
                        column: x => x.ExternalApplicationID,
                        principalTable: "IXDERO_ExternalApplications",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a driver removes that driver's external keys in every application.
                    table.ForeignKey(
                        name: "FK_IXDERO_DriverExternalKeys_ixdeRo_Drivers_IW8DriverID",
                        column: x => x.IW8DriverID,
                        principalTable: "ixdeRo_Drivers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // Indexes a column that has no foreign key, to speed up lookups of token configuration
            // by location.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_APITokenLocations_IW8LocationID",
                table: "IXDERO_APITokenLocations",
                column: "IW8LocationID");

            // Supports both lookups of a company's tokens and the cascade delete from
            // ixdeRo_Companies.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_APITokens_IW8CompanyID",
                table: "IXDERO_APITokens",
                column: "IW8CompanyID");

            // Supports the cascade from IXDERO_ExternalApplications and lookups of all drivers
            // mapped for one application.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_DriverExternalKeys_ExternalApplicationID",
                table: "IXDERO_DriverExternalKeys",
                column: "ExternalApplicationID");

            // Supports the cascade from ixdeRo_Drivers and lookups of one driver's keys across
            // applications.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_DriverExternalKeys_IW8DriverID",
                table: "IXDERO_DriverExternalKeys",
                column: "IW8DriverID");

            // Supports listing a company's external applications and the cascade delete from
            // ixdeRo_Companies.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_ExternalApplications_IW8CompanyID",
                table: "IXDERO_ExternalApplications",
                column: "IW8CompanyID");
        }
    }
}
