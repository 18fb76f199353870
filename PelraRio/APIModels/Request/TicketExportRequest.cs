/*
 * Binds a ticket export query: a required date range plus optional department, export, client,
 * project, supplier, product, vehicle and invoice filters.
 */
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class TicketExportRequest
{
  public int? DepartmentId { get; set; }

  [Required]
  public DateTime StartDate { get; set; }

  [Required]
  public DateTime EndDate { get; set; }

  public int? ExportId { get; set; }
  public int? ClientId { get; set; }
  public int? ProjectId { get; set; }
  public int? SupplierId { get; set; }
  public int? ProductId { get; set; }
  public int? FirstInvoiceNumber { get; set; }
  /// <summary>
  /// Nullable, so an unsent flag stays null rather than false.
  /// </summary>
  public bool? SkipExportableChecks { get; set; }
  public string? VehicleRegNo { get; set; }
}
