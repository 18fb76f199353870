namespace PelraRio.APIModels.Request;

/// <summary>
/// Body of POST api/telretia/v2/IW8Users/{userId}/Password; oldPassword is checked only when
/// users change their own password.
/// </summary>
public class ChangePasswordRequestV2
{
  public string? oldPassword { get; set; }
  public string newPassword { get; set; }
}
