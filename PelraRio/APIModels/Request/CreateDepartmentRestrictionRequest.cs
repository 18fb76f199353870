namespace PelraRio.APIModels.Request;

/// <summary>
/// A department to restrict a client, product or project to.
/// </summary>
public class CreateDepartmentRestrictionRequest
{
  public int DepartmentId { get; set; }
  public DateTime? RecordCreated { get; set; }
}
