/*
 * Holds a new password; [Required] rejects null, empty or whitespace-only values.
 */
using System.ComponentModel.DataAnnotations;

namespace PelraRio.APIModels.Request;

public class ResetW8UserPasswordRequest
{
  [Required]
  public string Password { get; set; }
}
