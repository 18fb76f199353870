namespace PelraRio.APIModels.Request;

/// <summary>
/// What a pay token carries: who is paid (company, location, merchant) and for what (invoice,
/// client, amount).
/// </summary>
public class CreatePaymentTokenRequest
{
  public string? W8Token { get; set; }

  public int? IW8CompanyId { get; set; }

  public int? IW8LocationId { get; set; }

  public int? IW8LocationRefNo { get; set; }

  public string MerchantId { get; set; }

  public int InvoiceId { get; set; }

  public int? ClientId { get; set; }

  public decimal? Amount { get; set; }
}
