/*
 * Signals a session that is invalid or cannot be found, carrying an HTTP 401 status and a fixed
 * reason and detail text through the IScaleitException members; the constructors only forward to
 * Exception.
 */
using PelraRio.ErrorHandling.Exceptions;
using System;
using System.Net;

namespace PelraRio.Security.Exceptions
{
    public class SessionInvalidException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Unauthorized;
        public string ErrorReason { get; set; } = "Unauthorized";
        public string ErrorDetails { get; set; } = "Session details are invalid or cannot be located";

        public SessionInvalidException() : base()
        {
        }

        public SessionInvalidException(string msg) : base(msg)
        {
        }

        public SessionInvalidException(string msg, Exception inner) : base(msg, inner)
        {
        }
    }
}
