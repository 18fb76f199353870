/*
 * Binds invoice creation input: department, dates, an optional starting number, remarks, type, and
 * optional lists of order, client, project, PO and external ids.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.SQL.Databases.WeighingSystem;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request.v3;

[BindProperties]
public class CreateInvoiceRequest
{
  [Required]
  public int DepartmentId { get; set; }

  public DateTime? InvoiceDate { get; set; }

  [Required]
  public DateTime DueDate { get; set; }

  public DateTime? CompletedDate { get; set; }

  /// <summary>
  /// RegularExpressionAttribute must match the whole value, so only digits pass: "00123" is valid,
  /// "12a" is not; null or empty passes.
  /// </summary>
  [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} digits in length")]
  [RegularExpression("[0-9]{0,50}", ErrorMessage = "StartingInvoiceNumber must be all numerical and cannot exceed 50 numbers in length")]
  public string? StartingInvoiceNumber { get; set; }

  public string? Remarks { get; set; }

  public bool? RecalculateSurtaxOnInvoice { get; set; }

  public List<int>? OrderIds { get; set; }
  public List<int>? ClientIds { get; set; }
  public List<int>? ProjectIds { get; set; }
  /// <summary>
  /// MaxLength on a list checks its Count, so at most 50 PO numbers are accepted.
  /// </summary>
  [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
  public List<string>? PONumbers { get; set; }
  public List<int>? ExternalOrderIds { get; set; }

  public InvoiceTypes Type { get; set; }
  public DateTime? FromDate { get; set; }
  public DateTime? ToDate { get; set; }
}
