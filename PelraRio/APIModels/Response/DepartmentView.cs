/*
 * Provides two response shapes for a department row. The slim one carries id, company, name and
 * address fields; the full one inherits those and adds contact, check printing, card processing
 * and other settings columns. The full view's constructor first runs the slim constructor through
 * base(d) and then copies the rest. A third constructor chains to the full one and then sets the
 * business type, which the row itself does not supply. In the two constructors that take only a
 * row, a null row leaves every property at its default.
 */
using PelraRio.Common.Enums.General;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class DepartmentSlimView
    {
        public DepartmentSlimView() { }

        /// <summary>
        /// Copies only the seven fields declared on this class, and returns early on a null
        /// department.
        /// </summary>
        public DepartmentSlimView(Departments dept) 
        {
            if(dept == null) { return; }

            Id = dept.Id;
            CompanyId = dept.CompanyId;
            Name = dept.Name;
            Address1 = dept.Address1;
            Address2 = dept.Address2;
            PostOffice = dept.PostOffice;
            State = dept.State;
        }

        public int Id { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string PostOffice { get; set; }
        public string State { get; set; }
    }

    /// <summary>
    /// Inherits Id, CompanyId, Name and the address fields, so a DepartmentView can be used
    /// wherever a DepartmentSlimView is expected.
    /// </summary>
    public class DepartmentView : DepartmentSlimView
    {
        public DepartmentView() { }

        /// <summary>
        /// base(d) runs first and fills the inherited fields. Its early return only leaves the base
        /// constructor, so this body repeats the null check before reading d; without it, a null
        /// row would throw at the first property read.
        /// </summary>
        public DepartmentView(Departments d) : base(d)
        {
            if (d == null) { return; }

            RecordVersion = d.RecordVersion;
            RecordCreated = d.RecordCreated;
            RecordEdited = d.RecordEdited;
            RecordDeleted = d.RecordDeleted;
            RefNo = d.RefNo;
            // CompanyId is assigned again with the value the base constructor already copied, so
            // the result is unchanged.
            CompanyId = d.CompanyId;
            PostCodeId = d.PostCodeId;
            Tel1 = d.Tel1;
            Tel2 = d.Tel2;
            Fax1 = d.Fax1;
            Fax2 = d.Fax2;
            Email = d.Email;
            Web = d.Web;
            QuaryNo = d.QuaryNo;
            QuaryLocationNo = d.QuaryLocationNo;
            OrgNo = d.OrgNo;
            AccountNo = d.AccountNo;
            PriceListId = d.PriceListId;
            CheckPrinterName = d.CheckPrinterName;
            // CurrentCheckNumber and LastRunningNo are copied as snapshots of the row; the view
            // does not advance or reserve numbers.
            CurrentCheckNumber = d.CurrentCheckNumber;
            CheckAccountingNumber = d.CheckAccountingNumber;
            CheckRoutingNumber = d.CheckRoutingNumber;
            CheckThreshold = d.CheckThreshold;
            CheckSignature = d.CheckSignature;
            UsePrintChecks = d.UsePrintChecks;
            UseCreditCardProcessing = d.UseCreditCardProcessing;
            PromptUser = d.PromptUser;
            PaymentOption = d.PaymentOption;
            Remarks = d.Remarks;
            LastRunningNo = d.LastRunningNo;
            ProgramType = d.ProgramType;
            Certificate = d.Certificate;
            SqlserverName = d.SqlserverName;
            ApiloginKey = d.ApiloginKey;
            TransactionKey = d.TransactionKey;
            CardProcessingType = d.CardProcessingType;
            EnableCheckNumber = d.EnableCheckNumber;
            SupervisorEmail = d.SupervisorEmail;
            AutoAddScheduledProducts = d.AutoAddScheduledProducts;
            UseTelretiaPay = d.UseTelretiaPay;
        }

        /// <summary>
        /// Chains to the single-argument constructor, so the row fields are copied, or left at
        /// their defaults for a null row, before BusinessType is set. BusinessType is assigned even
        /// when dept is null.
        /// </summary>
        public DepartmentView(Departments dept, BusinessTypes businessType) : this(dept)
        {
            BusinessType = businessType;
        }

        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public int? PostCodeId { get; set; }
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
        public int? PriceListId { get; set; }
        public string CheckPrinterName { get; set; }
        public int? CurrentCheckNumber { get; set; }
        public string CheckAccountingNumber { get; set; }
        public string CheckRoutingNumber { get; set; }
        public int? CheckThreshold { get; set; }
        public string CheckSignature { get; set; }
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
        public bool? UseTelretiaPay { get; set; }
        /// <summary>
        /// BusinessType is nullable, so views built without a business type report null rather than
        /// the enum's zero value.
        /// </summary>
        public BusinessTypes? BusinessType { get; set; }
    }
}
