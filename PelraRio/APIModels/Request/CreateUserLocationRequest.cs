namespace PelraRio.APIModels.Request;

/// <summary>
/// A yard for a new user: its IW8LocationId, or its RefNo within IW8CompanyId.
/// </summary>
public class CreateUserLocationRequest
{
  public int? IW8CompanyId { get; set; }
  public int? IW8LocationId { get; set; }
  public int? IW8LocationRefNo { get; set; }
}
