/*
 * Copies a client group entity into a flat response, field by field, with no nested views. A null
 * group produces an empty view.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ClientGroupView
    {
        public ClientGroupView(){ }

        public ClientGroupView(ClientGroups? c)
        {
            if (c == null)
                return;
            this.Id = c.Id;
            // RecordVersion shares the entity's array reference; it is not a copy.
            this.RecordVersion = c.RecordVersion;
            this.RecordCreated = c.RecordCreated;
            this.RecordEdited = c.RecordEdited;
            this.RecordDeleted = c.RecordDeleted;
            this.RefNo = c.RefNo;
            this.Name = c.Name;
            this.CompanyId = c.CompanyId;
            // The price list, credit limit and product limit are exposed only as ids. No related
            // views are built, so callers must look them up separately.
            this.PriceListId = c.PriceListId;
            this.AutoEnable = c.AutoEnable;
            this.Flag1 = c.Flag1;
            // Rgb is copied as the raw int, with no colour conversion.
            this.Rgb = c.Rgb;
            this.CreditLimitId = c.CreditLimitId;
            this.TermsOfPayment = c.TermsOfPayment;
            this.Remarks = c.Remarks;
            this.ProductLimitId = c.ProductLimitId;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        /// <summary>
        /// Name is non-nullable in type, but it is null on an empty view.
        /// </summary>
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public int? PriceListId { get; set; }
        public bool? AutoEnable { get; set; }
        public bool? Flag1 { get; set; }
        public int? Rgb { get; set; }
        public int? CreditLimitId { get; set; }
        public int? TermsOfPayment { get; set; }
        public string? Remarks { get; set; }
        public int? ProductLimitId { get; set; }
    }
}
