namespace PelraRio.APIModels.Request;

/// <summary>
/// Body of the legacy user creation (POST api/users/{companyid}). PortalType V, A or D links
/// PortalId as the portal vehicle, account or driver.
/// </summary>
public class CreateUserRequest
{
  public string Username { get; set; }
  public string Password { get; set; }
  public int? DefaultLocationId { get; set; }
  public int? W8LocationId { get; set; }
  public string? PortalType { get; set; }
  public int? PortalId { get; set; }
}
