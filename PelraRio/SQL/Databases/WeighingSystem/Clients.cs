/*
 * Describes one client row of the weighing-system database as a plain class: scalar columns, six
 * reference navigations, twenty-two collection navigations and two NotMapped helper values. The
 * constructor fills every collection with an empty HashSet, so code can add related rows to a
 * fresh instance without a null check. The reference navigations stay null until they are assigned
 * or loaded. Several related types appear under more than one property, such as Cards,
 * ExternalOrders, Orders and Projects, and only the property name tells those sets apart.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using PelraRio.SQL.Attributes;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Clients
    {
        /// <summary>
        /// Creates all 22 collection properties declared below as empty HashSets, so none of them
        /// is null on a new instance; a caller that later assigns null to one loses that guarantee.
        /// </summary>
        public Clients()
        {
            CardsClient = new HashSet<Cards>();
            CardsHaulier = new HashSet<Cards>();
            CardsSupplier = new HashSet<Cards>();
            ClientContacts = new HashSet<ClientContacts>();
            ClientsProjectsPriceLists = new HashSet<ClientsProjectsPriceLists>();
            DepartmentClientRestrictions = new HashSet<DepartmentClientRestrictions>();
            ExternalOrdersClient = new HashSet<ExternalOrders>();
            ExternalOrdersHaulier = new HashSet<ExternalOrders>();
            ExternalOrdersSupplier = new HashSet<ExternalOrders>();
            OrderLines = new HashSet<OrderLines>();
            OrdersClient = new HashSet<Orders>();
            OrdersCustomerLocation = new HashSet<Orders>();
            OrdersHaulier = new HashSet<Orders>();
            OrdersSupplier = new HashSet<Orders>();
            OrdersSupplierLocation = new HashSet<Orders>();
            Payments = new HashSet<Payments>();
            ProductSuppliers = new HashSet<ProductSuppliers>();
            ProjectsClient = new HashSet<Projects>();
            ProjectsProjectHaulier = new HashSet<Projects>();
            ProjectsProjectSupplier = new HashSet<Projects>();
            TransportRouteDetails = new HashSet<TransportRouteDetails>();
            Vehicles = new HashSet<Vehicles>();
        }

        // Disable Patching for the following fields
        [DisablePatch]
        public int Id { get; set; }
        /// <summary>
        /// Only Id, RecordVersion and RecordCreated carry DisablePatch in this class; RecordEdited
        /// and every column after it are left without the attribute.
        /// </summary>
        [DisablePatch]
        public byte[] RecordVersion { get; set; }

        [DisablePatch]
        public DateTime RecordCreated { get; set; }
        /// <summary>
        /// RecordEdited is a non-nullable DateTime, so a new instance holds DateTime.MinValue here
        /// until it is set.
        /// </summary>
        public DateTime RecordEdited { get; set; }
        /// <summary>
        /// Nullable, so a row can be true, false or have no value; code filtering out deleted rows
        /// has to decide how null counts.
        /// </summary>
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// CompanyId is a required int paired with the Company navigation, so it reads 0 on a new
        /// instance until a company id is assigned.
        /// </summary>
        public int CompanyId { get; set; }
        public int ClientGroupId { get; set; }
        public bool? ClientGroupFlag { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        /// <summary>
        /// PostCodeId pairs with the PostCode navigation; the NotMapped PostCodeText near the end
        /// is a separate value that the mapping never fills.
        /// </summary>
        public int? PostCodeId { get; set; }
        public string PostOffice { get; set; }
        public string State { get; set; }
        public int? Status { get; set; }
        public bool Payment { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Fax1 { get; set; }
        public string Fax2 { get; set; }
        public string Email { get; set; }
        public string Web { get; set; }
        /// <summary>
        /// Nullable key paired with the PriceList navigation, so a client may have no price list.
        /// </summary>
        public int? PriceListId { get; set; }
        public bool? LocationsOff { get; set; }
        public int? ContactNo1 { get; set; }
        public string Printer { get; set; }
        /// <summary>
        /// Balance and LastBalanceEdit are both nullable and are set independently, so one may hold
        /// a value while the other is null.
        /// </summary>
        public decimal? Balance { get; set; }
        public DateTime? LastBalanceEdit { get; set; }
        public string OrgNo { get; set; }
        /// <summary>
        /// Pairs with the CreditLimit navigation; the NotMapped CreditLimitValue below is not
        /// filled from this key.
        /// </summary>
        public int? CreditLimitId { get; set; }
        public string AccountNo { get; set; }
        public int? TermsOfPayment { get; set; }
        public int? Creator { get; set; }
        public DateTime? LastBackup { get; set; }
        /// <summary>
        /// The validity window stores dates as nullable DateTime but ValidFromTime and ValidToTime
        /// as strings, so any code that combines a date with its time must parse the string itself.
        /// </summary>
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        public string ValidFromTime { get; set; }
        public string ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        public string Zone { get; set; }
        public decimal? Distance { get; set; }
        public int? CountyNo { get; set; }
        public string OrderTxt { get; set; }
        public bool? UniqueFlag { get; set; }
        public bool? IncludeTransport { get; set; }
        /// <summary>
        /// TaxExempt always has a value, false by default, while Vatpercent is nullable and may
        /// stay null whatever TaxExempt holds.
        /// </summary>
        public bool TaxExempt { get; set; }
        public decimal? Vatpercent { get; set; }
        public string DriversLicenseNbr { get; set; }
        public string DriversLicense { get; set; }
        public DateTime? DateOfBirth { get; set; }
        public string Employeer { get; set; }
        public string EmployeerPhone { get; set; }
        public string Height { get; set; }
        public string Weight { get; set; }
        public string EyeColor { get; set; }
        public string HairColor { get; set; }
        public string Marks { get; set; }
        public string Sex { get; set; }
        public string Race { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public string EcRemarks { get; set; }
        public string Remarks { get; set; }
        public DateTime? Idexpiration { get; set; }
        public bool? DisabledForThisSeason { get; set; }
        public string LastBarcodePrinted { get; set; }
        public bool? Editable { get; set; }
        public bool PrintPrice { get; set; }
        public string Bank { get; set; }
        public string Iban { get; set; }
        public string TradeRegNo { get; set; }
        public bool? Exportable { get; set; }
        public bool? CommercialAccount { get; set; }
        public bool? PrintTicket { get; set; }
        public string SupervisorEmail { get; set; }
        public int? SupervisorDepartmentId { get; set; }
        public bool? AutoAddScheduledProducts { get; set; }
        public DateTime? SupervisorEmailSentDate { get; set; }
        public int? Dltype { get; set; }
        public string Ctcnumber { get; set; }
        public int? PayMethod { get; set; }
        /// <summary>
        /// DriversLicenseId is the key for DriversLicenseNavigation; the DriversLicenseNbr and
        /// DriversLicense strings above are separate columns on this row.
        /// </summary>
        public int? DriversLicenseId { get; set; }
        public string AccountId { get; set; }

        #region virtual
        /// <summary>
        /// Single related rows; each is null on a new instance, unlike the collections below, which
        /// the constructor creates.
        /// </summary>
        public ClientGroups ClientGroup { get; set; }
        public Companies Company { get; set; }
        public CreditLimits CreditLimit { get; set; }
        public DriversLicenses DriversLicenseNavigation { get; set; }
        public PostCodes PostCode { get; set; }
        public PriceLists PriceList { get; set; }
        /// <summary>
        /// Cards, ExternalOrders, Orders and Projects each appear under several properties with
        /// different suffixes, so the same related row may show up in more than one of these
        /// collections.
        /// </summary>
        public ICollection<Cards> CardsClient { get; set; }
        public ICollection<Cards> CardsHaulier { get; set; }
        public ICollection<Cards> CardsSupplier { get; set; }
        public ICollection<ClientContacts> ClientContacts { get; set; }
        public ICollection<ClientsProjectsPriceLists> ClientsProjectsPriceLists { get; set; }
        public ICollection<DepartmentClientRestrictions> DepartmentClientRestrictions { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersClient { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersHaulier { get; set; }
        public ICollection<ExternalOrders> ExternalOrdersSupplier { get; set; }
        public ICollection<OrderLines> OrderLines { get; set; }
        public ICollection<Orders> OrdersClient { get; set; }
        public ICollection<Orders> OrdersCustomerLocation { get; set; }
        public ICollection<Orders> OrdersHaulier { get; set; }
        public ICollection<Orders> OrdersSupplier { get; set; }
        public ICollection<Orders> OrdersSupplierLocation { get; set; }
        public ICollection<Payments> Payments { get; set; }
        public ICollection<ProductSuppliers> ProductSuppliers { get; set; }
        public ICollection<Projects> ProjectsClient { get; set; }
        public ICollection<Projects> ProjectsProjectHaulier { get; set; }
        public ICollection<Projects> ProjectsProjectSupplier { get; set; }
        public ICollection<TransportRouteDetails> TransportRouteDetails { get; set; }
        public ICollection<Vehicles> Vehicles { get; set; }

        /// <summary>
        /// NotMapped keeps this value out of the database mapping, so it is null after a load until
        /// code sets it, and saving does not store it.
        /// </summary>
        [NotMapped]
        public string PostCodeText { get; set; }

        /// <summary>
        /// NotMapped like PostCodeText, so it is never read from or written to the database and is
        /// null until code assigns it.
        /// </summary>
        [NotMapped]
        public decimal? CreditLimitValue { get; set; }

        #endregion
    }
}
