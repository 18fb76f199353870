/*
 * A client project holding address and contact data, pricing and tax settings, and an ordered
 * quantity. It links to a client, hauler, supplier, price list, product, postal code and project
 * type. It can point to a parent project through ProjectId and Project, and InverseProject holds
 * the projects that point back to it. The constructor starts all twelve collections empty, while
 * the single-valued navigations stay null until they are set or loaded.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class Projects {

        /// <summary>
        /// Each collection is created here so code can add to a new project's collections without a
        /// null check; a HashSet keeps any given item only once.
        /// </summary>
        public Projects()
        {
            CardsProject                  = new HashSet<Cards>();
            CardsSupplierProject          = new HashSet<Cards>();
            ClientsProjectsPriceLists     = new HashSet<ClientsProjectsPriceLists>();
            DepartmentProjectRestrictions = new HashSet<DepartmentProjectRestrictions>();
            ExternalOrdersProject         = new HashSet<ExternalOrders>();
            ExternalOrdersSupplierProject = new HashSet<ExternalOrders>();
            InverseProject                = new HashSet<Projects>();
            OrdersProject                 = new HashSet<Orders>();
            OrdersSupplierProject         = new HashSet<Orders>();
            ProjectsTransportProducts     = new HashSet<ProjectsTransportProducts>();
            ProjectsTransportZones        = new HashSet<ProjectsTransportZones>();
            ProjectsVehicleTypes          = new HashSet<ProjectsVehicleTypes>();
        }

        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int Id                       { get; set; }
        public byte[] RecordVersion         { get; set; }
        public DateTime RecordCreated      { get; set; }
        public DateTime RecordEdited       { get; set; }
        public bool? RecordDeleted          { get; set; }
        public string Name                 { get; set; }
        public int RefNo                    { get; set; }
        /// <summary>
        /// Nullable, so a project may have no client, in which case Client may be null.
        /// </summary>
        public int? ClientId               { get; set; }
        /// <summary>
        /// Km1 is a string and Km2 a nullable double, so the two cannot be swapped without parsing.
        /// </summary>
        public string Km1                   { get; set; }
        public double? Km2                 { get; set; }
        public int? KommuneNr               { get; set; }
        public int? PriceListId            { get; set; }
        public string OrderTxt              { get; set; }
        public string Remarks              { get; set; }
        public bool? UniqueFlag            { get; set; }
        public string Address1              { get; set; }
        public string Address2              { get; set; }
        public int? PostCodeId             { get; set; }
        /// <summary>
        /// NotMapped, so a value assigned here is not saved with the project; PostCodeId is the
        /// stored link to the PostCodes row.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public string PostCode              { get; set; }
        public string PostOffice            { get; set; }
        public string Tel1                  { get; set; }
        public string Tel2                  { get; set; }
        public string TelSms                { get; set; }
        public string Fax                   { get; set; }
        public string Email                 { get; set; }
        public string Web                   { get; set; }
        public string State                 { get; set; }
        /// <summary>
        /// These flags are nullable bools, so code must choose how null counts, for example by
        /// checking HasValue or testing == true.
        /// </summary>
        public bool? IncludeTransport       { get; set; }
        public bool? IsGeneric              { get; set; }
        public bool? TaxExempt              { get; set; }
        /// <summary>
        /// Nullable quantity; AllowExceedQuantity is the related flag and is also nullable.
        /// </summary>
        public decimal? OrderedQuantity     { get; set; }
        /// <summary>
        /// Id of the parent project; null for a project with no parent.
        /// </summary>
        public int? ProjectId               { get; set; }
        public int? ProductId               { get; set; }
        public int? ProjectSupplierId       { get; set; }
        public int? ProjectHaulierId        { get; set; }
        public bool? AllowExceedQuantity    { get; set; }
        public int? ProjectTypeId           { get; set; }
        public string Code                  { get; set; }
        public bool? AutoAddScheduledProducts { get; set; }
        /// <summary>
        /// Nullable decimal, kept separate from TaxExempt; nothing in this type ties one to the
        /// other.
        /// </summary>
        public decimal? VATPercent          { get; set; }

        public Clients Client                           { get; set; }
        public PostCodes PostCodes                      { get; set; }
        public PriceLists PriceList                     { get; set; }
        public Products Product                         { get; set; }
        public Projects Project                         { get; set; }
        /// <summary>
        /// The hauler and supplier are typed as Clients, like Client, and each is set through its
        /// own nullable id.
        /// </summary>
        public Clients ProjectHaulier                   { get; set; }
        public Clients ProjectSupplier                  { get; set; }
        public ProjectTypes ProjectType                 { get; set; }
        /// <summary>
        /// Cards, external orders and orders each come in a Project and a SupplierProject
        /// collection, so each relationship keeps its own set of rows.
        /// </summary>
        public ICollection<Cards> CardsProject          { get; set; }
        public ICollection<Cards> CardsSupplierProject  { get; set; }
        public ICollection<ClientsProjectsPriceLists> ClientsProjectsPriceLists { get; set; }
        public ICollection<DepartmentProjectRestrictions> DepartmentProjectRestrictions { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersProject { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersSupplierProject { get; set; }
        /// <summary>
        /// Self-referencing collection of the projects that name this one as their parent.
        /// </summary>
        public ICollection<Projects> InverseProject { get; set; }
        public ICollection<Orders> OrdersProject { get; set; }
        public ICollection<Orders> OrdersSupplierProject { get; set; }
        public ICollection<ProjectsTransportProducts> ProjectsTransportProducts { get; set; }
        public ICollection<ProjectsTransportZones> ProjectsTransportZones { get; set; }
        public ICollection<ProjectsVehicleTypes> ProjectsVehicleTypes { get; set; }
    }
}
