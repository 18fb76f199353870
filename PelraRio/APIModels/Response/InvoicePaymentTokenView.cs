/*
 * Serializes a payment token request with ToJSON, passes that text through W8Security's Encrypt,
 * and exposes only the output as W8Token; a null request leaves W8Token null.
 */
using PelraRio.APIModels.Request;
using PelraRio.Common.Extensions;
using PelraRio.Security.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class InvoicePaymentTokenView
    {
        public string W8Token { get; set; }
        public InvoicePaymentTokenView()
        { }
        public InvoicePaymentTokenView(CreatePaymentTokenRequest tokenRequest)
        {
            if (tokenRequest == null) return;
            W8Token = new W8Security().Encrypt(tokenRequest.ToJSON());
        }
    }
}
