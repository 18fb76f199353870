/*
 * Declares plain data shapes for payment work: a request to create a payment against a list of
 * entity ids, a refund request that can carry refund amounts per order, and the details of a
 * Telretia Pay transaction. They hold no logic. CreatePaymentRequest can embed a
 * TelretiaPayTransaction, and CreatePaymentRefundRequest can embed a list of RefundRequestItem.
 */
using PelraRio.APIModels.Request;
using PelraRio.Common.Enums;
using PelraRio.SQL.Databases.WeighingSystem;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Utilities;
using Microsoft.AspNetCore.JsonPatch;
using System.Linq.Expressions;
using System.Text.Json;
using PelraRio.ErrorHandling;

using PaymentTypes = PelraRio.SQL.Databases.WeighingSystem.PaymentTypes;
using PelraRio.Security.Extensions;

namespace PelraRio.Common.BOExtensions.Managers
{
    public class CreatePaymentRequest
    {
        public PaymentTypes PaymentType { get; set; }
        public PaymentEntity ApplyToEntity { get; set; }
        public DateTime? PaymentDateTime { get; set; }
        /// <summary>
        /// Starts as null despite the null-forgiving initializer, so callers must assign it before
        /// reading or iterating it.
        /// </summary>
        public List<int> EntityIds { get; set; } = null!;
        public decimal Amount { get; set; }
        public string? CheckNumber { get; set; } = null;
        public int? DepartmentId { get; set; } = null;
        public int? PaymentTypeEntityId { get; set; } = null;
        /// <summary>
        /// Card token and transaction details are optional and only filled when the payment goes
        /// through the Telretia Pay service.
        /// </summary>
        public string? TelretiaPayCardToken { get; set; } = null;
        public TelretiaPayTransaction? TelretiaPayTransaction { get; set; } = null;
    }

    public class RefundRequestItem
    {
        public int OrderId { get; set; }
        public decimal RefundAmount { get; set; }
    }


    public class CreatePaymentRefundRequest
    {
        public decimal? Amount { get; set; } = null;
        public RefundPaymentEntity? EntityType { get; set; } = null;
        public int? EntityId { get; set; } = null;

        /// <summary>
        /// Each item pairs an order id with the amount to refund on it; the list stays null when
        /// unset.
        /// </summary>
        public List<RefundRequestItem>? RefundItems { get; set; } = null;
        /// <summary>
        /// Nullable, yet it defaults to false rather than null when the request leaves it out.
        /// </summary>
        public bool? UpdateOrderPaidStatus { get; set; }= false;

        public int? PaymentId { get; set; } = null;
    }

    public class TelretiaPayTransaction
    {
        public long TransactionId { get; set; }
        public decimal Amount { get; set; }
        public decimal ProcessingFee { get; set; }
        public DateTime? AuthorizedDateTime { get; set; }
    }
}
