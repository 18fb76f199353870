/*
 * Exception for a session lacking permission, exposing a 403 Forbidden status with fixed reason
 * and details through IScaleitException.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class InsufficientPermissionsException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode {get; set; } = HttpStatusCode.Forbidden;
        public string ErrorReason {get; set; } = "Forbidden";
        public string ErrorDetails {get; set; } = "Session does not have sufficient permissions to complete this request";
 
	public InsufficientPermissionsException() {}

	/// <summary>
	/// A message reaches only the base Message; ErrorDetails keeps its default text.
	/// </summary>
	public InsufficientPermissionsException(string msg) : base(msg) {}

	public InsufficientPermissionsException(string msg, Exception inner) : base(msg, inner) {}
    }
