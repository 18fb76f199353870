/*
 * Defines two request bodies, one for a client contact and one for a client, each a flat set of
 * properties whose DataAnnotations attributes set the input rules. The contact model gives every
 * limit its own message, filled with the property name and the limit. Most limits on the client
 * model carry no message and use the framework's default text. Nullable properties can be left
 * out, and the few non-nullable ones take their type's default when absent.
 */
using PelraRio.SQL.Attributes;

using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
	public class ModifyClientContactRequest
	{
		public DateTime? RecordCreated { get; set; }
		public bool? RecordDeleted { get; set; }

		/// <summary>
		/// Name and Surname are the only required contact fields, and Required also refuses empty
		/// or whitespace-only text.
		/// </summary>
		[Required]
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Name { get; set; }

		[Required]
		[MaxLength(60, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Surname { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Tel1 { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Tel2 { get; set; }

		[MaxLength(15, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string TelSms { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Fax1 { get; set; }

		[MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Email { get; set; }

		/// <summary>
		/// Both length checks let null through, so Password may be omitted, but a given value must
		/// have 5 to 20 characters. For example, "abcd" fails with "Password must be at least 5
		/// characters long".
		/// </summary>
		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		[MinLength(5, ErrorMessage = "{0} must be at least {1} characters long")]
		public string Password { get; set; }

		public bool? NoReceipts { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Remarks { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ReportName { get; set; }

		public bool? AutoRunReport { get; set; }

		/// <summary>
		/// AutoRunTime is text of up to 25 characters, and no time format is checked.
		/// </summary>
		[MaxLength(25, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string AutoRunTime { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Address1 { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Address2 { get; set; }

		public int? PostCodeId { get; set; }

		[MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string PostOffice { get; set; }

		/// <summary>
		/// State allows five characters here but only two on the client and department models.
		/// </summary>
		[MaxLength(5, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string State { get; set; }

		/// <summary>
		/// As a plain bool, EnableIW8Access becomes false whenever it is omitted.
		/// </summary>
		public bool EnableIW8Access { get; set; }
	}

	public class ModifyClientRequest
	{
		/// <summary>
		/// Id is marked DisablePatch from PelraRio.SQL.Attributes.
		/// </summary>
		[DisablePatch]
		public int? Id { get; set; }
		public DateTime? RecordEdited { get; set; }
		public bool? RecordDeleted { get; set; }
		/// <summary>
		/// RefNo is a plain int, so an omitted value becomes 0, while the nullable fields around it
		/// stay null.
		/// </summary>
		public int RefNo { get; set; }

		/// <summary>
		/// Name is the only required client field. Because no custom text is given, a 51-character
		/// name fails with the default MaxLength message.
		/// </summary>
		[Required]
		[MaxLength(50)]
		public string Name { get; set; }

		public int? CompanyId { get; set; }

		public int? ClientGroupId { get; set; }

		public int? ClientGroupRefNo { get; set; }

		public bool? ClientGroupFlag { get; set; }

		[MaxLength(150)]
		public string Address1 { get; set; }

		[MaxLength(150)]
		public string Address2 { get; set; }

		public int? PostCodeId { get; set; }

		/// <summary>
		/// PostCodeText and PostOffice have no length attribute, so no size rule applies to them
		/// here.
		/// </summary>
		public string PostCodeText { get; set; }

		public string PostOffice { get; set; }

		[MaxLength(2)]
		public string State { get; set; }

		public int? Status { get; set; }

		public bool? Payment { get; set; }

		[MaxLength(20)]
		public string Tel1 { get; set; }

		[MaxLength(20)]
		public string Tel2 { get; set; }

		[MaxLength(20)]
		public string Fax1 { get; set; }

		[MaxLength(20)]
		public string Fax2 { get; set; }

		[MaxLength(100)]
		public string Email { get; set; }

		[MaxLength(50)]
		public string Web { get; set; }

		public int? PriceListId { get; set; }

		public bool? LocationsOff { get; set; }

		public int? ContactNo1 { get; set; }

		public string Printer { get; set; }

		public DateTime? LastBalanceEdit { get; set; }

		public string OrgNo { get; set; }

		public int? CreditLimitId { get; set; }

		/// <summary>
		/// CreditLimitValue and the other decimal fields accept any value, negatives included,
		/// because no range attribute is set.
		/// </summary>
		public decimal? CreditLimitValue { get; set; }

		public string AccountNo { get; set; }

		public int? TermsOfPayment { get; set; }

		public int? Creator { get; set; }

		public DateTime? LastBackup { get; set; }

		public DateTime? ValidFromDate { get; set; }

		public DateTime? ValidToDate { get; set; }

		/// <summary>
		/// ValidFromTime and ValidToTime are free text, and nothing here checks that ValidFromDate
		/// comes before ValidToDate.
		/// </summary>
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

		/// <summary>
		/// Each name part takes up to 50 characters and is checked apart from Name; no rule ties
		/// the parts to it.
		/// </summary>
		[MaxLength(50)]
		public string FirstName { get; set; }

		[MaxLength(50)]
		public string MiddleName { get; set; }

		[MaxLength(50)]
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

		/// <summary>
		/// AccountId is the one client field with a custom message: 51 characters gives "AccountId
		/// cannot exceed 50 characters in length".
		/// </summary>
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters in length")]
		public string AccountId { get; set; }
	}
}
