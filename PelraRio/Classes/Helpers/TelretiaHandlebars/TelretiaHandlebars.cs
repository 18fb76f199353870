/*
 * General arithmetic helpers for templates: rounding a value, and multiplying two values with
 * optional rounding. Both convert their arguments with Convert.ToDecimal and Convert.ToInt32, so
 * numbers and numeric strings are accepted. Both round halves away from zero, so 2.5 rounded to 0
 * places is 3.
 */
using HandlebarsDotNet;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.Exporting;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Binds RoundTo and Multiply under the same plain names, without the "BO." prefix.
        /// </summary>
        public static void RegisterArithmicHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("RoundTo", RoundTo);
            handlebars.RegisterHelper("Multiply", Multiply);
        }

        public static void RoundTo(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 2)
                throw new ScaleitHandlebarsException($"{{{{#RoundTo}}}} must have exactly two arguments. Example Usage {{{{#RoundTo value roundTo}}}}");

            // Conversion errors here are not wrapped, so a non-numeric value surfaces as the
            // framework's own conversion exception.
            var number = Convert.ToDecimal(args[0]);
            var roundTo = Convert.ToInt32(args[1]);

            output.Write(Math.Round(number, roundTo, MidpointRounding.AwayFromZero));
        }

        public static void Multiply(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 2)
                throw new ScaleitHandlebarsException($"{{{{#Multiply}}}} must have at least two arguments. Example Usage {{{{#Multiply lparam rparam [roundTo:integer]}}}}");
            try
            {
                var leftParam = Convert.ToDecimal(args[0]);
                var rightParam = Convert.ToDecimal(args[1]);

                var result = leftParam * rightParam;
                // Rounding is applied only with exactly three arguments. For example, Multiply 2.5
                // 3 writes 7.5, and Multiply 2.5 3 0 writes 8.
                if (args.Length == 3)
                {
                    var roundTo = Convert.ToInt32(args[2]);
                    result = Math.Round(result, roundTo, MidpointRounding.AwayFromZero);
                }

                output.Write(result);
            }
            catch (Exception e)
            {
                // The message repeats the call with its argument values, so a failing template
                // expression can be found from the log alone.
                throw new ScaleitHandlebarsException($"{{{{#Multiply {args[0]} {args[1]}{(args.Length == 3 ? $" {args[2]}" : string.Empty)}}}}} failed to process. See inner exception for details", e);
            }
        }
    }
}
