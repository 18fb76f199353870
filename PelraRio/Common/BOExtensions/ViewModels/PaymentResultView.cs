/*
 * Wraps the outcome of a payment request. The success constructors store the request and a
 * PaymentView of the recorded payment and set IsSuccessful; the failure constructors store the
 * request and an ErrorResultView, leaving IsSuccessful false and Payment null.
 */
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels
{
    /// <summary>
    /// Outcome of one payment or refund request: the request, and either the payment recorded or
    /// the error it failed with.
    /// </summary>
    public class PaymentResultView
    {
        public PaymentResultView() { }

        /// <summary>
        /// Leaves Request null.
        /// </summary>
        public PaymentResultView(Payments payment) : this(null, payment) { }

        public PaymentResultView(CreatePaymentRequest request, Payments payment)
        {
            Request = request;
            Payment = new PaymentView(payment);
            IsSuccessful = true;
        }

        /// <summary>
        /// Builds the error from the exception's reason and details, also passing it as an
        /// Exception when it is one, else null.
        /// </summary>
        public PaymentResultView(CreatePaymentRequest request, IScaleitException ex)
            : this(request, new ErrorResultView(ex.ErrorReason, ex.ErrorDetails, ex as System.Exception)) { }

        public PaymentResultView(CreatePaymentRequest request, ErrorResultView error)
        {
            Request = request;
            Error = error;
        }

        public bool IsSuccessful { get; set; }
        public CreatePaymentRequest Request { get; set; }
        public PaymentView Payment { get; set; }
        public ErrorResultView Error { get; set; }
    }
}
