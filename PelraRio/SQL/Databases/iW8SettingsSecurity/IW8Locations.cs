/*
 * A company's site, mapped to ixdeRo_Locations, with its address, media path and the connection
 * string of its own weighing system database. Each location belongs to one company through
 * CompanyId, and the context refuses to delete a company that still has locations.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8Locations
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        /// <summary>
        /// Key to IW8Companies, stored in column CompanyID; the company's Locations list is the
        /// other end of this link.
        /// </summary>
        public int CompanyId { get; set; }
        public IW8Companies Company { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public string Guid { get; set; }
        /// <summary>
        /// Base path of the location's media.
        /// </summary>
        public string Cdnurl { get; set; }
        /// <summary>
        /// Connection string of the location's weighing system database.
        /// </summary>
        public string ConnString { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public bool? EnableUnmanned { get; set; }
        public iW8Type iW8Type { get; set; }
    }
}
