/*
 * Exception for missing or invalid input, reporting 400; it can build its message from ASP.NET
 * Core model-binding errors.
 */
using System.Net;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace PelraRio.ErrorHandling.Exceptions;

public class InvalidInputException : Exception, IScaleitException
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.BadRequest;
        public string ErrorReason { get; set; } = "Invalid Input";
        public string ErrorDetails { get; set; } = "Input provided is missing or invalid";

        public InvalidInputException() {}

        public InvalidInputException(string msg) : base(msg) {}
        
        /// <summary>
        /// Flattens every error across all model-state entries into one message joined by " | ",
        /// e.g. errors "Name is required" and "Age must be positive" give "Name is required | Age
        /// must be positive"; ErrorDetails stays default.
        /// </summary>
        public InvalidInputException(ModelStateDictionary modelState) : 
            base(String.Join(" | ",modelState.Values
                .SelectMany(itm => itm.Errors)
                .Select(itm => itm.ErrorMessage)))
        {}

        public InvalidInputException(string msg, Exception inner) : base(msg, inner) {}
    }
