using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Request;

/// <summary>
/// Request to create v2 invoices from finished, unpaid tickets of a department, one invoice per
/// ticket or per group chosen by Type.
/// </summary>
[BindProperties]
public class CreateW8InvoiceRequest
{
  public int DepartmentId { get; set; }

  public InvoiceTypes Type { get; set; }

  public string? StartingInvoiceNumber { get; set; }

  public string? Status { get; set; }

  public string? PaymentType { get; set; }

  public string? Remarks { get; set; }

  public DateTime? InvoiceDate { get; set; }
  public DateTime? DueDate { get; set; }
  public DateTime? CompletedDate { get; set; }
  public DateTime? FromDate { get; set; }
  public DateTime? ToDate { get; set; }

  public bool? RecalculateSurtaxOnInvoice { get; set; }

  public List<int>? OrderIds { get; set; }
  public List<int>? ClientIds { get; set; }
  public List<int>? ProjectIds { get; set; }
  public List<string>? PONumbers { get; set; }
  public List<int>? ExternalOrderIds { get; set; }
}
