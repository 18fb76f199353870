using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    public partial class Initial : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ixdeRo_APIErrorLogs");

            migrationBuilder.DropTable(
                name: "ixdeRo_DriverLocations");

            migrationBuilder.DropTable(
                name: "ixdeRo_News");

            migrationBuilder.DropTable(
                name: "ixdeRo_Reports");

            migrationBuilder.DropTable(
                name: "ixdeRo_Scales");

            migrationBuilder.DropTable(
                name: "ixdeRo_Scripts");

            migrationBuilder.DropTable(
                name: "ixdeRo_Sessions");

            migrationBuilder.DropTable(
                name: "ixdeRo_UserCompanies");

            migrationBuilder.DropTable(
                name: "ixdeRo_UserDepartments");

            migrationBuilder.DropTable(
                name: "ixdeRo_UserLocations");

            migrationBuilder.DropTable(
                name: "ixdeRo_UserPermissions");

            migrationBuilder.DropTable(
                name: "ixdeRo_UserSettings");

            migrationBuilder.DropTable(
                name: "IW8DriverVehicleLocations");

            migrationBuilder.DropTable(
                name: "IW8PageAnalytics");

            migrationBuilder.DropTable(
                name: "ixdeRo_Drivers");

            migrationBuilder.DropTable(
                name: "ixdeRo_Locations");

            migrationBuilder.DropTable(
                name: "ixdeRo_Users");

            migrationBuilder.DropTable(
                name: "ixdeRo_Companies");
        }
    }
}
