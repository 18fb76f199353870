/*
 * Builds flat client views for API responses in two layers. ClientSlimView holds identity, address
 * and phone fields. It can be filled from a client entity or from the client, haulier or supplier
 * columns stored on an order. ClientView extends it with account, licence, personal, banking and
 * printing settings: its entity constructor runs the slim constructor first and then copies the
 * rest. Both entity constructors accept null and leave every property at its default, so a view
 * built from a missing record has Id 0 and null or zero everywhere else.
 */
using PelraRio.APIModels.Response.General;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.ErrorHandling;
using PelraRio.SQL.Databases.WeighingSystem;
using System;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Full client view. The slim fields come from the base constructor, and every other field is
    /// copied here one to one, with no conversion.
    /// </summary>
    public class ClientView : ClientSlimView
    {
        public ClientView() { }

        /// <summary>
        /// The base constructor runs before this body and returns early on null by itself. That
        /// return does not stop this body, so the null check must be repeated here, or c would be
        /// dereferenced.
        /// </summary>
        public ClientView(Clients c) : base(c)
        {
            if (c == null)
            {
                return;
            }
            RecordCreated = c.RecordCreated;
            RecordEdited = c.RecordEdited;
            RecordDeleted = c.RecordDeleted;
            CompanyId = c.CompanyId;
            ClientGroupId = c.ClientGroupId;
            ClientGroupFlag = c.ClientGroupFlag;
            PostCodeId = c.PostCodeId;
            State = c.State;
            Status = c.Status;
            Payment = c.Payment;
            Email = c.Email;
            Web = c.Web;
            PriceListId = c.PriceListId;
            LocationsOff = c.LocationsOff;
            ContactNo1 = c.ContactNo1;
            Printer = c.Printer;
            Balance = c.Balance;
            OrgNo = c.OrgNo;
            CreditLimitId = c.CreditLimitId;
            AccountNo = c.AccountNo;
            TermsOfPayment = c.TermsOfPayment;
            Creator = c.Creator;
            ValidDays = c.ValidDays;
            Zone = c.Zone;
            Distance = c.Distance;
            CountyNo = c.CountyNo;
            OrderTxt = c.OrderTxt;
            UniqueFlag = c.UniqueFlag;
            IncludeTransport = c.IncludeTransport;
            TaxExempt = c.TaxExempt;
            Vatpercent = c.Vatpercent;
            DriversLicenseNbr = c.DriversLicenseNbr;
            DriversLicense = c.DriversLicense;
            DateOfBirth = c.DateOfBirth;
            Employeer = c.Employeer;
            EmployeerPhone = c.EmployeerPhone;
            Height = c.Height;
            Weight = c.Weight;
            EyeColor = c.EyeColor;
            HairColor = c.HairColor;
            Marks = c.Marks;
            Sex = c.Sex;
            Race = c.Race;
            FirstName = c.FirstName;
            MiddleName = c.MiddleName;
            LastName = c.LastName;
            EcRemarks = c.EcRemarks;
            Remarks = c.Remarks;
            Idexpiration = c.Idexpiration;
            DisabledForThisSeason = c.DisabledForThisSeason;
            LastBarcodePrinted = c.LastBarcodePrinted;
            Editable = c.Editable;
            PrintPrice = c.PrintPrice;
            Bank = c.Bank;
            Iban = c.Iban;
            TradeRegNo = c.TradeRegNo;
            Exportable = c.Exportable;
            CommercialAccount = c.CommercialAccount;
            PrintTicket = c.PrintTicket;
            SupervisorEmail = c.SupervisorEmail;
            SupervisorDepartmentId = c.SupervisorDepartmentId;
            AutoAddScheduledProducts = c.AutoAddScheduledProducts;
            SupervisorEmailSentDate = c.SupervisorEmailSentDate;
            Dltype = c.Dltype;
            Ctcnumber = c.Ctcnumber;
            PayMethod = c.PayMethod;
            DriversLicenseId = c.DriversLicenseId;
            PostCodeText = c.PostCodeText;
            // PostCodeText first gets the client's stored text. It is then replaced by the code of
            // the related post-code entity when that entity is loaded, and the ?? keeps the stored
            // text when it is not. Example: PostCode null and PostCodeText "1234" leaves "1234".
            PostCodeText = c.PostCode?.PostCode ?? c.PostCodeText;
            AccountId = c.AccountId;
        }

        /// <summary>
        /// RecordCreated, RecordEdited, CompanyId and ClientGroupId are non-nullable. On a view
        /// created empty or from null they read as DateTime.MinValue or 0, not null.
        /// </summary>
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int CompanyId { get; set; }
        public int ClientGroupId { get; set; }
        public bool? ClientGroupFlag { get; set; }
        public int? PostCodeId { get; set; }
        public string State { get; set; }
        public int? Status { get; set; }
        public bool? Payment { get; set; }
        public string Email { get; set; }
        public string Web { get; set; }
        public int? PriceListId { get; set; }
        public bool? LocationsOff { get; set; }
        public int? ContactNo1 { get; set; }
        public string Printer { get; set; }
        public decimal? Balance { get; set; }
        /// <summary>
        /// The constructor does not copy LastBalanceEdit, nor LastBackup or the ValidFrom and
        /// ValidTo date and time properties, so they stay null unless a caller sets them.
        /// </summary>
        public DateTime? LastBalanceEdit { get; set; }
        public string OrgNo { get; set; }
        public int? CreditLimitId { get; set; }
        public string AccountNo { get; set; }
        public int? TermsOfPayment { get; set; }
        public int? Creator { get; set; }
        public DateTime? LastBackup { get; set; }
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
        public bool? TaxExempt { get; set; }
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
        public bool? PrintPrice { get; set; }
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
        public int? DriversLicenseId { get; set; }
        public string PostCodeText { get; set; }
        public string AccountId { get; set; }

    }

    /// <summary>
    /// Minimal client view and also the base of ClientView, so any field added here appears in both
    /// types.
    /// </summary>
    public class ClientSlimView
    {
        public ClientSlimView() { }

        /// <summary>
        /// Copies identity, address and phone fields from the entity. PostCode is read through the
        /// related post-code entity, so it is null whenever that related entity is not loaded.
        /// </summary>
        public ClientSlimView(Clients client)
        {
            if (client == null)
            {
                return;
            }
            Id = client.Id;
            RefNo = client.RefNo;
            Name = client.Name;
            Address1 = client.Address1;
            Address2 = client.Address2;
            PostCode = client.PostCode?.PostCode;
            PostOffice = client.PostOffice;
            Tel1 = client.Tel1;
            Tel2 = client.Tel2;
            Fax1 = client.Fax1;
            Fax2 = client.Fax2;
        }

        /// <summary>
        /// Fills the view from the party details copied onto an order rather than from a client
        /// entity, and type picks which set of order columns is read. If the matching id is
        /// missing, the constructor returns with nothing set, so Id stays 0 and all strings stay
        /// null. A type value with no case below also leaves the view empty.
        /// </summary>
        public ClientSlimView(Orders o, ClientType type)
        {
            if (o == null)
            {
                return;
            }
            switch (type)
            {
                case ClientType.Client:
                    if (!o.ClientId.HasValue)
                    {
                        return;
                    }
                    // ClientId is nullable on the order, and .Value is reached only after the
                    // HasValue check above, so it cannot throw here.
                    Id = o.ClientId.Value;
                    RefNo = o.ClientRefNo;
                    Name = o.ClientName;
                    Address1 = o.ClientAddress1;
                    Address2 = o.ClientAddress2;
                    break;
                // The haulier branch sets no RefNo, so RefNo stays null for hauliers. Name and
                // address come from HaulerName, HaulerAddress1 and HaulerAddress2.
                case ClientType.Haulier:
                    if (!o.HaulierId.HasValue)
                    {
                        return;
                    }
                    Id = o.HaulierId.Value;
                    Name = o.HaulerName;
                    Address1 = o.HaulerAddress1;
                    Address2 = o.HaulerAddress2;
                    break;
                case ClientType.Supplier:
                    if (!o.SupplierId.HasValue)
                    {
                        return;
                    }
                    Id = o.SupplierId.Value;
                    RefNo = o.SupplierRefNo;
                    Name = o.SupplierName;
                    Address1 = o.SupplierAddress1;
                    Address2 = o.SupplierAddress2;
                    break;
            }
        }

        /// <summary>
        /// Id is 0 whenever the view is built from null or from an order without the requested
        /// party id.
        /// </summary>
        public int Id { get; set; }
        public int? RefNo { get; set; }
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string PostCode { get; set; }
        public string PostOffice { get; set; }
        public string Tel1 { get; set; }
        public string Tel2 { get; set; }
        public string Fax1 { get; set; }
        public string Fax2 { get; set; }
    }
}
