/*
 * The EF Core context of the settings and security database, which maps each entity to its table
 * and sets up the keys between companies, locations, users, drivers, API tokens and external
 * applications. EF Core runs OnModelCreating when it builds the model, so any change there affects
 * every query and save made through this context. Most tables keep the property names as column
 * names and only rename Id to ID. Some tables store properties under column names that differ from
 * them, and each of those columns is named one by one. The provider and connection come from the
 * options passed to the constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    /// <summary>
    /// The central settings and security database: companies, locations, users, drivers, sessions
    /// and API tokens. Its schema is made by the migrations in Migrations/iW8SettingsSecurity.
    /// </summary>
    public partial class iW8SettingsSecurityContext : DbContext
    {
        /// <summary>
        /// The context sets no provider or connection of its own. The NEWID() and GETUTCDATE()
        /// defaults below are SQL Server functions.
        /// </summary>
        public iW8SettingsSecurityContext(DbContextOptions<iW8SettingsSecurityContext> options)
            : base(options)
        {
        }

        /// <summary>
        /// Each set is one table; the table names differ from the set names and are set with
        /// ToTable below.
        /// </summary>
        public virtual DbSet<IW8Companies> IW8Companies { get; set; }
        public virtual DbSet<IW8Locations> IW8Locations { get; set; }
        public virtual DbSet<IW8Users> IW8Users { get; set; }
        public virtual DbSet<IW8UserCompanies> IW8UserCompanies { get; set; }
        public virtual DbSet<IW8UserLocations> IW8UserLocations { get; set; }
        public virtual DbSet<IW8UserSettings> IW8UserSettings { get; set; }
        public virtual DbSet<IW8Drivers> IW8Drivers { get; set; }
        public virtual DbSet<IW8DriverLocations> IW8DriverLocations { get; set; }
        public virtual DbSet<iW8DriverVehicleLocation> IW8DriverVehicleLocations { get; set; }
        public virtual DbSet<IW8Scales> IW8Scales { get; set; }
        public virtual DbSet<IW8Scripts> IW8Scripts { get; set; }
        public virtual DbSet<IW8Session> IW8Sessions { get; set; }
        public virtual DbSet<IW8News> IW8News { get; set; }
        public virtual DbSet<IW8APIErrorLog> IW8APIErrorLogs { get; set; }
        public virtual DbSet<IW8PageAnalytics> IW8PageAnalytics { get; set; }
        public virtual DbSet<IW8APIToken> IW8APITokens { get; set; }
        public virtual DbSet<IW8APITokenLocations> IW8APITokenLocations { get; set; }
        public virtual DbSet<IW8ExternalApplication> IW8ExternalApplications { get; set; }
        public virtual DbSet<IW8DriverExternalKey> IW8DriverExternalKeys { get; set; }

        /// <summary>
        /// Each block maps one entity. EF derives any column not named here from the property name.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<IW8Companies>(entity =>
            {
                entity.ToTable("ixdeRo_Companies");

                // Renames only the column; EF still takes Id as the key by convention.
                entity.Property(e => e.Id).HasColumnName("ID");
            });

            modelBuilder.Entity<IW8Locations>(entity =>
            {
                // Table names are given one by one because they differ from the class names.
                entity.ToTable("ixdeRo_Locations");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.CompanyId).HasColumnName("CompanyID");
                entity.Property(e => e.Cdnurl).HasColumnName("CDNURL");

                // A company that still has locations cannot be deleted.
                entity.HasOne(e => e.Company)
                    .WithMany(p => p.Locations)
                    .HasForeignKey(e => e.CompanyId)
                    .OnDelete(DeleteBehavior.Restrict);
            });

            modelBuilder.Entity<IW8Users>(entity =>
            {
                entity.ToTable("ixdeRo_Users");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.CompanyId).HasColumnName("CompanyID");
            });

            // Link rows carry their own Id: a soft-deleted link and its replacement may stand side
            // by side for the same user and company or location.
            modelBuilder.Entity<IW8UserCompanies>(entity =>
            {
                entity.ToTable("ixdeRo_UserCompanies");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.UserId).HasColumnName("UserID");
                entity.Property(e => e.CompanyId).HasColumnName("CompanyID");

                // The user's Companies list is the other end. Because UserId is a required int,
                // deleting a user through EF cascades to its company links.
                entity.HasOne(e => e.User)
                    .WithMany(p => p.Companies)
                    .HasForeignKey(e => e.UserId);

                // WithMany() without a list: IW8Companies has no collection of user links, so only
                // this side navigates.
                entity.HasOne(e => e.Company)
                    .WithMany()
                    .HasForeignKey(e => e.CompanyId);
            });

            modelBuilder.Entity<IW8UserLocations>(entity =>
            {
                entity.ToTable("ixdeRo_UserLocations");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.UserId).HasColumnName("UserID");
                entity.Property(e => e.LocationId).HasColumnName("LocationID");

                entity.HasOne(e => e.User)
                    .WithMany(p => p.Locations)
                    .HasForeignKey(e => e.UserId);

                // The same one-sided link as above: a location keeps no list of its user links.
                entity.HasOne(e => e.Location)
                    .WithMany()
                    .HasForeignKey(e => e.LocationId);
            });

            modelBuilder.Entity<IW8UserSettings>(entity =>
            {
                entity.ToTable("ixdeRo_UserSettings");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.UserId).HasColumnName("UserID");

                // Each user lists its settings rows through UserSettings; nothing here limits a
                // user to one row.
                entity.HasOne(e => e.User)
                    .WithMany(p => p.UserSettings)
                    .HasForeignKey(e => e.UserId);
            });

            // Mapped even though the context has no set for it; EF reaches these rows through
            // IW8Users.Permissions.
            modelBuilder.Entity<IW8UserPermissions>(entity =>
            {
                entity.ToTable("ixdeRo_UserPermissions");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.UserId).HasColumnName("UserID");

                entity.HasOne(e => e.User)
                    .WithMany(p => p.Permissions)
                    .HasForeignKey(e => e.UserId);
            });

            modelBuilder.Entity<IW8Drivers>(entity =>
            {
                entity.ToTable("ixdeRo_Drivers");

                entity.Property(e => e.Id).HasColumnName("ID");
            });

            modelBuilder.Entity<IW8DriverLocations>(entity =>
            {
                entity.ToTable("ixdeRo_DriverLocations");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.DriverId).HasColumnName("DriverID");
                entity.Property(e => e.LocationId).HasColumnName("LocationID");
                entity.Property(e => e.CompanyId).HasColumnName("CompanyID");

                // The driver's Locations list is the other end; deleting a driver through EF
                // cascades to these links because DriverId is required.
                entity.HasOne(e => e.Driver)
                    .WithMany(p => p.Locations)
                    .HasForeignKey(e => e.DriverId);

                entity.HasOne(e => e.Location)
                    .WithMany()
                    .HasForeignKey(e => e.LocationId);

                // The database holds no key on CompanyID: rows may be saved without a company.
                entity.HasOne(e => e.Company)
                    .WithMany()
                    .HasForeignKey(e => e.CompanyId)
                    .OnDelete(DeleteBehavior.ClientNoAction);
            });

            // This table keeps the property names as column names, so no column is renamed.
            modelBuilder.Entity<iW8DriverVehicleLocation>(entity =>
            {
                entity.ToTable("IW8DriverVehicleLocations");

                // HasOne<IW8Drivers>() with no navigation: the row holds only ixdeRo_DriverID, and
                // the driver reaches it through VehicleLocations.
                entity.HasOne<IW8Drivers>()
                    .WithMany(p => p.VehicleLocations)
                    .HasForeignKey(e => e.ixdeRo_DriverID);

                // The location keeps no list of these rows, as with the user and driver location
                // links.
                entity.HasOne(e => e.Location)
                    .WithMany()
                    .HasForeignKey(e => e.ixdeRo_LocationID);
            });

            modelBuilder.Entity<IW8Scales>(entity =>
            {
                entity.ToTable("ixdeRo_Scales");

                entity.Property(e => e.Id).HasColumnName("ID");
                entity.Property(e => e.CompanyId).HasColumnName("CompanyID");
                entity.Property(e => e.LocationId).HasColumnName("LocationID");
                // Weight is stored with 18 digits, two of them after the point.
                entity.Property(e => e.Weight).HasPrecision(18, 2);
            });

            modelBuilder.Entity<IW8Scripts>(entity =>
            {
                entity.ToTable("ixdeRo_Scripts");

                entity.Property(e => e.Id).HasColumnName("ID");
            });

            // No key to users or drivers: SessionAccountId holds either, by SessionAccountType.
            modelBuilder.Entity<IW8Session>(entity =>
            {
                entity.ToTable("ixdeRo_Sessions");

                entity.Property(e => e.Id).HasColumnName("ID");
            });

            modelBuilder.Entity<IW8News>(entity =>
            {
                entity.ToTable("ixdeRo_News");

                entity.Property(e => e.Id).HasColumnName("ID");
            });

            modelBuilder.Entity<IW8APIErrorLog>(entity =>
            {
                entity.ToTable("ixdeRo_APIErrorLogs");

                entity.HasKey(e => e.ID);
            });

            modelBuilder.Entity<IW8PageAnalytics>(entity =>
            {
                // Only the table is named; columns take the property names, and Id is the key by
                // convention.
                entity.ToTable("IW8PageAnalytics");
            });

            // The four IXDERO_ tables come from the Update 03.13.2024 migration, whose column names
            // differ from the property names; the columns are mapped here one by one.
            modelBuilder.Entity<IW8APIToken>(entity =>
            {
                entity.ToTable("IXDERO_APITokens");

                // The key is Token rather than an Id property, so it must be declared; its column
                // is Id.
                entity.HasKey(e => e.Token);

                entity.Property(e => e.Token)
                    .HasColumnName("Id")
                    .HasDefaultValueSql("NEWID()");
                entity.Property(e => e.Expires).HasColumnName("Expiration");
                // Because EF treats a default DateTime as unset, an unset RecordEdited is left out
                // of the insert and filled with the database's UTC time.
                entity.Property(e => e.RecordEdited)
                    .HasColumnName("LastUpdatedTime_UTC")
                    .HasDefaultValueSql("GETUTCDATE()");
                entity.Property(e => e.RecordDeleted).HasColumnName("Inactive");
                entity.Property(e => e.Name)
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnName("IP");
                entity.Property(e => e.IsSuspended).HasColumnName("UserAgent");
                entity.Property(e => e.RecordCreated).HasColumnName("Created_UTC");
                entity.Property(e => e.CreatedByID).HasColumnName("APITokenType");

                // Required key to the company, with the constraint named
                // FK_iW8Companies_iW8APITokens rather than EF's generated name; the company keeps
                // no list of tokens.
                entity.HasOne(e => e.Company)
                    .WithMany()
                    .HasForeignKey(e => e.IW8CompanyID)
                    .HasConstraintName("FK_iW8Companies_iW8APITokens");
            });

            modelBuilder.Entity<IW8APITokenLocations>(entity =>
            {
                entity.ToTable("IXDERO_APITokenLocations");

                // Composite key: a token has at most one row per location, so adding the same
                // location twice to one token fails when tracked or saved.
                entity.HasKey(e => new { e.Token, e.IW8LocationID });

                // The token's role JSON at the location lives in the Configs column.
                entity.Property(e => e.AccountPermissions).HasColumnName("Configs");
                // Not null without a default, so it is always written (false).
                entity.Property<bool>("Inactive");

                // Deleting a token through EF cascades to its location rows, since Token is a
                // required key.
                entity.HasOne(e => e.TokenDetails)
                    .WithMany(p => p.Locations)
                    .HasForeignKey(e => e.Token);

                entity.HasOne(e => e.Location)
                    .WithMany()
                    .HasForeignKey(e => e.IW8LocationID);
            });

            modelBuilder.Entity<IW8ExternalApplication>(entity =>
            {
                entity.ToTable("IXDERO_ExternalApplications");

                // An unset RecordCreated is left to the database, which writes the current UTC
                // time to CreatedDate.
                entity.Property(e => e.RecordCreated)
                    .HasColumnName("CreatedDate")
                    .HasDefaultValueSql("GETUTCDATE()");
                // InstanceName is the one text value every application has, so it takes the only
                // not-null text column.
                entity.Property(e => e.InstanceName)
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnName("ApiKey");
                entity.Property(e => e.APIToken).HasColumnName("Name");
                entity.Property(e => e.Username)
                    .HasMaxLength(128)
                    .HasColumnName("CompanyID");
                entity.Property(e => e.Password)
                    .HasMaxLength(128)
                    .HasColumnName("LocationID");
                entity.Property(e => e.InstanceURI)
                    .HasMaxLength(256)
                    .HasColumnName("BaseApiUrl");
                entity.Property(e => e.RefreshToken)
                    .HasMaxLength(256)
                    .HasColumnName("BaseAuthUrl");
                entity.Property(e => e.ApplicationID).HasColumnName("PIN");

                // Key to the company with no navigation on either side; only IW8CompanyID links
                // the two.
                entity.HasOne<IW8Companies>()
                    .WithMany()
                    .HasForeignKey(e => e.IW8CompanyID);
            });

            modelBuilder.Entity<IW8DriverExternalKey>(entity =>
            {
                entity.ToTable("IXDERO_DriverExternalKeys");

                // As with external applications, the database writes the UTC creation time when
                // RecordCreated is left unset.
                entity.Property(e => e.RecordCreated)
                    .HasColumnName("Created_UTC")
                    .HasDefaultValueSql("GETUTCDATE()");
                // Both key texts are held in columns of at most 256 characters.
                entity.Property(e => e.KeyName)
                    .HasMaxLength(256)
                    .HasColumnName("ExternalDriverName");
                entity.Property(e => e.KeyValue)
                    .HasMaxLength(256)
                    .HasColumnName("ExternalDriverID");
                entity.Property(e => e.ExpireDateTime).HasColumnName("LastUpdatedTime_UTC");

                // Required key: a driver key must name an existing external application, and
                // deleting that application through EF removes its keys.
                entity.HasOne(e => e.ExternalApplication)
                    .WithMany()
                    .HasForeignKey(e => e.ExternalApplicationID);

                // No navigation back to the driver; the driver's ExternalApplicationKeys list is
                // the only way across.
                entity.HasOne<IW8Drivers>()
                    .WithMany(p => p.ExternalApplicationKeys)
                    .HasForeignKey(e => e.IW8DriverID);
            });
        }
    }
}
