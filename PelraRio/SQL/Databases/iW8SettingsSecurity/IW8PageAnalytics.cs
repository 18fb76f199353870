/*
 * One page view record, mapped to IW8PageAnalytics. The user and location ids are nullable plain
 * ints, with no key configured to either table.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8PageAnalytics
    {
        public int Id { get; set; }
        public DateTimeOffset RecordCreated { get; set; }
        public int? IW8UserId { get; set; }
        public int? IW8LocationId { get; set; }
        public string PageURI { get; set; }
        public string PagePath { get; set; }
        public string PageFriendlyName { get; set; }
    }
}
