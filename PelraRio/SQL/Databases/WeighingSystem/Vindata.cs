/*
 * Holds one VIN record: the VIN string and raw VinData text, plus year, make, model and colour as
 * text. It also holds a plate number, purchase date, title number and jurisdiction, along with
 * several flags and plain id numbers.
 */
using System;

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class Vindata
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        /// <summary>
        /// RefNo is nullable here, so a record may have no reference number.
        /// </summary>
        public int? RefNo { get; set; }
        public string Vin { get; set; }
        public string Year { get; set; }
        public string Make { get; set; }
        public string Model { get; set; }
        public string Color { get; set; }
        public string VehicleVinImagePath { get; set; }
        public string VehicleVinImage { get; set; }
        public DateTime? DatePurchased { get; set; }
        public string LicensePlateNo { get; set; }
        public bool? IntendedForExport { get; set; }
        public bool? Vinconfirmed { get; set; }
        /// <summary>
        /// Disposition is a nullable int, with no enum or rule attached to it here.
        /// </summary>
        public int? Disposition { get; set; }
        /// <summary>
        /// ExportedId, SoldToId and PurchasedFromId have no navigation properties, so they are
        /// plain numbers here.
        /// </summary>
        public int? ExportedId { get; set; }
        public int? SoldToId { get; set; }
        public int? PurchasedFromId { get; set; }
        public string VinData { get; set; }
        public string Remarks { get; set; }
        public string TitleNumber { get; set; }
        public string TitleJurisdiction { get; set; }
        public bool? IsAtrailer { get; set; }
        public bool? IsExempt { get; set; }
    }
}
