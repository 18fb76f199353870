/*
 * Binds a command with connection, database, event and query strings; PreventDefault and Rnd
 * become false and 0 when absent.
 */
using Microsoft.AspNetCore.Mvc;

namespace PelraRio.APIModels.Request;

[BindProperties]
public class StiCommandRequest
{
  public string? Command { get; set; }
  public string? ConnectionString { get; set; }
  public string? Database { get; set; }
  public string? Event { get; set; }
  public bool PreventDefault { get; set; }
  public double Rnd { get; set; }
  public string? QueryString { get; set; }
}
