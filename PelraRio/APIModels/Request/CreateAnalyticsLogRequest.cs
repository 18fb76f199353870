namespace PelraRio.APIModels.Request;

/// <summary>
/// A page the UI shows, logged by IW8Analytics.
/// </summary>
public class CreateAnalyticsLogRequest
{
  public int? IW8LocationId { get; set; }
  public string PageFriendlyName { get; set; }
  public string PagePath { get; set; }
  public string PageURI { get; set; }
}
