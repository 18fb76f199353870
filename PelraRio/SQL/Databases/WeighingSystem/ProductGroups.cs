/*
 * A named, company-scoped product group that products belong to and that price-list details can
 * target, with an optional flag and an Rgb integer. The constructor starts both collections empty,
 * so adding products or details to a new group needs no null check.
 */
using System;
using System.Collections.Generic;

namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class ProductGroups {

        public ProductGroups()
        {
            PriceListDetails = new HashSet<PriceListDetails>();
            Products         = new HashSet<Products>();
        }

        public int Id                      { get; set; }
        public byte[] RecordVersion        { get; set; }
        public DateTime RecordCreated     { get; set; }
        public DateTime RecordEdited      { get; set; }
        public bool? RecordDeleted         { get; set; }
        public int RefNo                   { get; set; }
        public string Name                 { get; set; }
        public int CompanyId              { get; set; }
        /// <summary>
        /// Nullable bool, so null, false and true are three distinct values.
        /// </summary>
        public bool? Flag1                 { get; set; }
        public int? Rgb                    { get; set; }
        public string Remarks              { get; set; }

        public Companies Company                            { get; set; }
        public ICollection<PriceListDetails> PriceListDetails { get; set; }
        public ICollection<Products> Products                 { get; set; }
    }
}
