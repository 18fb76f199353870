/*
 * Binds department and amount; absent values bind as zero.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.APIModels.Request.v3;

[BindProperties]
public class CreateChargePayTokenRequest
{
  public int DepartmentId { get; set; }
  public decimal Amount { get; set; }
}
