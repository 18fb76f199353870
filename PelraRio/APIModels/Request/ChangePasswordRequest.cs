namespace PelraRio.APIModels.Request;

/// <summary>
/// Body of the legacy password change (PUT api/users).
/// </summary>
public class ChangePasswordRequest
{
  public string username { get; set; }
  public string oldPassword { get; set; }
  public string newPassword { get; set; }
}
