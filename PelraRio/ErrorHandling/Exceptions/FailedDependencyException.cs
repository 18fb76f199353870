/*
 * Exception for a request that fails because of something it depends on, exposing status, reason
 * and details through IScaleitException.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class FailedDependencyException : Exception, IScaleitException
  {
    /// <summary>
    /// Reports 409 Conflict; messages passed to the constructors reach only the base Message, so
    /// ErrorDetails stays the fixed text below.
    /// </summary>
    public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Conflict;
    public string ErrorReason { get; set; } = "Request Failed";
    public string ErrorDetails { get; set; } = "Failed due to a dependency of the request. See ExeceptionMessage for details";

    public FailedDependencyException() { }

    public FailedDependencyException(string msg) : base(msg) { }

    public FailedDependencyException(string msg, Exception inner) : base(msg, inner) { }
  }
