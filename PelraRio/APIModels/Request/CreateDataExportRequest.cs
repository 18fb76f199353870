/*
 * Describes a data export request whose required fields are nullable, so an omitted value stays
 * null and fails [Required] instead of defaulting to zero.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

public enum ExportEntityType
{
  Orders,
  Payments,
  Invoices
}

[BindProperties]
public class CreateDataExportRequest
{
  [Required]
  public int? DepartmentId { get; set; }
  [Required]
  public DateTime? FromDate { get; set; }

  [Required]
  public DateTime? ToDate { get; set; }

  [Required]
  public ExportEntityType? ExportEntityType { get; set; }

  [Required]
  public string ExportFormatType { get; set; }

  [Required]
  public List<int> EntityIds { get; set; }
  /// <summary>
  /// The only optional field, left null when not sent.
  /// </summary>
  public int? FirstInvoiceNumber { get; set; }
}
