/*
 * Exception for a missing entity, exposing a 404 status with fixed reason and details through
 * IScaleitException.
 */
using System.Net;

namespace PelraRio.ErrorHandling.Exceptions;

public class EntityNotFoundException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.NotFound;
        public string ErrorReason { get; set; } = "Entity Not Found";
        public string ErrorDetails { get; set; } = "Unable to locate requested entity";

    public EntityNotFoundException() {}

    /// <summary>
    /// The message reaches only the base Message; ErrorDetails keeps its default text.
    /// </summary>
    public EntityNotFoundException(string msg) : base(msg) {}

        public EntityNotFoundException(string msg, Exception inner) : base(msg, inner) {}
    }
