/*
 * Exception for a failed export template compile, reporting 500; any message given also becomes
 * ErrorDetails.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class ScaleitHandlebarsException : Exception, IScaleitException
{
  public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.InternalServerError;
  public string ErrorReason { get; set; } = "Unable to compile export template";
  /// <summary>
  /// Nullable with no default, so the parameterless constructor leaves it null, unlike the other
  /// types here.
  /// </summary>
  public string? ErrorDetails { get; set; }
  
  public ScaleitHandlebarsException() {}
  
  public ScaleitHandlebarsException(string msg) : base(msg) 
  {
    ErrorDetails = msg;
  }

  public ScaleitHandlebarsException(string msg, Exception inner) : base(msg, inner) 
  {
    ErrorDetails = msg;
  }
}
