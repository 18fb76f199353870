/*
 * Binds optional invoice edits: status, remarks and payment type.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class PatchW8InvoiceRequest
{
  public DateTime? RecordEdited { get; set; }

  /// <summary>
  /// Only the listed casings match, so "PAID" fails; null passes unchecked.
  /// </summary>
  [RegularExpression("^((Paid)|(paid)|(Unpaid)|(unpaid))$")]
  public string? Status { get; set; }

  public string? Remarks { get; set; }

  [RegularExpression("^((Cash)|(cash)|(Card)|(card)|(Check)|(check)|(Other)|(other))$")]
  public string? PaymentType { get; set; }
}
