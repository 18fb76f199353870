/*
 * Holds one project as sent in a modify request: name and reference, client and price list links,
 * contact and address text, tax and transport flags, an ordered quantity with its overrun flag,
 * and links to product, supplier, haulier and project type. Name is the only field that validation
 * requires. RecordCreated carries DisablePatch from PelraRio.SQL.Attributes.
 */
using PelraRio.SQL.Attributes;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
    public class ModifyProjectRequest
    {
        /// <summary>
        /// RecordCreated is the one property in this class marked DisablePatch.
        /// </summary>
        [DisablePatch]
        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        /// <summary>
        /// RequiredAttribute rejects null, and by default also empty or whitespace-only text. This
        /// makes Name the one field that validation forces a caller to supply.
        /// </summary>
        [Required]
        public string Name { get; set; }

        public int? RefNo { get; set; }

        public int? ClientId { get; set; }

        public string Km1 { get; set; }

        /// <summary>
        /// Km2 is a double?, the only double in these request models, while Km1 next to it is a
        /// string.
        /// </summary>
        public double? Km2 { get; set; }

        public int? KommuneNr { get; set; }

        public int? PriceListId { get; set; }

        public string OrderTxt { get; set; }

        public string Remarks { get; set; }

        public bool? UniqueFlag { get; set; }

        public string Address1 { get; set; }

        public string Address2 { get; set; }

        public int? PostCodeId { get; set; }

        public string PostCodeText { get; set; }

        public string PostOffice { get; set; }

        public string Tel1 { get; set; }

        public string Tel2 { get; set; }

        public string TelSms { get; set; }

        public string Fax { get; set; }

        public string Email { get; set; }

        public string Web { get; set; }

        public string State { get; set; }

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

        public string Code { get; set; }

        public bool? AutoAddScheduledProducts { get; set; }

        public decimal? VATPercent { get; set; }
    }
}
