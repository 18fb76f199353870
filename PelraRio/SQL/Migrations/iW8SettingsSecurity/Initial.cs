/*
 * EF Core migration whose Up step builds the settings and security schema on SQL Server:
 * companies, locations, users and drivers with their link tables, plus error logs, sessions, news,
 * reports, scales, scripts and page analytics. Tables with no foreign keys are created first and
 * the tables that reference them after, because SQL Server rejects a foreign key to a table that
 * does not exist yet; the indexes on the link columns come last. Most tables share an int identity
 * ID and RecordCreated, RecordEdited and RecordDeleted columns, and every text column is
 * nvarchar(max). The DbContext attribute ties the migration to iW8SettingsSecurityContext.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using PelraRio.SQL.Databases.iW8SettingsSecurity;

#nullable disable

namespace PelraRio.SQL.Migrations.iW8SettingsSecurity
{
    /// <inheritdoc />
    [DbContext(typeof(iW8SettingsSecurityContext))]
    [Migration("20221121131043_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Companies has no foreign keys, so it can be created first; Locations and
            // UserCompanies both reference its ID. APIAccess is a required bit, so every company
            // row holds true or false.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Companies",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    APIAccess = table.Column<bool>(type: "bit", nullable: false),
                    LogoImage = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The primary key constraint gets the name PK_ plus the table name, and a
                    // later migration must use that exact name to drop or change the key. With no
                    // clustered option given, SQL Server makes the primary key clustered by
                    // default.
                    table.PrimaryKey("PK_ixdeRo_Companies", x => x.ID);
                });

            // Drivers is also independent, and both DriverLocations and IW8DriverVehicleLocations
            // point at it. Its RefNo is nvarchar(max), whereas Users, Locations and News store
            // RefNo as int.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Drivers",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RefNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RegNo = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Every driver link table cascades from this key, so removing a driver row
                    // also removes its location and vehicle links.
                    table.PrimaryKey("PK_ixdeRo_Drivers", x => x.ID);
                });

            // Users has no foreign keys even though CompanyID is a required int; in this migration
            // that column gets neither a constraint nor an index. API_Password is varbinary(max),
            // the only binary column created here. Like all the text columns, Email is
            // nvarchar(max), which SQL Server cannot use as an index key, so a lookup or unique
            // index on it would first need a bounded length.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Users",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RefNo = table.Column<int>(type: "int", nullable: true),
                    Email = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Password = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    API_Password = table.Column<byte[]>(type: "varbinary(max)", nullable: true),
                    FirstName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastName = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CompanyID = table.Column<int>(type: "int", nullable: false),
                    Guid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    IW8Permissions = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // Five later tables reference this key with cascade delete: UserCompanies,
                    // UserDepartments, UserPermissions, UserSettings and UserLocations.
                    table.PrimaryKey("PK_ixdeRo_Users", x => x.ID);
                });

            // Locations is created after Companies because its CompanyID carries a foreign key to
            // that table. EnableUnmanned is the only nullable bit among these tables, and iW8Type
            // is a required int.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Locations",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    CompanyID = table.Column<int>(type: "int", nullable: false),
                    RefNo = table.Column<int>(type: "int", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Guid = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    CDNURL = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    ConnString = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address1 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Address2 = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    City = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    State = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Postcode = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    EnableUnmanned = table.Column<bool>(type: "bit", nullable: true),
                    iW8Type = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_Locations", x => x.ID);
                    // Restrict means a company row cannot be deleted while any location still
                    // refers to it: the delete fails instead of removing the locations, unlike the
                    // cascading keys in the later tables.
                    table.ForeignKey(
                        name: "FK_ixdeRo_Locations_ixdeRo_Companies_CompanyID",
                        column: x => x.CompanyID,
                        principalTable: "ixdeRo_Companies",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Restrict);
                });

            // APIErrorLogs keys on a uniqueidentifier that has a column default instead of an
            // identity, and it records the request and response times as datetimeoffset.
            // RequestUserID and RequestLocationID are nullable ints with no foreign key, so log
            // rows outlive the users and locations they mention.
            migrationBuilder.CreateTable(
                name: "ixdeRo_APIErrorLogs",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "uniqueidentifier", nullable: false, defaultValue: new Guid("9ff5f5d1-3e40-4470-8b41-9964660dc494")),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RequestTime = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    RequestMethod = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RequestURI = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RequestBody = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    RequestUserID = table.Column<int>(type: "int", nullable: true),
                    RequestLocationID = table.Column<int>(type: "int", nullable: true),
                    ResponseTime = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    ResponseCode = table.Column<int>(type: "int", nullable: false),
                    ResponseBody = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // No index besides the primary key is created, so reading logs by time or by
                    // user scans the table.
                    table.PrimaryKey("PK_ixdeRo_APIErrorLogs", x => x.ID);
                });

            // News rows carry a required RefNo and a required NewsType int, with title and body
            // text; no other table refers to them.
            migrationBuilder.CreateTable(
                name: "ixdeRo_News",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RefNo = table.Column<int>(type: "int", nullable: false),
                    Title = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Body = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    NewsType = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_News", x => x.ID);
                });

            // Reports holds only a name beside the common columns.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Reports",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_Reports", x => x.ID);
                });

            // Scales stores CompanyID and LocationID as required ints without foreign keys or
            // indexes, so deleting a company or location leaves its scale rows in place. Weight is
            // decimal(18,2), which allows at most 16 digits before the point and 2 after, so
            // 1234.5 is stored as 1234.50.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Scales",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    CompanyID = table.Column<int>(type: "int", nullable: false),
                    LocationID = table.Column<int>(type: "int", nullable: false),
                    ScaleId = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Name = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Unit = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Weight = table.Column<decimal>(type: "decimal(18,2)", precision: 18, scale: 2, nullable: true),
                    Status = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    LastContact = table.Column<DateTime>(type: "datetime2", nullable: true)
                },
                constraints: table =>
                {
                    // LastContact and Status are nullable, so a scale row can exist before any
                    // reading has been stored.
                    table.PrimaryKey("PK_ixdeRo_Scales", x => x.ID);
                });

            // Scripts pairs a ScriptKey with script text and optional company, location and user
            // ids, none of them constrained. ScriptKey is nvarchar(max), so it cannot be given a
            // unique index as it stands.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Scripts",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    ScriptKey = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    Script = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    iW8CompanyID = table.Column<int>(type: "int", nullable: true),
                    iW8LocationID = table.Column<int>(type: "int", nullable: true),
                    iW8UserID = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // Nothing here stops two script rows from sharing the same ScriptKey.
                    table.PrimaryKey("PK_ixdeRo_Scripts", x => x.ID);
                });

            // Sessions has no identity and no default on its uniqueidentifier ID, so every insert
            // must supply the ID itself. Issued, LastContact and Expires are all required
            // datetime2 values, and SessionAccountId is nullable with no foreign key.
            migrationBuilder.CreateTable(
                name: "ixdeRo_Sessions",
                columns: table => new
                {
                    ID = table.Column<Guid>(type: "uniqueidentifier", nullable: false),
                    Issued = table.Column<DateTime>(type: "datetime2", nullable: false),
                    LastContact = table.Column<DateTime>(type: "datetime2", nullable: false),
                    Expires = table.Column<DateTime>(type: "datetime2", nullable: false),
                    SessionType = table.Column<int>(type: "int", nullable: false),
                    SessionAccountType = table.Column<int>(type: "int", nullable: false),
                    SessionAccountId = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    // Rows whose Expires time has passed are not removed by any constraint here;
                    // they stay until deleted.
                    table.PrimaryKey("PK_ixdeRo_Sessions", x => x.ID);
                });

            // IW8PageAnalytics names its key Id rather than ID, stores RecordCreated as
            // datetimeoffset, and has no RecordEdited or RecordDeleted columns.
            migrationBuilder.CreateTable(
                name: "IW8PageAnalytics",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTimeOffset>(type: "datetimeoffset", nullable: false),
                    IW8UserId = table.Column<int>(type: "int", nullable: true),
                    IW8LocationId = table.Column<int>(type: "int", nullable: true),
                    PageURI = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PagePath = table.Column<string>(type: "nvarchar(max)", nullable: true),
                    PageFriendlyName = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    // The user and location ids in this table are unconstrained, so analytics rows
                    // outlive the records they name.
                    table.PrimaryKey("PK_IW8PageAnalytics", x => x.Id);
                });

            // UserCompanies is a join table between users and companies, and it is created only
            // after both of the tables it references.
            migrationBuilder.CreateTable(
                name: "ixdeRo_UserCompanies",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    UserID = table.Column<int>(type: "int", nullable: false),
                    CompanyID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    // The join row has its own identity key rather than a composite of UserID and
                    // CompanyID.
                    table.PrimaryKey("PK_ixdeRo_UserCompanies", x => x.ID);
                    // Cascade means deleting a company deletes its UserCompanies rows.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserCompanies_ixdeRo_Companies_CompanyID",
                        column: x => x.CompanyID,
                        principalTable: "ixdeRo_Companies",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a user likewise removes its company links, so a link row can
                    // disappear from either side.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserCompanies_ixdeRo_Users_UserID",
                        column: x => x.UserID,
                        principalTable: "ixdeRo_Users",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserDepartments holds LocationID and DepartmentID as required ints with no foreign
            // keys; only UserID is constrained.
            migrationBuilder.CreateTable(
                name: "ixdeRo_UserDepartments",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    UserID = table.Column<int>(type: "int", nullable: false),
                    LocationID = table.Column<int>(type: "int", nullable: false),
                    DepartmentID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_UserDepartments", x => x.ID);
                    // Deleting a user removes that user's department rows.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserDepartments_ixdeRo_Users_UserID",
                        column: x => x.UserID,
                        principalTable: "ixdeRo_Users",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserPermissions holds only the owning UserID beside the common columns.
            migrationBuilder.CreateTable(
                name: "ixdeRo_UserPermissions",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    UserID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_UserPermissions", x => x.ID);
                    // Cascade ties each permission row's lifetime to its user.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserPermissions_ixdeRo_Users_UserID",
                        column: x => x.UserID,
                        principalTable: "ixdeRo_Users",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserSettings references a user; the default company, location and department ids and
            // the customer portal account, driver and vehicle ids are all nullable ints with no
            // constraint.
            migrationBuilder.CreateTable(
                name: "ixdeRo_UserSettings",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RefNo = table.Column<int>(type: "int", nullable: true),
                    UserID = table.Column<int>(type: "int", nullable: false),
                    DefaultCompanyId = table.Column<int>(type: "int", nullable: true),
                    DefaultLocationId = table.Column<int>(type: "int", nullable: true),
                    DefaultDepartmentId = table.Column<int>(type: "int", nullable: true),
                    CustomerPortalAccountID = table.Column<int>(type: "int", nullable: true),
                    CustomerPortalDriverID = table.Column<int>(type: "int", nullable: true),
                    CustomerPortalVehicleID = table.Column<int>(type: "int", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_UserSettings", x => x.ID);
                    // Cascade removes a user's settings rows along with the user.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserSettings_ixdeRo_Users_UserID",
                        column: x => x.UserID,
                        principalTable: "ixdeRo_Users",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // DriverLocations is created after both Drivers and Locations, which it references.
            // CompanyID is required and is indexed further down, but it has no foreign key.
            migrationBuilder.CreateTable(
                name: "ixdeRo_DriverLocations",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    DriverID = table.Column<int>(type: "int", nullable: false),
                    LocationID = table.Column<int>(type: "int", nullable: false),
                    CompanyID = table.Column<int>(type: "int", nullable: false),
                    AccountPermissions = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_DriverLocations", x => x.ID);
                    // Deleting a driver removes that driver's location links.
                    table.ForeignKey(
                        name: "FK_ixdeRo_DriverLocations_ixdeRo_Drivers_DriverID",
                        column: x => x.DriverID,
                        principalTable: "ixdeRo_Drivers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a location removes these rows too. Because Locations restricts
                    // company deletes, this cascade never starts from deleting a company.
                    table.ForeignKey(
                        name: "FK_ixdeRo_DriverLocations_ixdeRo_Locations_LocationID",
                        column: x => x.LocationID,
                        principalTable: "ixdeRo_Locations",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // UserLocations links users to locations with an optional RefNo and AccountPermissions
            // text.
            migrationBuilder.CreateTable(
                name: "ixdeRo_UserLocations",
                columns: table => new
                {
                    ID = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    RefNo = table.Column<int>(type: "int", nullable: true),
                    UserID = table.Column<int>(type: "int", nullable: false),
                    LocationID = table.Column<int>(type: "int", nullable: false),
                    AccountPermissions = table.Column<string>(type: "nvarchar(max)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ixdeRo_UserLocations", x => x.ID);
                    // Cascade from Locations: deleting a location removes its user links.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserLocations_ixdeRo_Locations_LocationID",
                        column: x => x.LocationID,
                        principalTable: "ixdeRo_Locations",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from Users: deleting a user removes its location links.
                    table.ForeignKey(
                        name: "FK_ixdeRo_UserLocations_ixdeRo_Users_UserID",
                        column: x => x.UserID,
                        principalTable: "ixdeRo_Users",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // IW8DriverVehicleLocations links a driver and a location to a vehicle through columns
            // prefixed ixdeRo_ and W8_. W8_VehicleID is a required int with no foreign key or
            // index.
            migrationBuilder.CreateTable(
                name: "IW8DriverVehicleLocations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "int", nullable: false)
                        .Annotation("SqlServer:Identity", "1, 1"),
                    RecordCreated = table.Column<DateTime>(type: "datetime2", nullable: false),
                    RecordEdited = table.Column<DateTime>(type: "datetime2", nullable: true),
                    RecordDeleted = table.Column<bool>(type: "bit", nullable: false),
                    ixdeRo_DriverID = table.Column<int>(type: "int", nullable: false),
                    ixdeRo_LocationID = table.Column<int>(type: "int", nullable: false),
                    W8_VehicleID = table.Column<int>(type: "int", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_IW8DriverVehicleLocations", x => x.Id);
                    // Deleting a driver removes that driver's vehicle links.
                    table.ForeignKey(
                        name: "FK_IW8DriverVehicleLocations_ixdeRo_Drivers_ixdeRo_DriverID",
                        column: x => x.ixdeRo_DriverID,
                        principalTable: "ixdeRo_Drivers",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                    // Deleting a location removes them as well.
                    table.ForeignKey(
                        name: "FK_IW8DriverVehicleLocations_ixdeRo_Locations_ixdeRo_LocationID",
                        column: x => x.ixdeRo_LocationID,
                        principalTable: "ixdeRo_Locations",
                        principalColumn: "ID",
                        onDelete: ReferentialAction.Cascade);
                });

            // The indexes are added once every table exists. Each foreign-key column gets a
            // non-unique index, so joins and cascade deletes from the principal table can find
            // dependent rows without scanning.
            migrationBuilder.CreateIndex(
                name: "IX_IW8DriverVehicleLocations_ixdeRo_DriverID",
                table: "IW8DriverVehicleLocations",
                column: "ixdeRo_DriverID");

            // This index serves the location-side cascade of the same table.
            migrationBuilder.CreateIndex(
                name: "IX_IW8DriverVehicleLocations_ixdeRo_LocationID",
                table: "IW8DriverVehicleLocations",
                column: "ixdeRo_LocationID");

            // DriverLocations.CompanyID is indexed even though it has no foreign key, so filtering
            // driver links by company can use a seek.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_DriverLocations_CompanyID",
                table: "ixdeRo_DriverLocations",
                column: "CompanyID");

            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_DriverLocations_DriverID",
                table: "ixdeRo_DriverLocations",
                column: "DriverID");

            // None of these indexes is unique, so nothing here stops the same driver and location
            // pair from being stored twice.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_DriverLocations_LocationID",
                table: "ixdeRo_DriverLocations",
                column: "LocationID");

            // This index serves the Restrict check on Locations, which looks up locations by
            // CompanyID whenever a company delete is attempted.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_Locations_CompanyID",
                table: "ixdeRo_Locations",
                column: "CompanyID");

            // UserCompanies gets one index per side and no composite unique index, so a user and
            // company pair may repeat.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserCompanies_CompanyID",
                table: "ixdeRo_UserCompanies",
                column: "CompanyID");

            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserCompanies_UserID",
                table: "ixdeRo_UserCompanies",
                column: "UserID");

            // Only UserID is indexed in UserDepartments, matching its only foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserDepartments_UserID",
                table: "ixdeRo_UserDepartments",
                column: "UserID");

            // This index supports the cascade from Locations into UserLocations.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserLocations_LocationID",
                table: "ixdeRo_UserLocations",
                column: "LocationID");

            // This index supports the cascade from Users into UserLocations.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserLocations_UserID",
                table: "ixdeRo_UserLocations",
                column: "UserID");

            // The index is not unique, so one user may have many permission rows.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserPermissions_UserID",
                table: "ixdeRo_UserPermissions",
                column: "UserID");

            // UserSettings is indexed on UserID but not uniquely, so nothing here limits a user to
            // a single settings row.
            migrationBuilder.CreateIndex(
                name: "IX_ixdeRo_UserSettings_UserID",
                table: "ixdeRo_UserSettings",
                column: "UserID");
        }
    }
}
