/*
 * Carries optional invoice changes; every field is nullable, so unsent ones remain null.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.APIModels.Request.v3;

[BindProperties]
public class PatchInvoiceRequest
{
  public DateTime? RecordEdited { get; set; }

  public string? Remarks { get; set; }

  public DateTime? DueDate { get; set; }
}
