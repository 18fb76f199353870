using PelraRio.ErrorHandling.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace PelraRio.ErrorHandling.Models
{
    /// <summary>
    /// Error Class for API Response
    /// </summary>
    public class ErrorResultView
    {
        /// <summary>
        /// Model State Errors Application
        /// </summary>
        /// <param name="modelState">Model State</param>
        public ErrorResultView(ModelStateDictionary modelState)
        {
            // Every error of every model state entry is collected, in the order the dictionary
            // yields them.
            var errors = new List<string>();
            modelState.Values.SelectMany(opt => opt.Errors)
                .ToList()
                .ForEach(opt =>
                {
                    errors.Add(opt.ErrorMessage);
                });
            ErrorReason = "Invalid Model State";
            // Two errors "A" and "B" become "A | B"; with no errors the details are an empty
            // string.
            ErrorDetails = string.Join(" | ", errors);
        }

        /// <summary>
        /// Application Exceptions
        /// </summary>
        /// <param name="reason">Error Brief</param>
        /// <param name="details">Error Message</param>
        public ErrorResultView(string reason, string details)
        {
            ErrorReason = reason;
            ErrorDetails = details;
        }

        /// <summary>
        /// Application Exceptions
        /// </summary>
        /// <param name="reason">Error Brief</param>
        /// <param name="details">Error Details</param>
        /// <param name="ex">Target exception</param>
        public ErrorResultView(string reason, string details, Exception ex)
        {
            ErrorReason = reason;
            ErrorDetails = details;
            if (ex != null)
            {
                // The inner exception's type and message win over the outer one's, e.g.
                // "SqlException -> timeout" rather than the wrapping exception.
                var method = ex.InnerException?.GetType().Name ?? ex.GetType().Name;
                ExceptionMessage = $"{method} -> {ex?.InnerException?.Message ?? ex?.Message}";
            }
        }

        /// <summary>
        /// Default for Http Request Error
        /// </summary>
        public ErrorResultView()
        {
        }

        public string ErrorReason { get; set; }

        public string ErrorDetails { get; set; }

        /// <summary>
        /// Left null when no exception is given, so the serializer here drops it from the JSON.
        /// </summary>
        public string ExceptionMessage { get; set; }
    }
}
