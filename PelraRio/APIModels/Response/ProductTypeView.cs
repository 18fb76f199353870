/*
 * Copies a ProductTypes record into a response. It has the same fields as ProductGroupView plus
 * PaymentType, HoldPaymentDays and AccumulateProjectDelivered. A null type returns early, leaving
 * Id 0 and every nullable field null.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProductTypeView
    {
        public ProductTypeView() { }

        public ProductTypeView(ProductTypes? t)
        {
            // The early return keeps a missing type from throwing on the first read.
            if (t == null)
                return;
            this.Id = t.Id;
            this.RecordVersion = t.RecordVersion;
            this.RecordCreated = t.RecordCreated;
            this.RecordEdited = t.RecordEdited;
            this.RecordDeleted = t.RecordDeleted;
            this.RefNo = t.RefNo;
            this.Name = t.Name;
            this.CompanyId = t.CompanyId;
            this.Flag1 = t.Flag1;
            this.Rgb = t.Rgb;
            this.Remarks = t.Remarks;
            // PaymentType and HoldPaymentDays stay null when the record has no value, so callers
            // must not read null as zero.
            this.PaymentType = t.PaymentType;
            this.HoldPaymentDays = t.HoldPaymentDays;
            this.AccumulateProjectDelivered = t.AccumulateProjectDelivered;
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public int CompanyId { get; set; }
        public bool? Flag1 { get; set; }
        public int? Rgb { get; set; }
        public string? Remarks { get; set; }
        public int? PaymentType { get; set; }
        public int? HoldPaymentDays { get; set; }
        public bool? AccumulateProjectDelivered { get; set; }
    }
}
