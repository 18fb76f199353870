/*
 * Carries a media item's id, file name parts and content; IsDataUrl flags data-URL content.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class TicketMediaRequest
{
  public int? OrderMediaId { get; set; }
  public string? FileNamePrefix { get; set; }
  public string? FileExtension { get; set; }
  public bool IsDataUrl { get; set; }
  public string? MediaContent { get; set; }
}
