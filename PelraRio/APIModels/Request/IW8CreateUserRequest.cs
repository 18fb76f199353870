using PelraRio.Security.Models;

namespace PelraRio.APIModels.Request;

/// <summary>
/// Body of POST api/telretia/v2/IW8Users. IW8Role is stored as the user's JSON role; null keeps the
/// default administrator role.
/// </summary>
public class IW8CreateUserRequest
{
  public string Email { get; set; }
  public string? Password { get; set; }
  public string? FirstName { get; set; }
  public string? LastName { get; set; }
  public string? PhoneNumber { get; set; }
  public AccountRole IW8Role { get; set; }
  public IW8PortalAccountType? PortalType { get; set; }
  public int? PortalAccountID { get; set; }
  public List<CreateUserLocationRequest> IW8Locations { get; set; }
}
