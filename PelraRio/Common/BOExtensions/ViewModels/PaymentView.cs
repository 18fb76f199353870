using PelraRio.Common.Enums;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Full payment shape: the slim fields and the payment's details, each with the order and
    /// invoice it names when those were loaded.
    /// </summary>
    public class PaymentView : PaymentSlimView
    {
        public PaymentView() { }

        public PaymentView(Payments payment, PaymentEntity? netEntity = null, int? netEntityId = null)
            : base(payment, netEntity, netEntityId)
        {
            PaymentDetails = payment?.PaymentDetails?.Select(pd => new PaymentDetailView(pd)).ToList();
        }

        public List<PaymentDetailView> PaymentDetails { get; set; }
    }

    /// <summary>
    /// One allocation of a payment (or of a refund, with a negative amount) to an order or invoice.
    /// </summary>
    public class PaymentDetailView
    {
        public PaymentDetailView() { }

        public PaymentDetailView(PaymentDetails detail)
        {
            Id = detail.Id;
            PaymentId = detail.PaymentID;
            ClientId = detail.ClientID;
            OrderId = detail.OrderID;
            InvoiceId = detail.InvoiceID;
            Amount = detail.Amount;
            Type = detail.Type;
            Order = detail.Order == null ? null : new OrderSlimView(detail.Order);
            Invoice = detail.Invoice == null ? null : new InvoiceSlimView(detail.Invoice);
        }

        public int Id { get; set; }
        public int PaymentId { get; set; }
        public int ClientId { get; set; }
        public int? OrderId { get; set; }
        public int? InvoiceId { get; set; }
        public decimal Amount { get; set; }
        public PaymentDetailsType Type { get; set; }
        public OrderSlimView Order { get; set; }
        public InvoiceSlimView Invoice { get; set; }
    }
}
