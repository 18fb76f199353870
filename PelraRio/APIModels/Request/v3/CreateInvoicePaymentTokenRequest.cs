/*
 * Holds invoice payment token input, either bound from a request or copied from a
 * CreatePaymentTokenRequest.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.APIModels.Request.v3;

[BindProperties]
public class CreateInvoicePaymentTokenRequest
{
  public string? W8Token { get; set; }

  public int? IW8CompanyId { get; set; }

  public int? IW8LocationId { get; set; }

  public int? IW8LocationRefNo { get; set; }

  public string MerchantId { get; set; }

  public decimal? Amount { get; set; }

  public int InvoiceId { get; set; }

  public int? ClientId { get; set; }

  /// <summary>
  /// Lets the model binder construct the type without arguments.
  /// </summary>
  public CreateInvoicePaymentTokenRequest() { }

  /// <summary>
  /// Copies the eight matching properties one by one from the given request.
  /// </summary>
  public CreateInvoicePaymentTokenRequest(CreatePaymentTokenRequest request)
  {
    W8Token = request.W8Token;
    IW8CompanyId = request.IW8CompanyId;
    IW8LocationId = request.IW8LocationId;
    IW8LocationRefNo = request.IW8LocationRefNo;
    MerchantId = request.MerchantId;
    InvoiceId = request.InvoiceId;
    ClientId = request.ClientId;

    Amount = request.Amount;
  }
}
