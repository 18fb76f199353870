/*
 * Builds the full project response from a Projects entity. The base constructor fills the identity
 * and delivery address, then this one copies the record stamps, contact, pricing and link ids and
 * wraps each related row present on the entity in its own view. Related rows are read only through
 * navigation properties, so the nested views depend on what the query loaded, while the plain id
 * fields are copied either way. Nothing here reads the database.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Full project view. The client, supplier, haulier, type and product views are set only when
    /// their records were loaded with the project.
    /// </summary>
    public class ProjectViewV2 : ProjectSlimViewV2
    {
        /// <summary>
        /// Leaves every property at its default, with all nested views null.
        /// </summary>
        public ProjectViewV2() { }

        public ProjectViewV2(Projects p) : base(p)
        {
            // The base constructor's own null check only ends that constructor, so this check is
            // what keeps the body below from reading a null p; a null project gives Id 0 and
            // defaults everywhere.
            if (p == null)
                return;
            this.RecordVersion = p.RecordVersion;
            this.RecordCreated = p.RecordCreated;
            this.RecordEdited = p.RecordEdited;
            this.RecordDeleted = p.RecordDeleted;
            this.Km1 = p.Km1;
            this.Km2 = p.Km2;
            this.KommuneNr = p.KommuneNr;
            this.PriceListId = p.PriceListId;
            this.OrderTxt = p.OrderTxt;
            this.Remarks = p.Remarks;
            this.UniqueFlag = p.UniqueFlag;
            this.PostCodeId = p.PostCodeId;
            // Prefers the code from the linked PostCodes row when it was loaded, else the text
            // stored on the project; for example with PostCodes not loaded, PostCode is p.PostCode
            // even though PostCodeId may be set.
            this.PostCode = p.PostCodes?.PostCode ?? p.PostCode;
            this.Tel1 = p.Tel1;
            this.Tel2 = p.Tel2;
            this.TelSms = p.TelSms;
            this.Fax = p.Fax;
            this.Email = p.Email;
            this.Web = p.Web;
            this.IncludeTransport = p.IncludeTransport;
            this.IsGeneric = p.IsGeneric;
            this.TaxExempt = p.TaxExempt;
            this.OrderedQuantity = p.OrderedQuantity;
            this.ProjectId = p.ProjectId;
            this.ProductId = p.ProductId;
            this.ProjectSupplierId = p.ProjectSupplierId;
            this.ProjectHaulierId = p.ProjectHaulierId;
            this.AllowExceedQuantity = p.AllowExceedQuantity;
            this.ProjectTypeId = p.ProjectTypeId;
            this.AutoAddScheduledProducts = p.AutoAddScheduledProducts;
            this.VATPercent = p.VATPercent;
            // Each nested view is created only for a non-null navigation; otherwise it stays null
            // while the matching id (ClientId, ProjectSupplierId, ProjectHaulierId, ProjectTypeId,
            // ProductId) can still hold a value.
            if (p.Client != null)
                this.Client = new(p.Client);
            if (p.ProjectSupplier != null)
                this.ProjectSupplier = new(p.ProjectSupplier);
            if (p.ProjectHaulier != null)
                this.ProjectHaulier = new(p.ProjectHaulier);
            if (p.ProjectType != null)
                this.ProjectType = new(p.ProjectType);
            if (p.Product != null)
                this.Product = new(p.Product);
        }

        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string? Km1 { get; set; }
        public double? Km2 { get; set; }
        public int? KommuneNr { get; set; }
        public int? PriceListId { get; set; }
        public string? OrderTxt { get; set; }
        public string? Remarks { get; set; }
        public bool? UniqueFlag { get; set; }
        public int? PostCodeId { get; set; }
        public string? PostCode { get; set; }
        public string? Tel1 { get; set; }
        public string? Tel2 { get; set; }
        public string? TelSms { get; set; }
        public string? Fax { get; set; }
        public string? Email { get; set; }
        public string? Web { get; set; }
        public bool? IncludeTransport { get; set; }
        public bool? IsGeneric { get; set; }
        public bool? TaxExempt { get; set; }
        public decimal? OrderedQuantity { get; set; }
        public int? ProjectId { get; set; }
        public int? ProductId { get; set; }
        public int? ProjectSupplierId { get; set; }
        public int? ProjectHaulierId { get; set; }
        public bool? AllowExceedQuantity { get; set; }
        public int? ProjectTypeId { get; set; }
        public bool? AutoAddScheduledProducts { get; set; }
        public decimal? VATPercent { get; set; }
        /// <summary>
        /// The supplier and haulier use the same ClientSlimViewV2 shape as the client.
        /// </summary>
        public ClientSlimViewV2? Client { get; set; }
        public ClientSlimViewV2? ProjectSupplier { get; set; }
        public ClientSlimViewV2? ProjectHaulier { get; set; }
        public ProjectTypeView? ProjectType { get; set; }
        public ProductView? Product { get; set; }
    }
}
