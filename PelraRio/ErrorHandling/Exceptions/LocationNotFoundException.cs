/*
 * Exception for a location that cannot be found, exposing a 404 status with fixed reason and
 * details through IScaleitException.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class LocationNotFoundException : Exception, IScaleitException
{
  public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.NotFound;
  public string ErrorReason { get; set; } = "Location Not Found";
  public string ErrorDetails { get; set; } = "Unable to locate requested location";

  public LocationNotFoundException() {}

  /// <summary>
  /// The message is not copied into ErrorDetails, which keeps its default.
  /// </summary>
  public LocationNotFoundException(string msg) : base(msg) {}

  public LocationNotFoundException(string msg, Exception inner) : base(msg, inner) {}
}
