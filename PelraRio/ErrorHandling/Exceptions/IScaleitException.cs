using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

/// <summary>
/// Contract for exceptions that carry status codes and errors
/// </summary>
public interface IScaleitException
  {
    /// <summary>
    /// Every implementer supplies a status code, a short reason and client-facing details.
    /// </summary>
    HttpStatusCode StatusCode { get; set; }
    string ErrorReason { get; set; }
    string ErrorDetails { get; set; }
  }
