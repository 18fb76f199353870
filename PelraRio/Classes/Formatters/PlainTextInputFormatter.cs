using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;

namespace PelraRio.Classes.Formatters
{
    /// <summary>
    /// A formatter for JSON sent as text/plain input. Automatically called by ASP.NET.
    /// This input formatter will deserialize incoming request data sent as text/plain
    /// into the type specified in the [FromBody] parameter of the action.
    /// </summary>

    public class PlainTextInputFormatter : InputFormatter
    {
        public PlainTextInputFormatter()
        {
            SupportedMediaTypes.Add(new MediaTypeHeaderValue("text/plain"));
        }

        /// <summary>
        /// Accepts requests with no content type as well as an exact text/plain; a charset suffix
        /// such as "text/plain; charset=utf-8" is not matched here.
        /// </summary>
        public override bool CanRead(InputFormatterContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var contentType = context.HttpContext.Request.ContentType;

            // If the content type is not present, text/plain will be presumed.
            if (string.IsNullOrEmpty(contentType) || contentType == "text/plain")
            {
                return true;
            }

            return false;
        }

        public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context)
        {
            var request = context.HttpContext.Request;

            // This check ignores case, unlike CanRead, so it only narrows what CanRead already let
            // through.
            if (string.IsNullOrEmpty(request.ContentType) || request.ContentType.ToUpper() == "TEXT/PLAIN")
            {
                string jsonStr = string.Empty;

                using (var sr = new System.IO.StreamReader(request.Body))
                {
                    var content = await sr.ReadToEndAsync();
                    jsonStr = content;
                }

                // An empty body fails binding instead of producing a default model.
                if (string.IsNullOrEmpty(jsonStr))
                {
                    return await InputFormatterResult.FailureAsync();
                }

                //Send it back
                try
                {
                    // The body is parsed with Newtonsoft into the action's parameter type; any
                    // parse error becomes a binding failure rather than an exception.
                    var InterpritedModel = JsonConvert.DeserializeObject(jsonStr, context.ModelType);

                    return await InputFormatterResult.SuccessAsync(InterpritedModel);
                }
                catch (Exception)
                {
                    return await InputFormatterResult.FailureAsync();

                }
            }
            else
            {
                return await InputFormatterResult.FailureAsync();
            }
        }
    }
}
