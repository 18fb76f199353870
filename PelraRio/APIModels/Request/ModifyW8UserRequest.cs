/*
 * Carries the fields for changing a user record. Most flags are nullable bools, so an omitted flag
 * stays null and can be told apart from an explicit false.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.Common.Attributes.Validators;
using PelraRio.SQL.Databases.WeighingSystem;
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class ModifyW8UserRequest
{
  public DateTime? RecordEdited { get; set; }
  /// <summary>
  /// Not nullable, so an absent value binds as false.
  /// </summary>
  public bool RecordDeleted { get; set; }

  public bool? AllowManualWeightEntry { get; set; }

  /// <summary>
  /// Null passes; a 51-character name fails with "Name cannot exceed 50 characters".
  /// </summary>
  [MaxLength(50, ErrorMessage = "{0} cannot exceed {1} characters")]
  public string? Name { get; set; }

  /// <summary>
  /// Not nullable, so an unsent ProfileId binds as 0, the value the message says is rejected.
  /// </summary>
  [MinValue(1, ErrorMessage = "{0} is a required field and cannot be equal to 0")]
  public int ProfileId { get; set; }

  /// <summary>
  /// Optional, and null when no default department is sent.
  /// </summary>
  public int? DefaultDepartmentId { get; set; }

  public string? WelcomeMsg { get; set; }
  public string? Remarks { get; set; }
  public string? Signature { get; set; }

  public string? Email { get; set; }

  public bool? AllowUserToFinishTickets { get; set; }

  public bool? AllowUserToReprintChecks { get; set; }

  public bool? AllowUserToViewFinishedTickets { get; set; }

  public bool? AllowManualPriceAdjustments { get; set; }

  public bool? SendPriceChangeNotification { get; set; }

  public bool? UserRecalculatePrices { get; set; }

  public bool? SaveUI { get; set; }

  public bool? UserTransportFix { get; set; }

  public bool? UserCalculateAsphaltPrices { get; set; }

  public bool? UserShowExportButton { get; set; }

  public bool? UserExportFromDate { get; set; }

  public bool? HidePrices { get; set; }

  public bool? UserPriceListAdjust { get; set; }

  public bool? PrintStatus { get; set; }

  public bool? UserAllowMerge { get; set; }
  public bool? AllowCTCIDPrinting { get; set; }

  public bool? SimpleTabletMode { get; set; }
}
