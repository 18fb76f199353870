/*
 * Copies a Payments row into a short shape and works out NetAmount. The value from GetNetAmount is
 * kept unless netEntity, netEntityId and a loaded PaymentDetails collection are all present, in
 * which case the detail amounts replace it.
 */
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Short payment shape; InvoiceView lists an invoice's payments with it. Given an invoice or
    /// order (netEntity, netEntityId), NetAmount is the part of the payment's details that went to
    /// it; otherwise it is the payment's value less its processing fee.
    /// </summary>
    public class PaymentSlimView
    {
        public PaymentSlimView() { }

        /// <summary>
        /// A null payment returns early, leaving Value, ProcessingFee, NetAmount and Balance at 0
        /// and Id 0.
        /// </summary>
        public PaymentSlimView(Payments payment, PaymentEntity? netEntity = null, int? netEntityId = null)
        {
            if (payment == null)
            {
                return;
            }
            Id = payment.Id;
            RecordCreated = payment.RecordCreated;
            RecordDeleted = payment.RecordDeleted;
            PaymentDateTime = payment.PaymentDateTime;
            Type = payment.Type;
            ClientId = payment.ClientId;
            OrderId = payment.OrderId;
            Value = payment.Value;
            ProcessingFee = payment.ProcessingFee;
            Balance = payment.Balance;
            Remarks = payment.Remarks;
            Info = payment.Info;
            CheckNumber = payment.CheckNumber;
            TransactionID = payment.TransactionID;
            RefundForID = payment.RefundForID;
            IW8UserName = payment.IW8UserName;
            NetAmount = payment.GetNetAmount();
            if (netEntity != null && netEntityId != null && payment.PaymentDetails != null)
            {
                // Sums the detail rows that match the entity. For example, details with InvoiceID
                // 7, 7 and 9 and amounts 40, 10 and 25 give NetAmount 50 for Invoice and id 7. For
                // a PaymentEntity other than Invoice or Order every detail matches, so the sum
                // covers them all; no matching detail gives 0.
                NetAmount = payment.PaymentDetails
                    .Where(pd => netEntity == PaymentEntity.Invoice ? pd.InvoiceID == netEntityId
                        : netEntity == PaymentEntity.Order ? pd.OrderID == netEntityId : true)
                    .Sum(pd => pd.Amount);
            }
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool? RecordDeleted { get; set; }
        public DateTime PaymentDateTime { get; set; }
        public PaymentTypes? Type { get; set; }
        public int? ClientId { get; set; }
        public int? OrderId { get; set; }
        public decimal Value { get; set; }
        public decimal ProcessingFee { get; set; }
        public decimal NetAmount { get; set; }
        public decimal Balance { get; set; }
        public string Remarks { get; set; }
        public string Info { get; set; }
        public string CheckNumber { get; set; }
        public string TransactionID { get; set; }
        public int? RefundForID { get; set; }
        public string IW8UserName { get; set; }
    }
}
