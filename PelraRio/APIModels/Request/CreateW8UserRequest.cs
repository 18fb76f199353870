using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

/// <summary>
/// A new yard user: the fields of ModifyW8UserRequest, the creation date and the password in clear,
/// which the controllers encrypt with W8Security before it is stored.
/// </summary>
public class CreateW8UserRequest : ModifyW8UserRequest
{
  public DateTime? RecordCreated { get; set; }

  [Required]
  public string Password { get; set; }
}
