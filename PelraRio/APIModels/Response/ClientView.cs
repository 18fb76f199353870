/*
 * Maps a weighing-system client record to a flat API shape and back again. The constructor copies
 * each column of the database client into a same-named property, taking the post code text from
 * the linked post code row when that row is loaded. ToDbModel builds a new database client from
 * the current property values, turning three nullable flags into plain values on the way. The
 * MaxLength attributes only matter when something runs DataAnnotations validation on the object;
 * neither conversion checks them. The properties are the only state, so any edits made between the
 * two calls flow straight into the rebuilt client.
 */
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// Every property has a public getter and setter. An instance can be filled from a database row
    /// by the constructor, or one property at a time before ToDbModel is called.
    /// </summary>
    public class ClientView
    {

        /// <summary>
        /// Leaves every property at its default. Id, RefNo, CompanyId and ClientGroupId are 0,
        /// RecordCreated and RecordEdited are DateTime.MinValue, and all strings, arrays and
        /// nullable values are null. ToDbModel on such an instance yields a client with Id 0.
        /// </summary>
        public ClientView() { }

        /// <summary>
        /// Copies the client column by column in one pass. A null argument is accepted: the early
        /// return leaves the object exactly as the parameterless constructor would, with no
        /// exception.
        /// </summary>
        public ClientView(SQL.Databases.WeighingSystem.Clients c)
        {
            if(c == null) { return; }

            Id = c.Id;
            // RecordVersion is an array, so the view and the source client now hold the same array
            // instance rather than two copies. Changing its bytes through one changes the other.
            RecordVersion = c.RecordVersion;
            RecordCreated = c.RecordCreated;
            RecordEdited = c.RecordEdited;
            RecordDeleted = c.RecordDeleted;
            RefNo = c.RefNo;
            Name = c.Name;
            CompanyId = c.CompanyId;
            ClientGroupId = c.ClientGroupId;
            ClientGroupFlag = c.ClientGroupFlag;
            Address1 = c.Address1;
            Address2 = c.Address2;
            PostCodeId = c.PostCodeId;
            PostOffice = c.PostOffice;
            State = c.State;
            Status = c.Status;
            // Payment keeps its null here, but ToDbModel turns null into false, so null and false
            // cannot be told apart after a round trip.
            Payment = c.Payment;
            Tel1 = c.Tel1;
            Tel2 = c.Tel2;
            Fax1 = c.Fax1;
            Fax2 = c.Fax2;
            Email = c.Email;
            Web = c.Web;
            PriceListId = c.PriceListId;
            LocationsOff = c.LocationsOff;
            ContactNo1 = c.ContactNo1;
            Printer = c.Printer;
            Balance = c.Balance;
            LastBalanceEdit = c.LastBalanceEdit;
            OrgNo = c.OrgNo;
            CreditLimitId = c.CreditLimitId;
            AccountNo = c.AccountNo;
            TermsOfPayment = c.TermsOfPayment;
            Creator = c.Creator;
            LastBackup = c.LastBackup;
            ValidFromDate = c.ValidFromDate;
            ValidToDate = c.ValidToDate;
            ValidFromTime = c.ValidFromTime;
            ValidToTime = c.ValidToTime;
            ValidDays = c.ValidDays;
            Zone = c.Zone;
            Distance = c.Distance;
            CountyNo = c.CountyNo;
            OrderTxt = c.OrderTxt;
            UniqueFlag = c.UniqueFlag;
            IncludeTransport = c.IncludeTransport;
            // TaxExempt is handled like Payment: ToDbModel maps null to false.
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
            // PrintPrice is the one flag whose null becomes true, not false, in ToDbModel.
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
            // This overwrites the value copied on the line above. When the related PostCode row is
            // loaded and its PostCode is non-null, that value wins; otherwise the client's stored
            // PostCodeText stays. For example, a client storing "A1" whose loaded PostCode row
            // holds "B2" gets "B2" here, and ToDbModel then writes "B2" into PostCodeText.
            PostCodeText = c.PostCode?.PostCode ?? c.PostCodeText;
            AccountId = c.AccountId;
        }

        /// <summary>
        /// Builds a new client object from the view's current values, with no MaxLength check, so
        /// strings longer than the attributes allow pass through unless validation ran earlier. The
        /// related PostCode row is not set; only PostCodeText and PostCodeId are carried.
        /// RecordVersion is passed as the same array reference the view holds.
        /// </summary>
        public SQL.Databases.WeighingSystem.Clients ToDbModel()
        {
            // Only three nullable flags are collapsed. Payment and TaxExempt become false when
            // null, and PrintPrice becomes true when null. Every other property, nullable or not,
            // is assigned unchanged, nulls included.
            return new SQL.Databases.WeighingSystem.Clients
            {
                Id = Id,
                RecordVersion = RecordVersion,
                RecordCreated = RecordCreated,
                RecordEdited = RecordEdited,
                RecordDeleted = RecordDeleted,
                RefNo = RefNo,
                Name = Name,
                CompanyId = CompanyId,
                ClientGroupId = ClientGroupId,
                ClientGroupFlag = ClientGroupFlag,
                Address1 = Address1,
                Address2 = Address2,
                PostCodeId = PostCodeId,
                PostOffice = PostOffice,
                State = State,
                Status = Status,
                Payment = Payment.GetValueOrDefault(),
                Tel1 = Tel1,
                Tel2 = Tel2,
                Fax1 = Fax1,
                Fax2 = Fax2,
                Email = Email,
                Web = Web,
                PriceListId = PriceListId,
                LocationsOff = LocationsOff,
                ContactNo1 = ContactNo1,
                Printer = Printer,
                Balance = Balance,
                LastBalanceEdit = LastBalanceEdit,
                OrgNo = OrgNo,
                CreditLimitId = CreditLimitId,
                AccountNo = AccountNo,
                TermsOfPayment = TermsOfPayment,
                Creator = Creator,
                LastBackup = LastBackup,
                ValidFromDate = ValidFromDate,
                ValidToDate = ValidToDate,
                ValidFromTime = ValidFromTime,
                ValidToTime = ValidToTime,
                ValidDays = ValidDays,
                Zone = Zone,
                Distance = Distance,
                CountyNo = CountyNo,
                OrderTxt = OrderTxt,
                UniqueFlag = UniqueFlag,
                IncludeTransport = IncludeTransport,
                TaxExempt = TaxExempt.GetValueOrDefault(),
                Vatpercent = Vatpercent,
                DriversLicenseNbr = DriversLicenseNbr,
                DriversLicense = DriversLicense,
                DateOfBirth = DateOfBirth,
                Employeer = Employeer,
                EmployeerPhone = EmployeerPhone,
                Height = Height,
                Weight = Weight,
                EyeColor = EyeColor,
                HairColor = HairColor,
                Marks = Marks,
                Sex = Sex,
                Race = Race,
                FirstName = FirstName,
                MiddleName = MiddleName,
                LastName = LastName,
                EcRemarks = EcRemarks,
                Remarks = Remarks,
                Idexpiration = Idexpiration,
                DisabledForThisSeason = DisabledForThisSeason,
                LastBarcodePrinted = LastBarcodePrinted,
                Editable = Editable,
                PrintPrice = PrintPrice.GetValueOrDefault(true),
                Bank = Bank,
                Iban = Iban,
                TradeRegNo = TradeRegNo,
                Exportable = Exportable,
                CommercialAccount = CommercialAccount,
                PrintTicket = PrintTicket,
                SupervisorEmail = SupervisorEmail,
                SupervisorDepartmentId = SupervisorDepartmentId,
                AutoAddScheduledProducts = AutoAddScheduledProducts,
                SupervisorEmailSentDate = SupervisorEmailSentDate,
                Dltype = Dltype,
                Ctcnumber = Ctcnumber,
                PayMethod = PayMethod,
                DriversLicenseId = DriversLicenseId,
                PostCodeText = PostCodeText,
                AccountId = AccountId
            };
        }

        /// <summary>
        /// Id is 0 when the view was built empty or from a null client.
        /// </summary>
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        /// <summary>
        /// In the message, {0} is filled with the member name and {1} with the limit. A
        /// 51-character Name therefore reports "Name cannot exceed 50 characters", while null
        /// passes. The limit counts string length and applies only when validation runs.
        /// </summary>
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public int ClientGroupId { get; set; }
        public bool? ClientGroupFlag { get; set; }
        [MaxLength(150, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Address1 { get; set; }
        [MaxLength(150, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Address2 { get; set; }
        public int? PostCodeId { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string PostOffice { get; set; }
        /// <summary>
        /// State may be at most two characters: "AB" passes and "ABC" fails validation.
        /// </summary>
        [MaxLength(2, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string State { get; set; }
        public int? Status { get; set; }
        /// <summary>
        /// Payment is nullable here even though ToDbModel always supplies a plain value for it.
        /// </summary>
        public bool? Payment { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Tel1 { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Tel2 { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Fax1 { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Fax2 { get; set; }
        [MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Email { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Web { get; set; }
        public int? PriceListId { get; set; }
        public bool? LocationsOff { get; set; }
        public int? ContactNo1 { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Printer { get; set; }
        /// <summary>
        /// Balance and LastBalanceEdit are copied independently; neither conversion updates one
        /// when the other changes.
        /// </summary>
        public decimal? Balance { get; set; }
        public DateTime? LastBalanceEdit { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string OrgNo { get; set; }
        public int? CreditLimitId { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string AccountNo { get; set; }
        public int? TermsOfPayment { get; set; }
        public int? Creator { get; set; }
        public DateTime? LastBackup { get; set; }
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate { get; set; }
        /// <summary>
        /// The valid-from and valid-to times are held as text of at most eight characters. Neither
        /// conversion parses them or checks their format.
        /// </summary>
        [MaxLength(8, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string ValidFromTime { get; set; }
        [MaxLength(8, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string ValidToTime { get; set; }
        public int? ValidDays { get; set; }
        [MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Zone { get; set; }
        public decimal? Distance { get; set; }
        public int? CountyNo { get; set; }
        [MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string OrderTxt { get; set; }
        public bool? UniqueFlag { get; set; }
        public bool? IncludeTransport { get; set; }
        public bool? TaxExempt { get; set; }
        public decimal? Vatpercent { get; set; }
        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string DriversLicenseNbr { get; set; }
        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string DriversLicense { get; set; }
        public DateTime? DateOfBirth { get; set; }
        [MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Employeer { get; set; }
        [MaxLength(25, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string EmployeerPhone { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Height { get; set; }
        [MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Weight { get; set; }
        [MaxLength(25, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string EyeColor { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string HairColor { get; set; }
        [MaxLength(150, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Marks { get; set; }
        /// <summary>
        /// Sex allows at most one character. An empty string also passes, because MaxLength sets no
        /// minimum.
        /// </summary>
        [MaxLength(1, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Sex { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Race { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string FirstName { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string MiddleName { get; set; }
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string LastName { get; set; }
        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string EcRemarks { get; set; }
        /// <summary>
        /// At 2000 characters, Remarks has the largest limit in the class.
        /// </summary>
        [MaxLength(2000, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Remarks { get; set; }
        public DateTime? Idexpiration { get; set; }
        public bool? DisabledForThisSeason { get; set; }
        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string LastBarcodePrinted { get; set; }
        public bool? Editable { get; set; }
        /// <summary>
        /// A null here reaches the database model as true through ToDbModel.
        /// </summary>
        public bool? PrintPrice { get; set; }
        [MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Bank { get; set; }
        [MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Iban { get; set; }
        [MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string TradeRegNo { get; set; }
        public bool? Exportable { get; set; }
        public bool? CommercialAccount { get; set; }
        public bool? PrintTicket { get; set; }
        [MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string SupervisorEmail { get; set; }
        public int? SupervisorDepartmentId { get; set; }
        public bool? AutoAddScheduledProducts { get; set; }
        public DateTime? SupervisorEmailSentDate { get; set; }
        public int? Dltype { get; set; }
        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Ctcnumber { get; set; }
        public int? PayMethod { get; set; }
        public int? DriversLicenseId { get; set; }
        /// <summary>
        /// Unlike most text fields here, PostCodeText has no MaxLength, so validation puts no
        /// length limit on it. After the constructor it may hold the linked post code rather than
        /// the stored text.
        /// </summary>
        public string PostCodeText { get; set; }
        /// <summary>
        /// AccountId is text limited to 50 characters. It is copied as a string both ways, not as a
        /// number.
        /// </summary>
        [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string AccountId { get; set; }
    }
}
