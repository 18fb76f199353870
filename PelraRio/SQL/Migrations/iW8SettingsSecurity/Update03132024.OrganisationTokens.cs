/*
 * Up builds the schema that ties API tokens to organisations and to locations, and Down takes it
 * apart again. Up first creates the organisation and token tables. It then creates two link tables
 * whose foreign keys point at them, and last adds an index on each link table's second key column.
 * Down drops the link tables before the tables they reference, because the foreign keys would
 * block the drops in any other order.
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The identity seed and step of "1, 1" number rows 1, 2, 3 and so on as they are
            // inserted.
            migrationBuilder.CreateTable(
                name: "IXDERO_Organisation",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IXDERO_Organisation", x => x.ID);
                });

            // TokenUseExpirationDate allows null, so a token row can exist with no expiry value.
            // The table comment is stored with the table in the database metadata.
            migrationBuilder.CreateTable(
                name: "IXDERO_API_Tokens",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    Description = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    TokenUseExpirationDate = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IXDERO_API_Tokens", x => x.ID);
                },
                comment: "IXDERO API Tokens Table");

            // The link tables are created after IXDERO_API_Tokens and IXDERO_Organisation because their
            // foreign keys need those principal tables to exist.
            migrationBuilder.CreateTable(
                name: "IXDERO_API_Token_Organisation",
                columns: table => new
                {
                    Token = table.Column<int>(type: "int", nullable: false),
                    IW8OrganisationUnitId = table.Column<int>(type: "int", nullable: false),
                    UseExpirationDate = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: true)
                },
                constraints: table =>
                {
                    // The composite key lets one token link to many organisations, but each
                    // token–organisation pair only once. Inserting the pair (5, 2) a second time
                    // fails. UseExpirationDate belongs to the pair, not to the token.
                    table.PrimaryKey("PK_IXDERO_API_Token_Organisation", x => new { x.Token, x.IW8OrganisationUnitId });
                    // Deleting a token row deletes all of its organisation links with it.
                    table.ForeignKey(
                        name: "FK_IXDERO_API_Token_Organisation_IXDERO_API_Tokens",
                        column: x => x.Token,
                        principalTable: "IXDERO_API_Tokens",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting an organisation deletes only its link rows. The token rows it was
                    // linked to remain.
                    table.ForeignKey(
                        name: "FK_IXDERO_API_Token_Organisation_IXDERO_Organisation",
                        column: x => x.IW8OrganisationUnitId,
                        principalTable: "IXDERO_Organisation",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "IXDERO_API_Token_Location",
                columns: table => new
                {
                    Token = table.Column<int>(type: "int", nullable: false),
                    IW8LocationID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The same pair rule holds here: a token can reach many locations, but it can
                    // link to each location at most once.
                    table.PrimaryKey("PK_IXDERO_API_Token_Location", x => new { x.Token, x.IW8LocationID });
                    table.ForeignKey(
                        name: "FK_IXDERO_API_Token_Location_IXDERO_API_Tokens_Token",
                        column: x => x.Token,
                        principalTable: "IXDERO_API_Tokens",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // ixdeRo_Locations is not created here, so it must already exist with an int ID
                    // column before this migration runs. Deleting a location cascades to remove
                    // its token links.
                    table.ForeignKey(
                        name: "FK_IXDERO_API_Token_Location_ixdeRo_Locations_IW8LocationID",
                        column: x => x.IW8LocationID,
                        principalTable: "ixdeRo_Locations",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The composite key starts with Token, so a lookup by organisation alone cannot seek
            // on it. This index covers queries such as finding every token linked to organisation
            // 2.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_API_Token_Organisation_IW8OrganisationUnitId",
                table: "IXDERO_API_Token_Organisation",
                column: "IW8OrganisationUnitId");

            // This index serves lookups by location for the same reason, since Token leads the
            // composite key.
            migrationBuilder.CreateIndex(
                name: "IX_IXDERO_API_Token_Location_IW8LocationID",
                table: "IXDERO_API_Token_Location",
                column: "IW8LocationID");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The link tables are dropped first because their foreign keys reference the token and
            // organisation tables. Dropping IXDERO_API_Tokens while links still point at it would
            // fail. The locations table is not touched.
            migrationBuilder.DropTable(
                name: "IXDERO_API_Token_Location");

            migrationBuilder.DropTable(
                name: "IXDERO_API_Token_Organisation");

            // Neither principal table references the other, so these last two drops could run in
            // either order.
            migrationBuilder.DropTable(
                name: "IXDERO_Organisation");

            migrationBuilder.DropTable(
                name: "IXDERO_API_Tokens");
        }
    }
}
