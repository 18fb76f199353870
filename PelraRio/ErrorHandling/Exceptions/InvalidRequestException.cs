/*
 * Exception for a request whose operation is invalid, reporting 400 with fixed reason and details
 * through IScaleitException.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace PelraRio.ErrorHandling.Exceptions;

public class InvalidRequestException : Exception, IScaleitException
    {
    public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.BadRequest;
    public string ErrorReason {get; set; } = "Invalid Request";
    public string ErrorDetails {get; set; } = "Requested operation is invalid and could not be completed";

        public InvalidRequestException() {}

        public InvalidRequestException(string msg) : base(msg) {}
        
        /// <summary>
        /// Joins every model-state error message with " | " into the base message; with no errors
        /// the message is an empty string, and ErrorDetails keeps its default.
        /// </summary>
        public InvalidRequestException(ModelStateDictionary modelState) : 
            base(String.Join(" | ",modelState.Values
                .SelectMany(itm => itm.Errors)
                .Select(itm => itm.ErrorMessage)))
        {}

        public InvalidRequestException(string msg, Exception inner) : base(msg, inner) {}
    }
