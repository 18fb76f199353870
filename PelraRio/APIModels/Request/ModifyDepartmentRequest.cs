/*
 * Carries the fields a caller sends to create or change a department, with DataAnnotations
 * attributes setting the input rules. Name and CompanyId are the required values, and most text
 * fields have a maximum length whose message fills {0} with the property name and {1} with the
 * limit. Nullable fields can be left out, while the plain bool and int fields fall back to false
 * or 0 when absent.
 */
using PelraRio.Common.Attributes.Validators;


using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
	public class ModifyDepartmentRequest
	{
		public DateTime? RecordCreated { get; set; }

		public DateTime? RecordEdited { get; set; }

		public bool? RecordDeleted { get; set; }

		public int? RefNo { get; set; }

		/// <summary>
		/// Required refuses null, empty and whitespace-only text, while MaxLength lets null
		/// through, so only Required stops a missing Name. A 51-character name fails with "Name
		/// cannot exceed 50 characters".
		/// </summary>
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		[Required]
		public string Name { get; set; }

		/// <summary>
		/// Required cannot catch an omitted int because it is never null, so an absent CompanyId
		/// arrives as 0. The MinValue check, whose message reports any value below 1 as an error,
		/// is what rules that out.
		/// </summary>
		[Required]
		[MinValue(1, ErrorMessage = "{0} is a required field and cannot have a value less than {1}")]
		public int CompanyId { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Address1 { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Address2 { get; set; }

		public int? PostCodeId { get; set; }

		public string PostOffice { get; set; }

		/// <summary>
		/// State allows at most two characters here, against five on the client contact model.
		/// </summary>
		[MaxLength(2, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string State { get; set; }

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

		public int? QuaryNo { get; set; }

		public int? QuaryLocationNo { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string OrgNo { get; set; }

		[MaxLength(20, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string AccountNo { get; set; }

		public int? PriceListId { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string CheckPrinterName { get; set; }

		public int? CurrentCheckNumber { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string CheckAccountingNumber { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string CheckRoutingNumber { get; set; }

		public int? CheckThreshold { get; set; }

		/// <summary>
		/// CheckSignature has no length attribute, unlike the other check text fields, which are
		/// capped at 255.
		/// </summary>
		public string CheckSignature { get; set; }

		/// <summary>
		/// UsePrintChecks, UseCreditCardProcessing, PromptUser and PaymentOption are plain bools,
		/// so leaving one out sets it to false instead of leaving it unset.
		/// </summary>
		public bool UsePrintChecks { get; set; }

		public bool UseCreditCardProcessing { get; set; }

		public bool PromptUser { get; set; }

		public bool PaymentOption { get; set; }

		[MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Remarks { get; set; }

		public int? LastRunningNo { get; set; }

		public int? ProgramType { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string Certificate { get; set; }

		[MaxLength(30, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SqlserverName { get; set; }

		/// <summary>
		/// ApiloginKey and TransactionKey are only length-checked, at 50 characters each, and no
		/// format rule applies to them.
		/// </summary>
		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string ApiloginKey { get; set; }

		[MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string TransactionKey { get; set; }

		public int? CardProcessingType { get; set; }

		public bool? EnableCheckNumber { get; set; }

		[MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
		public string SupervisorEmail { get; set; }

		public bool AutoAddScheduledProducts { get; set; }

		public int? CampaignId { get; set; }
	}
}
