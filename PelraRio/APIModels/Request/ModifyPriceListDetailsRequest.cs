/*
 * Describes one price-list detail row, sent inside ModifyPriceListRequest.Details. The product
 * group and the product are each given as an id plus a reference number, and Remarks is the only
 * field with a length check.
 */
using PelraRio.SQL.Attributes;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
    public class ModifyPriceListDetailsRequest
    {
        /// <summary>
        /// Id is the only property in this class marked DisablePatch.
        /// </summary>
        [DisablePatch]
        public int? Id { get; set; }

        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int? DepartmentId { get; set; }

        public int? ProductGroupId { get; set; }

        public int? ProductGroupRefNo { get; set; }

        public int? ProductId { get; set; }

        public int? ProductRefNo { get; set; }

        public int Type { get; set; }

        public decimal Value { get; set; }

        public decimal Correction { get; set; }

        /// <summary>
        /// Under MaxLengthAttribute a null Remarks passes. Text over 10 characters fails, with the
        /// property name filling {0} and 10 filling {1}.
        /// </summary>
        [MaxLength(10, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Remarks { get; set; }

        public decimal CostPrice { get; set; }
    }
}
