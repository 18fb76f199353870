/*
 * Exception for an entity that fails validation, reporting a 400 status; unlike most of its
 * siblings, a supplied message also replaces ErrorDetails.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class EntityValidationException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.BadRequest;
        public string ErrorReason { get; set; } = "Entity Failed Validations";
        public string ErrorDetails { get; set; } = "Unable to complete request due to validations";
        public EntityValidationException() {}
        /// <summary>
        /// Copying msg into ErrorDetails lets the reported details name the specific validation
        /// failure.
        /// </summary>
        public EntityValidationException(string msg) : base(msg)
        {
        ErrorDetails = msg;
        }

    public EntityValidationException(string msg, Exception inner) : base(msg, inner)
    {
        ErrorDetails = msg;
    }
}
