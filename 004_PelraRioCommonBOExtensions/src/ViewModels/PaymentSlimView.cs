using PelraRio.Common.Enums;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short payment shape; InvoiceView lists an invoice's payments with it.
    /// </summary>
    public class PaymentSlimView
    {
        public PaymentSlimView() { }

        /// <summary>
        /// Copies the payment; given an order or invoice, Amount is the part of the payment its
        /// details apply to that entity, else the payment's whole value.
        /// </summary>
        public PaymentSlimView(Payments payment, PaymentEntity? entityType, int? entityId)
        {
            if (payment == null)
                return;
            Id = payment.Id;
            PaymentDateTime = payment.PaymentDateTime;
            Type = payment.Type;
            Value = payment.Value;
            ProcessingFee = payment.ProcessingFee;
            Remarks = payment.Remarks;
            RefundForID = payment.RefundForID;
            var details = payment.PaymentDetails ?? new List<PaymentDetails>();
            Amount = entityType switch
            {
                PaymentEntity.Invoice => details.Where(detail => detail.InvoiceID == entityId).Sum(detail => detail.Amount),
                PaymentEntity.Order => details.Where(detail => detail.OrderID == entityId).Sum(detail => detail.Amount),
                _ => payment.Value
            };
        }

        public int Id { get; set; }
        public DateTime PaymentDateTime { get; set; }
        public PaymentTypes? Type { get; set; }
        public decimal Value { get; set; }
        public decimal ProcessingFee { get; set; }
        public decimal Amount { get; set; }
        public string Remarks { get; set; }
        public int? RefundForID { get; set; }
    }
}
