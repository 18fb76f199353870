/*
 * Describes one department of a company: address and contact columns, account numbers,
 * check-printing settings, card and ACH processing settings with their fees, and links to a
 * company, a post code and two price lists. The constructor creates fifteen of its sixteen
 * collections as empty HashSets. ClientsProjectsPriceLists is declared but not created there, so
 * it stays null on a new instance until it is assigned or loaded. Most settings columns are
 * nullable, so code reading them must choose a default when they hold no value.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Departments
    {
        /// <summary>
        /// Creates fifteen collections; ClientsProjectsPriceLists, the last collection declared, is
        /// not among them.
        /// </summary>
        public Departments()
        {
            AppSettings = new HashSet<AppSettings>();
            Cards = new HashSet<Cards>();
            DepartmentClientRestrictions = new HashSet<DepartmentClientRestrictions>();
            DepartmentProductRestrictions = new HashSet<DepartmentProductRestrictions>();
            DepartmentProjectRestrictions = new HashSet<DepartmentProjectRestrictions>();
            DepartmentStorageRestrictions = new HashSet<DepartmentStorageRestrictions>();
            DepartmentVehicleRestrictions = new HashSet<DepartmentVehicleRestrictions>();
            Orders = new HashSet<Orders>();
            PriceListDetails = new HashSet<PriceListDetails>();
            ProfilePermissions = new HashSet<ProfilePermissions>();
            ProjectsTransportProducts = new HashSet<ProjectsTransportProducts>();
            ProjectsTransportZones = new HashSet<ProjectsTransportZones>();
            ProjectsVehicleTypes = new HashSet<ProjectsVehicleTypes>();
            TransportZones = new HashSet<TransportZones>();
            Users = new HashSet<Users>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        /// <summary>
        /// RecordCreated and RecordEdited are non-nullable, so they hold DateTime.MinValue on a new
        /// instance until they are set.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Required int paired with the Company navigation; it reads 0 until a company id is
        /// assigned.
        /// </summary>
        public int CompanyId { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public int? PostCodeId { get; set; }

        public string PostOffice { get; set; }
        public string State { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Fax1 { get; set; }
        public string Fax2 { get; set; }
        public string Email { get; set; }
        public string Web { get; set; }
        public int? QuaryNo { get; set; }
        public int? QuaryLocationNo { get; set; }
        public string OrgNo { get; set; }
        public string AccountNo { get; set; }
        /// <summary>
        /// PriceListId and CampaignId are two separate nullable keys into price lists, matched by
        /// the PriceList and Campaign navigations below.
        /// </summary>
        public int? PriceListId { get; set; }
        public string CheckPrinterName { get; set; }
        /// <summary>
        /// CurrentCheckNumber, CheckThreshold and EnableCheckNumber are all nullable, so each may
        /// hold no value independently of the others.
        /// </summary>
        public int? CurrentCheckNumber { get; set; }
        public string CheckAccountingNumber { get; set; }
        public string CheckRoutingNumber { get; set; }
        public int? CheckThreshold { get; set; }
        public string CheckSignature { get; set; }
        /// <summary>
        /// These flags are nullable bools, so each can be true, false or unset, and readers must
        /// choose how an unset flag counts.
        /// </summary>
        public bool? UsePrintChecks { get; set; }
        public bool? UseCreditCardProcessing { get; set; }
        public bool? PromptUser { get; set; }
        public bool? PaymentOption { get; set; }
        public string Remarks { get; set; }
        public int? LastRunningNo { get; set; }
        public int? ProgramType { get; set; }
        public string Certificate { get; set; }
        public string SqlserverName { get; set; }
        public string ApiloginKey { get; set; }
        public string TransactionKey { get; set; }
        public int? CardProcessingType { get; set; }
        public bool? EnableCheckNumber { get; set; }
        public string SupervisorEmail { get; set; }
        public bool? AutoAddScheduledProducts { get; set; }
        public int? CampaignId { get; set; }
        public string TelreTiaPayMerchantID { get; set; }
        /// <summary>
        /// Card and ACH processing each have a nullable fee, a nullable flat fee and a nullable
        /// ProcessingFeeType declared further down; any of the three may be null on its own.
        /// </summary>
        public decimal? CardProcessingFee { get; set; }
        public decimal? CardProcessingFlatFee { get; set; }
        public bool? UseTelretiaPay { get; set; }
        public bool? UseEmailForNotifications { get; set; }
        public decimal? ACHProcessingFee { get; set; }
        public decimal? ACHProcessingFlatFee { get; set; }
        public ProcessingFeeType? ACHProcessingFeeType { get; set; }
        public ProcessingFeeType? CardProcessingFeeType { get; set; }

        /// <summary>
        /// Company and PostCode pair with CompanyId and PostCodeId above; PostCode can be null
        /// because its key is nullable.
        /// </summary>
        public Companies Company { get; set; }
        public PostCodes PostCode { get; set; }
        public PriceLists PriceList { get; set; }
        /// <summary>
        /// A second PriceLists reference, paired with CampaignId, so a department can point at two
        /// price lists at once.
        /// </summary>
        public PriceLists Campaign { get; set; }
        public ICollection<AppSettings> AppSettings { get; set; }
        public ICollection<Cards> Cards { get; set; }
        public ICollection<DepartmentClientRestrictions> DepartmentClientRestrictions { get; set; }
        public ICollection<DepartmentProductRestrictions> DepartmentProductRestrictions { get; set; }
        public ICollection<DepartmentProjectRestrictions> DepartmentProjectRestrictions { get; set; }
        public ICollection<DepartmentStorageRestrictions> DepartmentStorageRestrictions { get; set; }
        public ICollection<DepartmentVehicleRestrictions> DepartmentVehicleRestrictions { get; set; }
        public ICollection<Orders> Orders { get; set; }
        public ICollection<PriceListDetails> PriceListDetails { get; set; }
        public ICollection<ProfilePermissions> ProfilePermissions { get; set; }
        public ICollection<ProjectsTransportProducts> ProjectsTransportProducts { get; set; }
        public ICollection<ProjectsTransportZones> ProjectsTransportZones { get; set; }
        public ICollection<ProjectsVehicleTypes> ProjectsVehicleTypes { get; set; }
        public ICollection<TransportZones> TransportZones { get; set; }
        public ICollection<Users> Users { get; set; }
        /// <summary>
        /// Not created in the constructor, so it is null on a new instance; check it or assign a
        /// collection before adding rows.
        /// </summary>
        public ICollection<ClientsProjectsPriceLists> ClientsProjectsPriceLists { get; set; }
    }
}
