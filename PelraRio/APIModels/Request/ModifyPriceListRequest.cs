/*
 * Holds one price list, with its name, company, validity window and remarks, plus a Details list
 * of ModifyPriceListDetailsRequest rows. It has no id property of its own.
 */
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request
{
    public class ModifyPriceListRequest
    {
        public DateTime? RecordCreated { get; set; }

        public DateTime? RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int? RefNo { get; set; }

        /// <summary>
        /// Validation fails for a Name longer than 100 characters, while a null Name passes,
        /// because MaxLength does not test null.
        /// </summary>
        [MaxLength(100, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Name { get; set; }

        public int CompanyId { get; set; }

        public DateTime? ValidFromDate { get; set; }

        public DateTime? ValidToDate { get; set; }

        public string ValidFromTime { get; set; }

        public string ValidToTime { get; set; }

        public int? ValidDays { get; set; }

        [MaxLength(255, ErrorMessage = "{0} cannot exceed {1} characters")]
        public string Remarks { get; set; }
        /// <summary>
        /// No initializer, so Details is null when the payload leaves it out, rather than an empty
        /// list.
        /// </summary>
        public List<ModifyPriceListDetailsRequest> Details { get; set; }
    }
}
