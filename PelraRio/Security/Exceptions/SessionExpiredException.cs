/*
 * Signals that a session's lifetime has run out, carrying an HTTP 401 status plus a fixed reason
 * and detail text through the IScaleitException members; all three constructors only forward to
 * Exception and leave those defaults in place.
 */
using PelraRio.ErrorHandling.Exceptions;
using System;
using System.Net;

namespace PelraRio.Security.Exceptions
{
    public class SessionExpiredException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Unauthorized;
        public string ErrorReason { get; set; } = "Session Expired";
        public string ErrorDetails { get; set; } = "Current session has expired, please create a new session to complete this request";

        public SessionExpiredException() : base()
        {
        }

        public SessionExpiredException(string msg) : base(msg)
        {
        }

        public SessionExpiredException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
