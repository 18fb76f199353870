/*
 * Media record tied to other data only through the strings RelateId, RelateName and RelateType,
 * with file paths, four media strings and device and user details; with no typed navigation
 * property, nothing links it to another class at compile time.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    using System;
    
    public class Media
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public System.DateTime RecordCreated { get; set; }
        public System.DateTime RecordEdited { get; set; }
        public Nullable<bool> RecordDeleted { get; set; }
        public string DeviceName { get; set; }
        public string DeviceType { get; set; }
        public string RelateId { get; set; }
        public string RelateName { get; set; }
        public string RelateType { get; set; }
        public string Path { get; set; }
        public string BackupPath { get; set; }
        public string Media1 { get; set; }
        public string Media2 { get; set; }
        public string Media3 { get; set; }
        public string Media4 { get; set; }
        public string Data1 { get; set; }
        public string CurrentUser { get; set; }
        public string ScanType { get; set; }
    }
}
