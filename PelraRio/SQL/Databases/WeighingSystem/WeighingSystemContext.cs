/*
 * Describes a yard's weighing database to EF Core. The constructor stores the schema version and
 * yard location and works out a numeric version once for later comparisons. ConfigureConventions
 * sets model-wide rules before any entity is configured. OnModelCreating then names the links and
 * columns that conventions cannot infer and marks the tables that have no key. Its final loop adds
 * concurrency tokens, column defaults and trigger declarations to every keyed entity. Because that
 * loop checks for a primary key, the key and keyless declarations must come before it.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Conventions;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// A yard's weighing database. The schema belongs to the yard's weighing system, so this model
    /// only describes it: every table is named like its entity class and DbSet, and the
    /// configuration below covers what the conventions get wrong.
    /// </summary>
    public partial class WeighingSystemContext : DbContext
    {
        /// <summary>
        /// dbVersion is the yard database's schema version as text (AppSettings AppDBVersion, e.g.
        /// "6.22.04"); code that depends on a schema change compares NumericDbVersion with it.
        /// </summary>
        public WeighingSystemContext(DbContextOptions<WeighingSystemContext> options, string dbVersion, int locationId)
            : base(options)
        {
            // All three values come from the caller; nothing in this class reads them from the
            // database.
            DbVersion = dbVersion;
            // This is parsed once here, so code that checks the version compares ints instead of
            // parsing the text on every check.
            NumericDbVersion = ToNumericVersion(dbVersion);
            LocationId = locationId;
        }

        public string DbVersion { get; }

        /// <summary>
        /// DbVersion without its dots, right-padded with zeros to six digits: "6.22.04" gives
        /// 622040 and "6.13" gives 613000. A version that is not a number gives 0.
        /// </summary>
        public int NumericDbVersion { get; }

        /// <summary>
        /// This is the location id of the yard this context belongs to. It is kept for callers; the
        /// model configuration below does not use it.
        /// </summary>
        public int LocationId { get; }

        /// <summary>
        /// By convention each set maps to the table of the same name. OrdersSummaryView,
        /// SchemaInfo, ScopeConfig and ScopeInfo are declared keyless below, so they can only be
        /// queried, never tracked or saved.
        /// </summary>
        public virtual DbSet<Activities> Activities { get; set; }
        public virtual DbSet<AppSettings> AppSettings { get; set; }
        public virtual DbSet<BatchPayment> BatchPayment { get; set; }
        public virtual DbSet<Cards> Cards { get; set; }
        public virtual DbSet<CashDrawer> CashDrawer { get; set; }
        public virtual DbSet<CashDrawerDetails> CashDrawerDetails { get; set; }
        public virtual DbSet<ChangesLog> ChangesLog { get; set; }
        public virtual DbSet<ClientContacts> ClientContacts { get; set; }
        public virtual DbSet<ClientContactsCreditCards> ClientContactsCreditCards { get; set; }
        public virtual DbSet<ClientGroups> ClientGroups { get; set; }
        public virtual DbSet<Clients> Clients { get; set; }
        public virtual DbSet<ClientsProjectsPriceLists> ClientsProjectsPriceLists { get; set; }
        public virtual DbSet<Companies> Companies { get; set; }
        public virtual DbSet<ContainerWeights> ContainerWeights { get; set; }
        public virtual DbSet<CreditLimits> CreditLimits { get; set; }
        public virtual DbSet<CtcApplications> CtcApplications { get; set; }
        public virtual DbSet<CustomFields> CustomFields { get; set; }
        public virtual DbSet<DepartmentClientRestrictions> DepartmentClientRestrictions { get; set; }
        public virtual DbSet<DepartmentProductRestrictions> DepartmentProductRestrictions { get; set; }
        public virtual DbSet<DepartmentProjectRestrictions> DepartmentProjectRestrictions { get; set; }
        public virtual DbSet<DepartmentStorageRestrictions> DepartmentStorageRestrictions { get; set; }
        public virtual DbSet<DepartmentVehicleRestrictions> DepartmentVehicleRestrictions { get; set; }
        public virtual DbSet<Departments> Departments { get; set; }
        public virtual DbSet<DriversLicenses> DriversLicenses { get; set; }
        public virtual DbSet<Events> Events { get; set; }
        public virtual DbSet<ExportedData> ExportedData { get; set; }
        public virtual DbSet<ExternalOrders> ExternalOrders { get; set; }
        public virtual DbSet<ImportedData> ImportedData { get; set; }
        public virtual DbSet<Invoices> Invoices { get; set; }
        public virtual DbSet<Media> Media { get; set; }
        public virtual DbSet<Modules> Modules { get; set; }
        public virtual DbSet<OrderLineAssay> OrderLineAssay { get; set; }
        public virtual DbSet<OrderLineMedia> OrderLineMedia { get; set; }
        public virtual DbSet<OrderLines> OrderLines { get; set; }
        public virtual DbSet<Orders> Orders { get; set; }
        public virtual DbSet<OrdersSummaryView> OrdersSummaryView { get; set; }
        public virtual DbSet<PaymentDetails> PaymentDetails { get; set; }
        public virtual DbSet<Payments> Payments { get; set; }
        public virtual DbSet<PostCodes> PostCodes { get; set; }
        public virtual DbSet<PostRegions> PostRegions { get; set; }
        public virtual DbSet<PriceListDetails> PriceListDetails { get; set; }
        public virtual DbSet<PriceLists> PriceLists { get; set; }
        public virtual DbSet<PrintHelper> PrintHelper { get; set; }
        public virtual DbSet<ProductGroups> ProductGroups { get; set; }
        public virtual DbSet<ProductLimits> ProductLimits { get; set; }
        public virtual DbSet<ProductPriceHistory> ProductPriceHistory { get; set; }
        public virtual DbSet<ProductSuppliers> ProductSuppliers { get; set; }
        public virtual DbSet<ProductTypes> ProductTypes { get; set; }
        public virtual DbSet<Products> Products { get; set; }
        public virtual DbSet<ProfilePermissions> ProfilePermissions { get; set; }
        public virtual DbSet<Profiles> Profiles { get; set; }
        public virtual DbSet<ProjectTypes> ProjectTypes { get; set; }
        public virtual DbSet<Projects> Projects { get; set; }
        public virtual DbSet<ProjectsTransportProducts> ProjectsTransportProducts { get; set; }
        public virtual DbSet<ProjectsTransportZones> ProjectsTransportZones { get; set; }
        public virtual DbSet<ProjectsVehicleTypes> ProjectsVehicleTypes { get; set; }
        public virtual DbSet<RemarksHistory> RemarksHistory { get; set; }
        public virtual DbSet<ScheduledEmails> ScheduledEmails { get; set; }
        public virtual DbSet<SchemaInfo> SchemaInfo { get; set; }
        public virtual DbSet<ScopeConfig> ScopeConfig { get; set; }
        public virtual DbSet<ScopeInfo> ScopeInfo { get; set; }
        public virtual DbSet<StorageHistory> StorageHistory { get; set; }
        public virtual DbSet<Storages> Storages { get; set; }
        public virtual DbSet<TransportRouteDetails> TransportRouteDetails { get; set; }
        public virtual DbSet<TransportRoutes> TransportRoutes { get; set; }
        public virtual DbSet<TransportZones> TransportZones { get; set; }
        public virtual DbSet<TransportZonesVehicleTypes> TransportZonesVehicleTypes { get; set; }
        public virtual DbSet<Units> Units { get; set; }
        public virtual DbSet<Users> Users { get; set; }
        public virtual DbSet<VehicleGroups> VehicleGroups { get; set; }
        public virtual DbSet<VehicleTypes> VehicleTypes { get; set; }
        public virtual DbSet<VehicleWeights> VehicleWeights { get; set; }
        public virtual DbSet<Vehicles> Vehicles { get; set; }
        public virtual DbSet<Vindata> Vindata { get; set; }

        /// <summary>
        /// EF calls this before OnModelCreating, so these rules reach every entity. Only an
        /// explicit setting on a single property would override the decimal precision, and none
        /// below does.
        /// </summary>
        protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
        {
            // The entities write plain string and entity types for columns and links that may be
            // null. With nullable annotations on, these conventions would make them required, so
            // "x == null" would be translated as always false and includes would become inner
            // joins.
            configurationBuilder.Conventions.Remove(typeof(NonNullableReferencePropertyConvention));
            // Both conventions have to go: the first makes reference-type scalar properties
            // required, the second makes reference navigations required.
            configurationBuilder.Conventions.Remove(typeof(NonNullableNavigationConvention));

            // Without a precision, decimal parameters are sent with two decimal places, which
            // rounds weights, rates and prices. This also applies to decimal?.
            configurationBuilder.Properties<decimal>().HavePrecision(18, 6);
        }

        /// <summary>
        /// These links are named by hand because their navigation names do not match their key
        /// columns, or because one table points at another under several roles. In those cases the
        /// conventions cannot tell which foreign key or inverse collection belongs to which
        /// navigation. WithMany() without an argument means the principal has no collection for
        /// that link.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Activities>(entity =>
            {
                // The key column is CreatedUserId, which is not the navigation name plus "Id", so
                // the convention would not find it.
                entity.HasOne(d => d.CreatedByUser).WithMany().HasForeignKey(d => d.CreatedUserId);
            });

            modelBuilder.Entity<Cards>(entity =>
            {
                // Client, Haulier and Supplier each point at their own collection on the
                // principal, so each collection holds only the cards of that role. Project and
                // SupplierProject work the same way.
                entity.HasOne(d => d.Client).WithMany(p => p.CardsClient).HasForeignKey(d => d.ClientId);
                entity.HasOne(d => d.Haulier).WithMany(p => p.CardsHaulier).HasForeignKey(d => d.HaulierId);
                entity.HasOne(d => d.Supplier).WithMany(p => p.CardsSupplier).HasForeignKey(d => d.SupplierId);
                entity.HasOne(d => d.Project).WithMany(p => p.CardsProject).HasForeignKey(d => d.ProjectId);
                entity.HasOne(d => d.SupplierProject).WithMany(p => p.CardsSupplierProject).HasForeignKey(d => d.SupplierProjectId);
            });

            modelBuilder.Entity<Clients>(entity =>
            {
                // The navigation name does not match DriversLicenseId, so the key is named here.
                entity.HasOne(d => d.DriversLicenseNavigation).WithMany().HasForeignKey(d => d.DriversLicenseId);
            });

            modelBuilder.Entity<Departments>(entity =>
            {
                entity.HasOne(d => d.PriceList).WithMany(p => p.Departments).HasForeignKey(d => d.PriceListId);
                // Campaign has no inverse collection on the principal.
                entity.HasOne(d => d.Campaign).WithMany().HasForeignKey(d => d.CampaignId);
            });

            // Storage is the department and StorageNavigation the storage; by name alone both would
            // be matched to the wrong column.
            modelBuilder.Entity<DepartmentStorageRestrictions>(entity =>
            {
                entity.HasOne(d => d.Storage).WithMany(p => p.DepartmentStorageRestrictions).HasForeignKey(d => d.DepartmentId);
                // Both inverse collections share the name DepartmentStorageRestrictions, one on
                // each principal. That is why the pairing is spelled out for each navigation.
                entity.HasOne(d => d.StorageNavigation).WithMany(p => p.DepartmentStorageRestrictions).HasForeignKey(d => d.StorageId);
            });

            modelBuilder.Entity<ExternalOrders>(entity =>
            {
                // This has the same role split as Orders and Cards, plus a vehicle and a return
                // vehicle that both point at vehicles.
                entity.HasOne(d => d.Client).WithMany(p => p.ExternalOrdersClient).HasForeignKey(d => d.ClientId);
                entity.HasOne(d => d.Haulier).WithMany(p => p.ExternalOrdersHaulier).HasForeignKey(d => d.HaulierId);
                entity.HasOne(d => d.Supplier).WithMany(p => p.ExternalOrdersSupplier).HasForeignKey(d => d.SupplierId);
                entity.HasOne(d => d.Project).WithMany(p => p.ExternalOrdersProject).HasForeignKey(d => d.ProjectId);
                entity.HasOne(d => d.SupplierProject).WithMany(p => p.ExternalOrdersSupplierProject).HasForeignKey(d => d.SupplierProjectId);
                entity.HasOne(d => d.Vehicle).WithMany(p => p.ExternalOrdersVehicle).HasForeignKey(d => d.VehicleId);
                entity.HasOne(d => d.ReturnVehicle).WithMany(p => p.ExternalOrdersReturnVehicle).HasForeignKey(d => d.ReturnVehicleId);
            });

            modelBuilder.Entity<OrderLines>(entity =>
            {
                // The yard's columns have an underscore that the property names lack; without
                // these lines EF would look for columns named S1Weight and S2Weight.
                entity.Property(e => e.S1Weight).HasColumnName("S1_Weight");
                entity.Property(e => e.S2Weight).HasColumnName("S2_Weight");

                // Unit and ChosenUnit both point at Units; only Unit has an inverse collection
                // there. The two weighing users likewise get separate collections on the user.
                entity.HasOne(d => d.Unit).WithMany(p => p.OrderLines).HasForeignKey(d => d.UnitId);
                entity.HasOne(d => d.ChosenUnit).WithMany().HasForeignKey(d => d.ChosenUnitId);
                entity.HasOne(d => d.S1User).WithMany(p => p.OrderLinesS1User).HasForeignKey(d => d.S1UserId);
                entity.HasOne(d => d.S2User).WithMany(p => p.OrderLinesS2User).HasForeignKey(d => d.S2UserId);
            });

            modelBuilder.Entity<Orders>(entity =>
            {
                // The same underscore naming applies here; the property names alone would map to
                // S1DateTime and so on, which are not the yard's column names.
                entity.Property(e => e.S1DateTime).HasColumnName("S1_DateTime");
                entity.Property(e => e.S2DateTime).HasColumnName("S2_DateTime");
                entity.Property(e => e.FinishedDateTime).HasColumnName("Finished_DateTime");

                // Orders points at the client table under several roles and at vehicles twice (as
                // vehicle and as trailer). Each role is tied to its own collection so that, for
                // example, OrdersSupplier does not pick up the orders where the client is the
                // customer.
                entity.HasOne(d => d.Client).WithMany(p => p.OrdersClient).HasForeignKey(d => d.ClientId);
                entity.HasOne(d => d.CustomerLocation).WithMany(p => p.OrdersCustomerLocation).HasForeignKey(d => d.CustomerLocationId);
                entity.HasOne(d => d.Haulier).WithMany(p => p.OrdersHaulier).HasForeignKey(d => d.HaulierId);
                entity.HasOne(d => d.Supplier).WithMany(p => p.OrdersSupplier).HasForeignKey(d => d.SupplierId);
                entity.HasOne(d => d.SupplierLocation).WithMany(p => p.OrdersSupplierLocation).HasForeignKey(d => d.SupplierLocationId);
                entity.HasOne(d => d.Project).WithMany(p => p.OrdersProject).HasForeignKey(d => d.ProjectId);
                entity.HasOne(d => d.SupplierProject).WithMany(p => p.OrdersSupplierProject).HasForeignKey(d => d.SupplierProjectId);
                entity.HasOne(d => d.Vehicle).WithMany(p => p.OrdersVehicle).HasForeignKey(d => d.VehicleId);
                entity.HasOne(d => d.Trailer).WithMany(p => p.OrdersTrailer).HasForeignKey(d => d.TrailerId);
            });

            modelBuilder.Entity<Products>(entity =>
            {
                entity.HasOne(d => d.Unit).WithMany(p => p.Products).HasForeignKey(d => d.UnitId);
                // The second unit link has no inverse, so it stays apart from the Products
                // collection of Unit.
                entity.HasOne(d => d.Unit2).WithMany().HasForeignKey(d => d.Unit2Id);
            });

            // Without this key Projects would have no primary key; EF would refuse the model, and
            // the loop below would skip the entity.
            modelBuilder.Entity<Projects>(entity =>
            {
                // Id carries [NotMapped]; naming it as the key maps it all the same.
                entity.HasKey(e => e.Id);

                entity.HasOne(d => d.Client).WithMany(p => p.ProjectsClient).HasForeignKey(d => d.ClientId);
                entity.HasOne(d => d.ProjectHaulier).WithMany(p => p.ProjectsProjectHaulier).HasForeignKey(d => d.ProjectHaulierId);
                entity.HasOne(d => d.ProjectSupplier).WithMany(p => p.ProjectsProjectSupplier).HasForeignKey(d => d.ProjectSupplierId);
                // PostCodes is a navigation whose key is PostCodeId, which is not the navigation
                // name plus "Id", so it is named here.
                entity.HasOne(d => d.PostCodes).WithMany(p => p.Projects).HasForeignKey(d => d.PostCodeId);
            });

            // A keyless view is query-only. Its rows are not tracked, and SaveChanges cannot write
            // them.
            modelBuilder.Entity<OrdersSummaryView>().HasNoKey().ToView("OrdersSummaryView");
            // These three tables are read without a key, so the loop below leaves them alone.
            modelBuilder.Entity<SchemaInfo>().HasNoKey();
            modelBuilder.Entity<ScopeConfig>().HasNoKey();
            modelBuilder.Entity<ScopeInfo>().HasNoKey();

            // This runs after all the explicit configuration above, so it sees the final keys and
            // properties of every entity, including the key set for Projects.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
            {
                // Keyless types are never inserted or updated through EF, so a concurrency token,
                // column defaults or a trigger declaration would have no effect on them.
                if (entityType.FindPrimaryKey() is null) continue;

                // RecordVersion is the row's rowversion, which the database sets on every write
                // and EF checks on update and delete.
                if (entityType.FindProperty("RecordVersion")?.ClrType == typeof(byte[]))
                {
                    // An entity without RecordVersion, or whose RecordVersion is not byte[], gets
                    // no concurrency check. The null-conditional makes the comparison false rather
                    // than throwing. A stale RecordVersion makes EF throw on update or delete
                    // instead of overwriting the row.
                    modelBuilder.Entity(entityType.ClrType).Property("RecordVersion").IsRowVersion();
                }

                // The yard's columns have defaults: a row inserted without RecordDeleted or
                // RecordCreated (the v1 creates) is live and dated by the database.
                if (entityType.FindProperty("RecordDeleted")?.ClrType == typeof(bool?))
                {
                    // Only a bool? column gets this default. An insert that leaves RecordDeleted
                    // null lets the database fill in false, so null is never stored by an insert.
                    // A non-nullable bool RecordDeleted would get no default.
                    modelBuilder.Entity(entityType.ClrType).Property("RecordDeleted").HasDefaultValue(false);
                }
                // Only a non-nullable DateTime qualifies. An insert whose RecordCreated is still
                // default(DateTime) leaves the column out, and the database stamps it. Any other
                // value is sent as it is. EF then reads the stamped value back.
                if (entityType.FindProperty("RecordCreated")?.ClrType == typeof(DateTime))
                {
                    modelBuilder.Entity(entityType.ClrType).Property("RecordCreated").HasDefaultValueSql("GETUTCDATE()");
                }

                // Yard tables carry triggers (an update of Orders can report two rows per order),
                // and SQL Server refuses an OUTPUT clause on a table with triggers. Declaring one
                // makes EF read generated values back with a separate SELECT instead. The name is
                // not used.
                modelBuilder.Entity(entityType.ClrType).ToTable(table => table.HasTrigger(entityType.ClrType.Name + "_Trigger"));
            }
        }

        /// <summary>
        /// The result only orders versions correctly while they keep the same digit layout, as in
        /// the examples on NumericDbVersion.
        /// </summary>
        private static int ToNumericVersion(string dbVersion)
        {
            // "6.22.04" loses its dots to become "62204", then is padded to "622040". For null,
            // the null-conditional skips both calls, TryParse gets null and the result is 0. Text
            // too long to fit in an int also gives 0.
            return Int32.TryParse(dbVersion?.Replace(".", "").PadRight(6, '0'), out int numericVersion) ? numericVersion : 0;
        }
    }
}
