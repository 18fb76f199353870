/*
 * Template helpers that write values computed from a single order line: net price, total price,
 * net weight, unit price and quantity. Each one reads the line through the shared
 * GetTypeFromArgument conversion. Most accept an optional rounding digit count that is applied
 * with midpoint-away-from-zero rounding. Price and unit conversions rely on settings, the database
 * context, a cache and unit values that are all reached through the helper options. The quantity
 * helper also takes an optional format string and a sign flag.
 */
using HandlebarsDotNet;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        public static void RegisterBOOrderLineHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("BO.LineNetPrice", LineNetPrice);
            handlebars.RegisterHelper("BO.LineTotalPrice", LineTotalPrice);
            handlebars.RegisterHelper("BO.LineNetWeight", LineNetWeight);
            handlebars.RegisterHelper("BO.LineUnitPrice", LineUnitPrice);
            handlebars.RegisterHelper("BO.LineQnty", LineQnty);
        }

        /// <summary>
        /// Writes the line's net price, negated when the optional second argument is true, e.g.
        /// 120.50 becomes -120.50.
        /// </summary>
        public static void LineNetPrice(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.LineNetPrice}}}} must have at least 1 argument. Usage {{{{#BO.LineNetPrice orderLine [inverse:bool]}}}}");

            var orderLine = GetTypeFromArgument<OrderLines>(args[0])!;
            bool inverse = false;
            decimal result = orderLine.TotalNetPrice(true);

            if (args.Length > 1)
                inverse = GetTypeFromArgument<bool>(args[1])!;

            if (inverse)
                result *= -1.0M;

            output.Write(result);
        }

        public static void LineTotalPrice(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.LineTotalPrice}}}} must have at least 1 argument. Usage {{{{#BO.LineTotalPrice orderLine [roundTo:int]}}}}");

            var priceSettings = GetPriceSettings(options);
            var orderLine = GetTypeFromArgument<OrderLines>(args[0])!;

            // Whether the total uses document-level rounding comes from the price settings, so the
            // same line can print differently under different settings before any template
            // rounding.
            var price = orderLine.TotalPrice(priceSettings.UseDocumentLevelRounding);
            if (args.Length > 1)
            {
                var roundTo = GetTypeFromArgument<int>(args[1])!;
                price = Math.Round(price, roundTo, MidpointRounding.AwayFromZero);
            }

            output.Write(price);
        }

        public static void LineNetWeight(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments arguments)
        {
            if (arguments.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.LineNetWeight}}}} requires at least 1 argument. Usage {{{{#BO.LineNetWeight orderLine [roundTo: integer]}}}}");

            var orderLine = GetTypeFromArgument<OrderLines>(arguments[0])!;
            // Net weight is the absolute difference of the two weighings minus the adjustment,
            // with missing values taken as zero. For example, S1 12000, S2 4500 and adjustment 200
            // give 7300.
            var value = Math.Abs(orderLine.S1Weight.GetValueOrDefault() - orderLine.S2Weight.GetValueOrDefault()) - orderLine.AdjustmentWeight.GetValueOrDefault();

            // Rounding is applied only when exactly two arguments are given. Any extra argument
            // stops the rounding entirely.
            if (arguments.Length == 2)
            {
                var roundTo = GetTypeFromArgument<int>(arguments[1])!;
                value = Math.Round(value, roundTo, MidpointRounding.AwayFromZero);
            }

            output.Write(value);
        }

        public static void LineUnitPrice(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.LineUnitPrice}}}} must have at least 1 argument. Usage {{{{#BO.LineUnitPrice orderLine [roundTo:int]}}}}");

            var orderLine = GetTypeFromArgument<OrderLines>(args[0])!;
            var w8Ctx = GetW8Context(options);
            var cache = GetCacheManager(options);
            var conversionHelper = new TelretiaConversions(w8Ctx, GetDbUnit(options), GetCurrentUnit(options));
            // Uses the loaded Unit navigation when present; otherwise it looks the unit up in the
            // cache by UnitId.
            var unit = orderLine.Unit ?? cache.Find<Units>(nameof(Units.Id), orderLine.UnitId)!;
            // The stored product unit price is converted from the default measuring unit into the
            // line's unit, using the database and current units from the options. A missing price
            // converts as zero.
            var price = conversionHelper.PriceFromDefaultMU(orderLine.ProductUnitPrice.GetValueOrDefault(), unit);

            if (args.Length == 2)
            {
                var roundTo = GetTypeFromArgument<int>(args[1])!;
                price = Math.Round(price, roundTo, MidpointRounding.AwayFromZero);
            }

            output.Write(price);
        }

        /// <summary>
        /// Writes the line quantity with optional rounding, a composite format string and a sign
        /// flag, in that argument order. Passing null skips an earlier argument so a later one can
        /// be used.
        /// </summary>
        public static void LineQnty(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException($"{{{{#BO.LineQnty}}}} requires at least one argument. Usage is {{{{#BO.LineQnty orderLine:OrderLines [roundTo:int] [format:string] [inverse:bool]}}}}");

            var orderLine = GetTypeFromArgument<OrderLines>(args[0])!;
            int? roundTo = null;
            string? format = null;
            bool inverse = false;
            decimal qnty;

            if (args.Length > 1 && args[1] is not null)
            {
                try
                {
                    roundTo = GetTypeFromArgument<int>(args[1])!;
                }
                catch (Exception e)
                {
                    // Conversion failures are rethrown with the helper name and the offending
                    // value, with the original error kept as the inner exception.
                    throw new InvalidCastException($"{{{{#BO.LineQnty}}}} -> Unable to convert roundTo argument ({args[1]}) into an {nameof(Int32)}", e);
                }
            }
            if (args.Length > 2 && args[2] is not null)
                format = args[2]!.ToString();
            if (args.Length > 3 && args[3] is not null)
                inverse = bool.Parse(args[3]!.ToString()!);

            // The quantity and its sign handling come from the shared GetOrderLineQuantity
            // routine, which is given the options as well.
            qnty = GetOrderLineQuantity(orderLine, inverse, options);

            // Rounding happens before formatting, so roundTo 1 with format "{0:N2}" turns 3.456
            // into "3.50".
            if (roundTo.HasValue)
                qnty = Math.Round(qnty, roundTo.Value, MidpointRounding.AwayFromZero);
            if (!string.IsNullOrWhiteSpace(format))
                output.Write(string.Format(format, qnty));
            else
                output.Write(qnty);
        }
    }
}
