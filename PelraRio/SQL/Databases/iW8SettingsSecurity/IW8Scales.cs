/*
 * A weighing scale at a location, mapped to ixdeRo_Scales, with its last reported weight, unit,
 * status and contact time.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Scales
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int CompanyId { get; set; }
        public int LocationId { get; set; }
        public string ScaleId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        /// <summary>
        /// The context stores this as decimal(18,2), so a weight keeps two places after the point.
        /// </summary>
        public decimal? Weight { get; set; }
        public string Status { get; set; }
        public DateTime? LastContact { get; set; }
    }
}
