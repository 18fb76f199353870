/*
 * A user's settings row, mapped to ixdeRo_UserSettings and listed in the user's UserSettings. It
 * holds the default company, location and department ids and the customer portal ids.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8UserSettings
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public int UserId { get; set; }
        [Newtonsoft.Json.JsonIgnore]
        public IW8Users User { get; set; }
        /// <summary>
        /// Plain nullable ids: the context configures no key from them to companies, locations or
        /// departments.
        /// </summary>
        public int? DefaultCompanyId { get; set; }
        public int? DefaultLocationId { get; set; }
        public int? DefaultDepartmentId { get; set; }
        /// <summary>
        /// A value in any of these marks a customer portal account.
        /// </summary>
        public int? CustomerPortalAccountID { get; set; }
        public int? CustomerPortalDriverID { get; set; }
        public int? CustomerPortalVehicleID { get; set; }
    }
}
