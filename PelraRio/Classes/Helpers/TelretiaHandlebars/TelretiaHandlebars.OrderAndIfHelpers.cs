/*
 * Provides Handlebars helpers that templates call to print order totals, VAT, payment methods,
 * dates and product names, and to render conditional blocks. The Register methods bind template
 * names such as "BO.OrderNetPrice" or "If.Equal" to the static helper methods on an IHandlebars
 * instance. Each helper checks its Arguments and throws ScaleitHandlebarsException on a wrong
 * count or type, then either writes a value to the EncodedTextWriter or, for block helpers,
 * renders options.Template or options.Inverse. Price and product helpers read their settings from
 * the HelperOptions through GetPriceSettings and GetAccountingExportSettings. The comparison
 * helpers hand the actual test to shared ArgsAreEqual, ArgsGreaterThan and ArgHasValue methods.
 */
using HandlebarsDotNet;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Enums.Exporting;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Picks the quantity of an order line. M3stk is used when it is greater than zero,
        /// otherwise the line's total net weight. Inverse flips the sign, so M3stk 5 with inverse
        /// true returns -5, and M3stk 0 with a net weight of 12.5 returns 12.5.
        /// </summary>
        public static decimal GetOrderLineQuantity(OrderLines orderLine, bool inverse, HandlebarsDotNet.HelperOptions options)
        {
            decimal result = 0;

            // A null M3stk makes the lifted comparison false, so .Value is read only when a
            // positive value is present; zero and negative values fall through to the net weight.
            if (orderLine.M3stk > 0)
                result = orderLine.M3stk.Value;
            else
                result = orderLine.TotalNetWeight();

            if (inverse)
                result *= -1;

            return result;
        }

        #region Orders

        /// <summary>
        /// Registers helpers for usage related to Orders.
        /// </summary>
        /// <param name="handlebars"></param>
        public static void RegisterBOOrdersHelpers(IHandlebars handlebars)
        {
            // These names are what templates write after the hash, so renaming one here breaks
            // every template that uses the old name.
            handlebars.RegisterHelper("BO.OrderNetPrice", OrderNetPrice);
            handlebars.RegisterHelper("BO.OrderTotalPrice", OrderTotalPrice);
            handlebars.RegisterHelper("BO.OrderVAT", OrderVAT);
            handlebars.RegisterHelper("BO.OrderPaymentMethod", OrderPaymentMethod);
            handlebars.RegisterHelper("BO.OrderDate", OrderDate);
        }

        /// <summary>
        /// Use to calculate the sum net income of Orders in a collection
        /// </summary>
        public static void OrderNetPrice(in HandlebarsDotNet.EncodedTextWriter output, in HandlebarsDotNet.HelperOptions options, in HandlebarsDotNet.Context context, in HandlebarsDotNet.Arguments args )
        {
            // Parse arguments
            if (args.Length != 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderNetPrice}} must have exactly 1 argument. Usage {{#BO.OrderNetPrice order:Order|Order[]}}");
            }

            // The argument count is checked first, so args[0] exists here; a null value is
            // rejected before GetType is called on it below.
            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderNetPrice}} required argument of order:Order|Order[] is null");
            }

            decimal result = 0;

            var argType = args[0].GetType();

            // An array argument must have the runtime type Orders[]. An object[] that happens to
            // hold Orders does not match the pattern and goes to the exception below.
            if (argType.IsArray)
            {
                if (args[0] is not Orders[] orders)
                {
                    throw new ScaleitHandlebarsException("{{#BO.OrderNetPrice}} collection received for argument 1 is not of type Orders. Collection of " + args[0].GetType().Name + " was received instead");
                }

                foreach (var order in orders)
                {
                    // Net prices are summed order by order; an empty Orders[] never enters the
                    // loop and writes 0.
                    result += order.TotalNetPrice();
                }
            }
            else
            {
                if (args[0] is not Orders order)
                {
                    throw new ScaleitHandlebarsException("{{#BO.OrderNetPrice}} argument 1 is not of type Orders. Type of " + args[0].GetType().Name + " was received instead");
                }

                result = order.TotalNetPrice();
            }

            // The sum is written without rounding, unlike BO.OrderTotalPrice, which rounds to two
            // decimals.
            output.Write(result);
        }
        /// <summary>
        /// Use to calculate the sum VAT of Orders in a collection
        /// </summary>
        public static void OrderVAT(in HandlebarsDotNet.EncodedTextWriter output, in HandlebarsDotNet.HelperOptions options, in HandlebarsDotNet.Context context, in HandlebarsDotNet.Arguments args)
        {
            // Parse arguments
            if (args.Length != 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderVAT}} must have exactly 1 argument. Usage {{#BO.OrderVAT order:Order|Order[]}}");
            }

            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderVAT}} required argument of order:Order|Order[] is null");
            }

            // Settings come from the helper options before branching, and their
            // UseDocumentLevelRounding flag is passed to every TotalVAT call. VAT is therefore
            // computed per order and then summed.
            PriceCalculationSettings settings = GetPriceSettings(options);

            decimal result = 0;

            var argType = args[0].GetType();

            if (argType.IsArray)
            {
                // Orders[] converts to object[] through array covariance, which lets the loop
                // below walk the elements as objects.
                object[] arr = args[0] as object[];

                // An empty array skips the type check and the loop and writes 0.
                if (arr.Length >0)
                {
                    // Only the first element's type is checked; the foreach then casts every
                    // element to Orders as it iterates.
                    if (arr[0] is not Orders)
                    {
                        throw new ScaleitHandlebarsException("{{#BO.OrderVAT}} collection received for argument 1 is not of type Orders. Collection of " + (arr[0]?.GetType().Name ?? "null") + " was received instead");
                    }

                    foreach (Orders order in arr)
                    {
                        result += order.OrderLines.TotalVAT(settings.UseDocumentLevelRounding);
                    }
                }
              
            }
            else
            {
                if (args[0] is not Orders order)
                {
                    throw new ScaleitHandlebarsException("{{#BO.OrderVAT}} argument 1 is not of type Orders. Type of " + args[0].GetType().Name + " was received instead");
                }

                result = order.OrderLines.TotalVAT(settings.UseDocumentLevelRounding);
            }

            output.Write(result);
        }
        /// <summary>
        /// Use to calculate the sum total of Orders in a collection
        /// - Rounds the result to 2 decimals, midpoints away from zero.
        /// </summary>
        public static void OrderTotalPrice(in HandlebarsDotNet.EncodedTextWriter output, in HandlebarsDotNet.HelperOptions options, in HandlebarsDotNet.Context context, in HandlebarsDotNet.Arguments args)
        {
            // Parse arguments
            if (args.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderTotalPrice}} must have exactly 1 argument. Usage {{#BO.OrderTotalPrice order:Order|Order[]}}");
            }

            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderTotalPrice}} required argument of order:Order|Order[] is null");
            }

            // The same price settings object is passed to TotalPrice for each order, so single
            // orders and collections are priced with identical rules.
            var setting = GetPriceSettings(options);

            decimal result = 0;

            // A single Orders instance is priced directly; any other value is handed to
            // GetTypeFromArgument to obtain an Orders[].
            if (args[0] is Orders)
            {
                if (args[0] is not Orders order)
                {
                    throw new ScaleitHandlebarsException("{{#BO.OrderTotalPrice}} argument 1 is not of type Orders. Type of " + args[0].GetType().Name + " was received instead");
                }

                result = order.TotalPrice(setting, false);
            }
            else
            {
                // From here on the argument is treated as a collection, and a conversion failure
                // in GetTypeFromArgument surfaces from this call.
                Orders[] orders = GetTypeFromArgument<Orders[]>(args[0]);

                // An empty Orders[] sums to 0, as in BO.OrderNetPrice.
                if (orders.Length > 0 && orders[0] == null)
                {
                    // The null check looks at the first element only.
                    throw new ScaleitHandlebarsException("{{#BO.OrderTotalPrice}} argument 1 is not of type Orders or Orders[]. A null order was received instead");
                }

                foreach (Orders? order in orders)
                {
                    result += order.TotalPrice(setting, false);
                }
            }
            // Rounding is applied once, to the sum, not per order. Two orders of 1.005 each sum to
            // 2.010 and write 2.01, whereas rounding each order first would give 2.02. A midpoint
            // such as 10.125 becomes 10.13 and -10.125 becomes -10.13.
            output.Write(Math.Round(result, 2, MidpointRounding.AwayFromZero));
        }


        /// <summary>
        /// Use to determine the payment methods used on an order. Returns a comma and space separated list if there are multiple payments.
        /// </summary>
        public static void OrderPaymentMethod(in HandlebarsDotNet.EncodedTextWriter output,
           in HandlebarsDotNet.HelperOptions options,
           in HandlebarsDotNet.Context context,
           in HandlebarsDotNet.Arguments args)
        {

            // The optional second argument names a platform that changes the output format;
            // without it the default format of GetOrderPaymentMethods is used.
            if (args.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderPaymentMethod}} requires at least one argument. Usage is {{#BO.OrderPaymentMethod order:Order [platform:string] }}");
            }

            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderPaymentMethod}} Expected argument was instance of Order, argument received is null");
            }

            if (args[0] is not Orders)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderPaymentMethod}} Expected argument was instance of Order, argument received is of type '" + args[0].GetType().Name + "'");
            }

            // The type check above guarantees this cast yields the order rather than null.
            Orders order = args[0] as Orders;

            string platform = string.Empty;

            if (args.Length > 1)
            {
                // Whatever the second argument is, its ToString text becomes the platform name.
                platform = args[1].ToString();
            }

            // Writes the text built by GetOrderPaymentMethods, described at that method.
            output.Write(GetOrderPaymentMethods(order, platform));


        }


        /// <summary>
        /// Use to get the date of the order. May provide a new date format.
        /// </summary>
        public static void OrderDate(in HandlebarsDotNet.EncodedTextWriter output,
           in HandlebarsDotNet.HelperOptions options,
           in HandlebarsDotNet.Context context,
           in HandlebarsDotNet.Arguments args)
        {

            if (args.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderDate}} requires at least one argument. Usage is {{#BO.OrderDate order:Order [format:string]}}");
            }

            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderDate}} Expected argument was instance of Order, argument received is null");
            }

            if (args[0] is not Orders)
            {
                throw new ScaleitHandlebarsException("{{#BO.OrderDate}} Expected argument was instance of Order, argument received is of type '" + args[0].GetType().Name + "'");
            }

            Orders order = args[0] as Orders;

            // The date comes from the order's GetOrderDate, whichever field that reads.
            DateTime orderPaymentDate = order.GetOrderDate();

            if (args.Length > 1)
            {
                // The format is a standard .NET DateTime format string, for example "yyyy-MM-dd"
                // giving 2024-03-05 style output, and it is applied with the current culture.
                string format = args[1].ToString();
                output.Write(orderPaymentDate.ToString(format));
            }
            else
            {
                // Without a format the DateTime value itself is written, leaving its text form to
                // the writer.
                output.Write(orderPaymentDate);
            }


        }

        /// <summary>
        /// Builds the payment method text for an order. A null platform is treated as empty and the
        /// name is upper-cased, so "qb" and "QB" both select the QB branch. Any other platform
        /// falls through to the default list.
        /// </summary>
        public static string GetOrderPaymentMethods(Orders order, string platform)
        {
            if (platform == null)
            {
                platform = string.Empty;
            }

            platform = platform.ToUpper();

            var payments = order.GetPaymentTypes();

            switch (platform)
            {

                // QB yields at most one value, and cash wins over card. An order paid with both
                // cash and credit card gives "CASH". An order with only other payment types, or
                // none, gives an empty string.
                case ("QB"):

                    if (payments.Contains(PaymentTypes.Cash))
                    {
                        return "CASH";
                    }
                    else if (payments.Contains(PaymentTypes.CreditCard))
                    {
                        return "CARD";
                    }
                    else
                    {
                        return string.Empty;
                    }


                // Payment types are joined in the order GetPaymentTypes returns them.
                default:
                    // Every other platform gets all payment types as enum names joined by ", ",
                    // for example "Cash, CreditCard". No payments gives an empty string.
                    var result = string.Join(", ", payments.Select((itm) =>
                    {
                        return itm.ToString();

                    }));

                    return result;

            }

        }

        #endregion


        #region Products

        /// <summary>
        /// Registers the single product helper; templates call it as BO.ProductName.
        /// </summary>
        public static void RegisterBOProductHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("BO.ProductName", ProductName);
        }

        public static void ProductName(in HandlebarsDotNet.EncodedTextWriter output,
         in HandlebarsDotNet.HelperOptions options,
         in HandlebarsDotNet.Context context,
         in HandlebarsDotNet.Arguments args)
        {

            if (args.Length != 1)
            {
                throw new ScaleitHandlebarsException("{{#BO.ProductName}} must have exactly 1 argument. Usage {{#BO.ProductName product}}");
            }


            // Anything that is not a Products instance is rejected, and the message reports the
            // runtime type that was passed.
            if (args[0] is not Products)
            {
                throw new ScaleitHandlebarsException("{{BO.ProductName}} argument must be of type 'Products', '" + args[0].GetType().Name + "' was passed");
            }

            Products product = args[0] as Products;

            // The accounting export settings from the helper options decide which product field
            // becomes the written name.
            var settings = GetAccountingExportSettings(options);


            switch (settings.GetProductNamesFrom)
            {
                case (GetProductNamesFrom.InvoiceLineAccountNo):
                    // Writes the product's account number instead of any name.
                    output.Write(product.AccountNo);
                    break;
                case (GetProductNamesFrom.InvoiceLineProductGroupName):
                    // Group name and product name are joined by a colon, so group "Fruit" and name
                    // "Apple" give "Fruit:Apple". A product without a group concatenates null as
                    // empty and gives ":Apple".
                    output.Write(product.ProductGroup?.Name + ":" + product.Name);
                    break;
                case (GetProductNamesFrom.InvoiceLineProductTypeName):
                    // Same pattern as the group case, using the product type name: a missing type
                    // gives ":Apple".
                    output.Write(product.ProductType?.Name + ":" + product.Name);
                    break;
                case (GetProductNamesFrom.InvoiceLineProductRemarks):
                    // Null remarks write an empty string.
                    output.Write(product.Remarks ?? "");
                    break;
                case (GetProductNamesFrom.InvoiceLineProductRefNo):
                    // String interpolation turns a null RefNo into an empty string, whatever type
                    // RefNo has.
                    output.Write($"{product.RefNo}");
                    break;
                // Any other setting value, including values added to the enum later, falls back to
                // the plain product name.
                default:
                    output.Write(product.Name);
                    break;
            }


        }


        #endregion


        #region If

        public static void RegisterConditionHelpers(IHandlebars handlebars)
        {
            // If.Equal and If.Equals are two names for the same helper, so templates may use
            // either spelling.
            handlebars.RegisterHelper("If.Equal", IfEquals);
            handlebars.RegisterHelper("If.Equals", IfEquals);
            handlebars.RegisterHelper("If.NotEqual", IfNotEqual);
            handlebars.RegisterHelper("If.GreaterThan", IfGreaterThan);
            handlebars.RegisterHelper("If.GreaterThanOrEqual", IfGreaterThanOrEqual);
            handlebars.RegisterHelper("If.LessThan", IfLessThan);
            handlebars.RegisterHelper("If.LessThanOrEqual", IfLessThanOrEqual);
            handlebars.RegisterHelper("If.HasValue", IfHasValue);
            handlebars.RegisterHelper("If.NotHasValue", IfNotHasValue);
            handlebars.RegisterHelper("If.OrderHasPayment", IfOrderHasPayment);
            handlebars.RegisterHelper("If.And", IfAnd);
            handlebars.RegisterHelper("If.Or", IfOr);
        }

        /// <summary>
        /// Block helper shared in shape by all the If helpers below. Arguments 0 and 1 are
        /// compared, and an optional third outputResult argument switches from rendering a block to
        /// writing the boolean result as text. When rendering, Template outputs the block body and
        /// Inverse outputs the else section, both with the current context.
        /// </summary>
        public static void IfEquals(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {


            if (arguments.Length < 2)
            {

                throw new ScaleitHandlebarsException("{{#If.Equal}} must have at least two arguments. Example Usage {{#If.Equal lparam:dynamic rparam:dynamic [outputResult:bool]}}");
            }

            // Equality rules, including how mixed types and nulls compare, live in ArgsAreEqual.
            bool result = ArgsAreEqual(arguments[0], arguments[1]);


            bool outputResult = false;

            // A missing or null third argument leaves outputResult false, so the helper renders a
            // block.
            if (arguments.Length > 2 && (arguments[2] != null))
            {
                outputResult = GetTypeFromArgument<bool>(arguments[2]);
            }

            if (outputResult)
            {
                output.Write(result);
            }
            else if (result)
            {
                options.Template(output, context);
            }
            else
            {
                options.Inverse(output, context);
            }

        }

        public static void IfNotEqual(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {


            if (arguments.Length < 2)
            {

                throw new ScaleitHandlebarsException("{{#If.NotEqual}} must have at least two arguments. Example Usage {{#If.NotEqual lparam:dynamic rparam:dynamic [outputResult:bool]}}");
            }

            // The result is the exact negation of ArgsAreEqual, so any pair If.Equal renders as
            // true makes this helper render its else section.
            var result = !ArgsAreEqual(arguments[0], arguments[1]);

            bool outputResult = false;

            if (arguments.Length > 2 && (arguments[2] != null))
            {
                outputResult = GetTypeFromArgument<bool>(arguments[2]);
            }

            if (outputResult)
            {
                output.Write(result);
            }
            else if (result)
            {
                options.Template(output, context);
            }
            else
            {
                options.Inverse(output, context);
            }

        }
        public static void IfGreaterThan(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 2)
            {

                throw new ScaleitHandlebarsException("{{#If.GreaterThan}} must have at least two arguments. Example Usage {{#If.GreaterThan lparam:dynamic rparam:dynamic [outputResult:bool]}}");
            }

            // Everything after the count check runs inside this try, including GetTypeFromArgument
            // and rendering of the block body. Any exception from those steps is rethrown wrapped,
            // with the original kept as the inner exception.
            try
            {



                bool outputResult = false;
                bool result = ArgsGreaterThan(arguments[0], arguments[1]);

                if (arguments.Length > 2 && (arguments[2] != null))
                {
                    outputResult = GetTypeFromArgument<bool>(arguments[2]);
                }

                if (outputResult)
                {
                    output.Write(result);
                }
                else if (result)
                {
                    options.Template(output, context);
                }
                else
                {
                    options.Inverse(output, context);
                }


            }
            catch (Exception ex)
            {

                // The message shows both compared arguments; string concatenation renders a null
                // argument as empty text.
                throw new ScaleitHandlebarsException("{{#If.GreaterThan " + arguments[0] + " " + arguments[1] + "}} failed to process. See inner exception for details", ex);
            }
        }
        public static void IfGreaterThanOrEqual(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 2)
            {

                throw new ScaleitHandlebarsException("{{#If.GreaterThanOrEqual}} must at least two arguments. Example Usage {{#If.GreaterThanOrEqual lparam: numeric rparam: numeric [outputResult:bool]}}");
            }


            try
            {


                // Comparison rules for this and the other ordering helpers live in
                // ArgsGreaterThanOrEqual, ArgsLessThan and ArgsLessThanOrEqual, not here.
                bool result = ArgsGreaterThanOrEqual(arguments[0], arguments[1]);

                bool outputResult = false;

                if (arguments.Length > 2 && (arguments[2] != null))
                {
                    outputResult = GetTypeFromArgument<bool>(arguments[2]);
                }

                if (outputResult)
                {
                    output.Write(result);
                }
                else if (result)
                {
                    options.Template(output, context);
                }
                else
                {
                    options.Inverse(output, context);
                }
            }
            catch (Exception ex)
            {

                throw new ScaleitHandlebarsException("{{#If.GreaterThanOrEqual " + arguments[0] + " " + arguments[1] + "}} failed to process. See inner exception for details", ex);
            }
        }

        public static void IfLessThan(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 2)
            {
                throw new ScaleitHandlebarsException("{{#If.LessThan}} must have at least two arguments. Example Usage {{#If.LessThan lparam: numeric rparam: numeric [outputResult:bool]}}");
            }

            try
            {
                // Same structure as If.GreaterThan: compare, read the optional outputResult, then
                // write or render.
                bool result = ArgsLessThan(arguments[0], arguments[1]);
                bool outputResult = false;

                if (arguments.Length > 2 && (arguments[2] != null))
                {
                    outputResult = GetTypeFromArgument<bool>(arguments[2]);
                }


                if (outputResult)
                {
                    output.Write(result);
                }
                else if (result)
                {
                    options.Template(output, context);
                }
                else
                {
                    options.Inverse(output, context);
                }
            }
            catch (Exception ex)
            {

                throw new ScaleitHandlebarsException("{{#If.LessThan " + arguments[0] + " " + arguments[1] + "}} failed to process. See inner exception for details", ex);
            }
        }

        public static void IfLessThanOrEqual(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 2)
            {

                throw new ScaleitHandlebarsException("{{#If.LessThanOrEqual}} must have at least two arguments. Example Usage {{#If.LessThanOrEqual lparam:numeric rparam:numeric [outputResult:bool]}}");
            }
            try
            {

                // The third argument, when present, is converted to bool by GetTypeFromArgument
                // before it is used as outputResult.
                var result = ArgsLessThanOrEqual(arguments[0], arguments[1]);

                bool outputResult = false;

                if (arguments.Length > 2)
                {
                    outputResult = GetTypeFromArgument<bool>(arguments[2]);
                }

                if (outputResult)
                {
                    output.Write(result);
                }
                else if (result)
                {
                    options.Template(output, context);
                }
                else
                {
                    options.Inverse(output, context);
                }
            }
            catch (Exception ex)
            {

                throw new ScaleitHandlebarsException("{{#If.LessThanOrEqual " + arguments[0] + " " + arguments[1] + "}} failed to process. See inner exception for details", ex);
            }
        }

        /// <summary>
        /// Block helper that tests whether the first argument has a value. Optional arguments are
        /// positional: second is zeroReturnsFalse, third is outputResult. A template that wants to
        /// write the result therefore must also pass the second argument, for example
        /// {{#If.HasValue qty false true}}.
        /// </summary>
        public static void IfHasValue(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#If.HasValue}} requires at least one argument, Usage {{#If.HasValue itm:object [zeroReturnsFalse:bool] [outputResult:bool]}}");
            }

            bool zeroReturnsFalse = false;
            bool outputResult = false;
            bool result = false;

            if (arguments.Length > 1 && (arguments[1] != null))
            {
                zeroReturnsFalse = GetTypeFromArgument<bool>(arguments[1]);
            }

            if (arguments.Length > 2 && (arguments[2] != null))
            {
                outputResult = GetTypeFromArgument<bool>(arguments[2]);
            }



            // The actual test, including how zeroReturnsFalse is applied, is done by ArgHasValue.
            result = ArgHasValue(arguments[0], zeroReturnsFalse);


            if (outputResult)
            {
                output.Write(result);
            }
            else if (result)
            {
                options.Template(output, context);
            }
            else
            {
                options.Inverse(output, context);
            }
        }

        /// <summary>
        /// Uses the same arguments and ArgHasValue test as If.HasValue and inverts the result. The
        /// flags keep their positions and meaning: zeroReturnsFalse is forwarded unchanged.
        /// </summary>
        public static void IfNotHasValue(HandlebarsDotNet.EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {

            if (arguments.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#If.NotHasValue}} requires at least one argument, Usage {{#If.NotHasValue itm:object [zeroReturnsFalse:bool] [outputResult:bool]}}");
            }

            bool zeroReturnsFalse = false;
            bool outputResult = false;
            bool result = false;

            if (arguments.Length > 1 && (arguments[1] != null))
            {
                zeroReturnsFalse = GetTypeFromArgument<bool>(arguments[1]);
            }

            if (arguments.Length > 2 && (arguments[2] != null))
            {
                outputResult = GetTypeFromArgument<bool>(arguments[2]);
            }



            result = ArgHasValue(arguments[0], zeroReturnsFalse);


            if (outputResult)
            {
                // The written value is the negation too, so both modes of this helper always agree
                // with each other.
                output.Write(!result);
            }
            else if (!result)
            {
                options.Template(output, context);
            }
            else
            {
                options.Inverse(output, context);
            }
        }

        /// <summary>
        /// Block helper that renders its body when the order shows any sign of payment, and its
        /// else section otherwise.
        /// </summary>
        public static void IfOrderHasPayment(HandlebarsDotNet.EncodedTextWriter output,
         HandlebarsDotNet.BlockHelperOptions options,
         HandlebarsDotNet.Context context,
         HandlebarsDotNet.Arguments args)
        {


            // A missing argument and a null argument are rejected with separate messages before
            // the value is converted to an order.
            if (args.Length < 1)
            {
                throw new ScaleitHandlebarsException("{{#If.OrderHasPayment}} requires at least one argument. Usage is {{#If.OrderHasPayment order:Order [outputResult:bool]}}");
            }

            if (args[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#If.OrderHasPayment}} Expected argument was instance of Order, argument received is null");
            }


            // GetTypeFromArgument produces the Orders instance from the raw argument.
            var order = GetTypeFromArgument<Orders>(args[0]);



            bool outputResult = false;

            if (args.Length > 1 && (args[1] != null))
            {
                // The second argument, when present and not null, is converted to bool by
                // GetTypeFromArgument.
                outputResult = GetTypeFromArgument<bool>(args[1]);
            }

            // An order counts as paid if GetPaymentTypes lists any type, or if any of the four
            // flags Payment, PaymentCard, PaymentCheck or PaymentClientBalance is true. For
            // example, an order with no listed types but PaymentCheck true still renders the body.
            if ((order.GetPaymentTypes().Count > 0) ||
                (order.Payment == true) || (order.PaymentCard == true) ||
                (order.PaymentCheck == true) || (order.PaymentClientBalance == true))
            {
                options.Template(output, context);
            }
            else
            {
                options.Inverse(output, context);
            }
        }


        #endregion


    }


}
