/*
 * News item row mapped to ixdeRo_News. NewsType is stored as the int of a NewsTypes value, so
 * renumbering that enum changes how existing rows read.
 */
#nullable disable

using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity
{
    public partial class IW8News
    {
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public NewsTypes NewsType { get; set; }
    }
}
