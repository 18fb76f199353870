/*
 * Renders a data export by compiling a Handlebars template against a model built from the exported
 * orders and that department's settings, and registers the custom helpers the template can call.
 * GenerateDataExport creates a fresh Handlebars instance, registers the helper sets, builds a
 * DataExportTemplateModel and runs the template once. During rendering, the exporter helpers reach
 * the model through the "root" entry of the helper data. They read settings from it, move its
 * invoice counter, and fill its output dictionary. After rendering, the result returns the
 * rendered text together with that dictionary and the final counter.
 */
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HandlebarsDotNet;
using HandlebarsDotNet.Helpers;
using HandlebarsDotNet.Helpers.Enums;
using HandlebarsDotNet.IO;
using Microsoft.AspNetCore.Hosting.Server;
using PelraRio.Common.Enums.Exporting;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Block helper that renders its body only when every argument converts to true, and the
        /// inverse block otherwise. With arguments true, false, true, the second item sets
        /// evaluation to false, the loop stops before the third, and the else branch renders.
        /// </summary>
        public static void IfAnd(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException("{{#If.And}} requires at least one argument, usage is {{#If.And param:bool [...bool]}}");

            // Starts true so that the loop can only turn it false. Because of the length check
            // above, at least one argument is always tested.
            bool evaluation = true;

            foreach (dynamic item in args)
            {
                if (!evaluation)
                    break;
                
                // Each argument goes through GetTypeFromArgument, so a null argument throws
                // instead of counting as false. A string such as "true" converts through
                // IConvertible.
                evaluation = GetTypeFromArgument<bool>(item);
            }

            if (evaluation)
                options.Template(output, context);
            else
                options.Inverse(output, context);
        }

        /// <summary>
        /// Mirror of IfAnd: renders the body as soon as any argument converts to true. It stops
        /// converting after the first true, so later arguments are never checked, even ones that
        /// could not convert.
        /// </summary>
        public static void IfOr(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments args)
        {
            if (args.Length < 1)
                throw new ScaleitHandlebarsException("{{#If.Or}} requires at least one argument, usage is {{#If.Or param:bool [...bool]}}");

            bool evaluation = false;

            foreach (dynamic item in args)
            {
                if (evaluation)
                    break;

                evaluation = GetTypeFromArgument<bool>(item);
            }

            if (evaluation)
                options.Template(output, context);
            else
                options.Inverse(output, context);
        }
        
        /// <summary>
        /// Applies the library helpers first and then each custom helper group to the given
        /// instance. GenerateDataExport calls it before adding the business-object and exporter
        /// groups.
        /// </summary>
        public static void RegisterCommonHelpers(IHandlebars instance)
        {
            HandlebarsHelpers.Register(instance, Array.Empty<Category>());
            RegisterConditionHelpers(instance);
            RegisterArithmicHelpers(instance);
            RegisterIteratorHelpers(instance);
            RegisterStringHelpers(instance);
            RegisterDateTimeHelpers(instance);
            RegisterUnitConversionHelpers(instance);
            RegisterMiscHelpers(instance);
        }

        /// <summary>
        /// Requires a non-empty exportedOrders, because First() throws on an empty sequence. The
        /// price and accounting settings come only from the first order's department and apply to
        /// every order in the export.
        /// </summary>
        public static DataExportResult GenerateDataExport(string template, ExportedData export, IEnumerable<Orders> exportedOrders, WeighingSystemContext w8Ctx)
        {
            // Each call gets its own Handlebars instance, so helper registrations never carry over
            // between exports.
            IHandlebars hbContext = Handlebars.Create();

            RegisterCommonHelpers(hbContext);
            RegisterBOHelpers(hbContext);
            RegisterExporterHelpers(hbContext);

            AppSettingsManager appSettingsManager = new AppSettingsManager(w8Ctx);
            PriceCalculationSettings priceSettings = appSettingsManager.GetPriceCalcSettings(exportedOrders.First().DepartmentId, false);
            AccountingExportSettings acctExpSettings = appSettingsManager.GetAccountingExportSettings(exportedOrders.First().DepartmentId);

            // This model is the object the template renders against. The exporter helpers cast the
            // "root" data entry back to it, so it carries everything they need: the settings, the
            // database context, the cache and the shared output dictionary.
            DataExportTemplateModel templateModel = new DataExportTemplateModel
            {
                Export = export,
                DataSource = exportedOrders.ToArray(),
                PriceSettings = priceSettings,
                AccountingExportSettings = acctExpSettings,
                OutputDictionary = new Dictionary<string, string>(),
                W8Context = w8Ctx,
                AppSettingsManager = appSettingsManager,
                CacheManager = new CacheManager(w8Ctx),
            };
            
            HandlebarsTemplate<object, object> exportTemplateCompilation = hbContext.Compile(template);
            
            // Object initializers run in order. The template therefore renders first, and the
            // output dictionary and invoice counter are read afterwards, holding whatever the
            // helpers left in them.
            DataExportResult exportResult = new DataExportResult
            {
                FileContent = exportTemplateCompilation(templateModel),
                ExporterOutput = templateModel.OutputDictionary,
                LastInvoiceNumber = templateModel.CurrentInvoiceNumber,
            };

            return exportResult;
        }

        public static void RegisterDateTimeHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("DateTime.AddDays", DateTimeAddDays);
        }

        /// <summary>
        /// Writes a date shifted by a whole number of days. With arguments "now" and "-2", it
        /// writes the current local time minus two days, using the default format when no third
        /// argument is given.
        /// </summary>
        public static void DateTimeAddDays(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments arguments)
        {
            if (arguments.Length < 2)
                throw new ScaleitHandlebarsException("{{#DateTime.AddDays}} requires at least two arguments. Usage {{#DateTime.AddDays date:DateTime|String days:int [format:string] }}");

            int days = 0;
            // The second argument goes through ToString and int.Parse rules, so both an int and a
            // numeric string are accepted. A fractional value such as "1.5" fails and throws.
            if (!int.TryParse(arguments[1]?.ToString(), out days))
                throw new InvalidCastException("{{#DateTime.AddDays}} failed to convert argument 2 (" + arguments[1]?.ToString() + ") to int");

            string format = string.Empty;
            if (arguments.Length > 2)
                format = arguments[2].ToString();

            DateTime date = GetDateTimeFromInput(arguments[0]).AddDays(days);

            // An empty or whitespace format falls back to the parameterless ToString, which uses
            // the current culture.
            if (string.IsNullOrWhiteSpace(format))
                output.Write(date.ToString());
            else
                output.Write(date.ToString(format));
        }

        /// <summary>
        /// A DateTime is returned unchanged and null means the current local time. Any non-string
        /// type throws. Strings are matched case-insensitively against "now" and "utcnow" before
        /// general parsing.
        /// </summary>
        public static DateTime GetDateTimeFromInput(object input)
        {
            if (input == null)
                return DateTime.Now;

            if (input is DateTime)
                return (DateTime)input;

            if (input is not string)
                throw new Exception("GetDateTimeFromInput() -> Function expects DateTime or String, but received type of '" + input.GetType().Name + "'");

            switch (input.ToString().ToLower())
            {
                case "now":
                    return DateTime.Now;
                case "utcnow":
                    return DateTime.UtcNow;
                default:
                    {
                        try
                        {
                            // DateTime.Parse uses the current culture, so the same text can parse
                            // differently on machines with other regional settings. A parse
                            // failure is rethrown with the original exception text appended.
                            return DateTime.Parse(input.ToString());
                        }
                        catch (Exception ex)
                        {
                            throw new InvalidOperationException($"GetDateTimeFromInput() -> Failed to parse '{input.ToString()}' as DateTime. {ex}");
                        }
                    }
            }
        }

        #region Exporter

        /// <summary>
        /// These helpers take the DataExportTemplateModel from the helper data. They only work
        /// inside templates rendered by GenerateDataExport.
        /// </summary>
        public static void RegisterExporterHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("Exp.OffsetInvoiceNumberBy", ExpOffsetInvoiceNumberBy);
            handlebars.RegisterHelper("Exp.InvoiceNumber", ExpInvoiceNumber);
            handlebars.RegisterHelper("Exp.DueDate", ExpDueDate);
            handlebars.RegisterHelper("Exp.SetFileExtension", ExpSetFileExtension);
            handlebars.RegisterHelper("Exp.SetOutputValue", ExpSetOutputValue);
            handlebars.RegisterHelper("Exp.ThrowException", ExpThrowException);
            handlebars.RegisterHelper("Exp.CreateProperty", ExpCreateProperty);
            handlebars.RegisterHelper("Exp.Terms", ExpTerms);
        }

        /// <summary>
        /// Moves the model's running invoice number and writes nothing. With a counter of 100, an
        /// offset of 1 makes later Exp.InvoiceNumber calls write 101, and that value also becomes
        /// LastInvoiceNumber in the result.
        /// </summary>
        public static void ExpOffsetInvoiceNumberBy(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException("{{Exp.OffsetInvoiceNumberBy}} requires exactly one argument. Usage {{Exp.OffsetInvoiceNumberBy offset:int}}");

            // Convert.ToInt32 accepts numeric strings and other convertible values. A non-numeric
            // string throws a FormatException here.
            int offset = Convert.ToInt32(args[0]);

            var dataModel = GetDataTemplate(options);
            dataModel.CurrentInvoiceNumber += offset;
        }

        /// <summary>
        /// Writes an invoice number whose source depends on the accounting export settings. It
        /// reads either the number stored on an order or the model's running counter, and it never
        /// changes the counter itself.
        /// </summary>
        public static void ExpInvoiceNumber(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            AccountingExportSettings acctSettings = GetAccountingExportSettings(options);

            //setup for the invoice retrieved from orders
            int invoiceNumber = 0;

            switch (acctSettings.GetInvoiceNumbersFrom)
            {
                case GetInvoiceNumbersFrom.Orders:
                    {
                        // In this mode, the template must pass the order as the first argument.
                        // Without it, there is no number to read.
                        if (args.Length < 1)
                            throw new ScaleitHandlebarsException("{{#Exp.InvoiceNumber}} Current export settings are configured to retrieve Invoice Numbers from orders, but the order was not provided");

                        Orders order = GetTypeFromArgument<Orders>(args[0]);

                        if (string.IsNullOrWhiteSpace(order.InvoiceNumber))
                            throw new ScaleitHandlebarsException("{{#Exp.InvoiceNumber}} Order " + order.DepRunningNo + " has not been invoiced. Please invoice order and redo export");

                        // The stored invoice number must be a whole number in int range. Otherwise
                        // int.Parse throws.
                        invoiceNumber = int.Parse(order.InvoiceNumber);
                    }
                    break;

                // Exporter, None and any unlisted setting all read the shared counter. Repeated
                // calls therefore write the same number until Exp.OffsetInvoiceNumberBy moves it.
                case GetInvoiceNumbersFrom.Exporter:
                case GetInvoiceNumbersFrom.None:
                default:
                    {
                        //setup for retrieving it from the export data source
                        var templateModel = GetDataTemplate(options);
                        invoiceNumber = templateModel.CurrentInvoiceNumber;
                    }
                    break;
            }

            output.Write(invoiceNumber);
        }

        /// <summary>
        /// Records the extension under the fixed "FileExtension" key of the output dictionary
        /// instead of writing it. The caller receives it later through ExporterOutput.
        /// </summary>
        public static void ExpSetFileExtension(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 1)
                throw new ScaleitHandlebarsException("{Exp.SetFileExtension} requires exactly one argument. Usage {Exp.SetFileExtension fileExt:string}");

            if (args[0] is not string)
                throw new ScaleitHandlebarsException("{{Exp.SetFileExtension}} argument must be of type 'string', received type of '" + args[0].GetType().Name + "'");

            // A later call overwrites an earlier one, because SetOutputValue replaces existing
            // keys.
            SetOutputValue(options, "FileExtension", args[0].ToString());
        }

        /// <summary>
        /// Stores an arbitrary key/value pair in the output dictionary that GenerateDataExport
        /// hands back. A null value is stored as null, and a repeated key keeps only the last
        /// value.
        /// </summary>
        public static void ExpSetOutputValue(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length != 2)
                throw new ScaleitHandlebarsException("{{Exp.SetOutputValue}} requires exactly two arguments. Usage {{Exp.SetOutputValue key:string value:string}}");

            if (args[0] is not string)
                throw new ScaleitHandlebarsException("{{Exp.SetOutputValue}} key must be of type 'string', received type of '" + args[0].GetType().Name + "'");

            if (args[0] == null)
                throw new ScaleitHandlebarsException("{{Exp.SetOutputValue}} key cannot be null");

            SetOutputValue(options, args[0].ToString(), args[1]?.ToString());
        }

        /// <summary>
        /// Stops rendering with a message built from the template. For example, arguments "Order
        /// {0} missing" and 42 throw with "Order 42 missing". With no arguments, the message is
        /// empty.
        /// </summary>
        public static void ExpThrowException(EncodedTextWriter output, Context context, Arguments args)
        {
            string message = string.Empty;
            List<object> formatArgs = new List<object>();

            if (args.Length != 0 && args[0] != null)
            {
                message = args[0].ToString();

                if (args.Length > 1)
                {
                    //add all remaining arguments
                    for (int i = 1; i < args.Length; i++)
                    {
                        formatArgs.Add(args[i]);
                    }
                }
            }

            //inject all format arguments into the message
            message = string.Format(message, formatArgs.ToArray());

            throw new ScaleitHandlebarsException(message);
        }

        /// <summary>
        /// Writes the payment due date in MM/dd/yyyy form, counted from the export's ToDate. When
        /// ToDate is null, it counts from the current UTC time. For Net30 the result is ToDate plus
        /// 30 days.
        /// </summary>
        public static void ExpDueDate(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            AccountingExportSettings acctSettings = GetAccountingExportSettings(options);

            DateTime toDate = GetExport(options).ToDate ?? DateTime.UtcNow;

            DateTime dueDate = toDate;

            // DefaultTerms is cast to the enum. Any value not matched below, including undefined
            // numbers, falls to the 30-day default.
            switch ((TermsOfPayment)acctSettings.DefaultTerms)
            {
                case TermsOfPayment.Net30:
                    {
                        dueDate = toDate.AddDays(30);
                    }
                    break;
                case TermsOfPayment.Net15:
                    {
                        dueDate = toDate.AddDays(15);
                    }
                    break;
                case TermsOfPayment.DueOnReceipt:
                    {
                        dueDate = toDate;
                    }
                    break;
                // In this mode, the client must be passed as the first argument. With no
                // arguments, args[0] fails before any date is computed.
                case TermsOfPayment.ReferToClient:
                    {
                        Clients client = GetTypeFromArgument<Clients>(args[0]);
                        // The client's own day count is used. For example, 45 gives ToDate plus 45
                        // days, and a client with no terms set falls back to 30.
                        dueDate = toDate.AddDays(client.TermsOfPayment ?? 30);
                    }
                    break;
                default:
                    dueDate = toDate.AddDays(30);
                    break;
            }

            output.Write(dueDate.ToString("MM/dd/yyyy"));
        }

        /// <summary>
        /// Writes the human-readable terms label that matches the same DefaultTerms setting used by
        /// Exp.DueDate.
        /// </summary>
        public static void ExpTerms(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            AccountingExportSettings acctSettings = GetAccountingExportSettings(options);

            DateTime toDate = GetExport(options).ToDate ?? DateTime.UtcNow;

            string terms = string.Empty;

            switch ((TermsOfPayment)acctSettings.DefaultTerms)
            {
                case TermsOfPayment.Net30:
                    {
                        terms = "Net 30";
                    }
                    break;
                case TermsOfPayment.Net15:
                    {
                        terms = "Net 15";
                    }
                    break;
                case TermsOfPayment.DueOnReceipt:
                    {
                        terms = "Due on receipt";
                    }
                    break;
                case TermsOfPayment.ReferToClient:
                    {
                        // As in Exp.DueDate, the client comes from the first argument. A client
                        // whose terms are null or zero is labelled "Due on receipt", and 45 gives
                        // "Net 45".
                        Clients client = GetTypeFromArgument<Clients>(args[0]);

                        if (client.TermsOfPayment.GetValueOrDefault() == 0)
                            terms = "Due on receipt";
                        else
                            terms = $"Net {client.TermsOfPayment}";
                    }
                    break;
                default:
                    terms = "Net 30";
                    break;
            }

            output.Write(terms);
        }

        /// <summary>
        /// Adds a named value to the helper data during rendering and writes nothing. The value
        /// keeps its original type, because only the name is converted.
        /// </summary>
        public static void ExpCreateProperty(in EncodedTextWriter output, in HelperOptions options, in Context context, in Arguments args)
        {
            if (args.Length < 2)
                throw new ScaleitHandlebarsException("{{#Exp.CreateVar}} requires at least two arguments. Usage is {{#Exp.CreateVar name:string value:dynamic}}");

            if (args[0] == null)
                throw new ScaleitHandlebarsException("{{#Exp.CreateVar}} required argument, name, cannot be null");

            if (args[0] is not string)
                throw new ScaleitHandlebarsException("{{#Exp.CreateVar}} name argument requires to be of type 'string', but received '" + args[0].GetType().Name + "'");

            string name = GetTypeFromArgument<string>(args[0]);

            // The returned entry index is not used. Only the side effect of creating the property
            // matters.
            options.Data.CreateProperty(name, args[1], out HandlebarsDotNet.Collections.EntryIndex<HandlebarsDotNet.PathStructure.ChainSegment> idx);
        }

        #endregion

        #region Utilities

        /// <summary>
        /// Search for Measurement Unit by name, symbol, or id
        /// </summary>
        /// <param name="argValue">Value to search by (eg. 'Mil' 'mil' 2 </param>
        public static Units GetMUFromArgument(object argValue, IHelperOptions options)
        {
            // Null is rejected before any lookup, so the later null check in the else-if branch
            // always passes.
            if (argValue == null)
                throw new ArgumentNullException("GetMUFromArgument() required parameter, argValue, is null");

            if (argValue is Units)
                return argValue as Units;

            WeighingSystemContext w8Ctx = GetW8Context(options);

            Units unit = null;

            //search by string value by unit name or unit symbol (cAsE inSeNsitive)
            if (argValue is string)
            {
                // Both the argument and each unit's name and symbol are lower-cased, so "MIL",
                // "Mil" and "mil" all match the same unit. The first match in database order wins.
                string unitName = argValue.ToString().ToLower();

                unit = w8Ctx.Units.FirstOrDefault(u => u.Name.ToLower() == unitName || u.Symbol.ToLower() == unitName);
            }
            // any value that is convertable to an integer
            else if (argValue != null)
            {
                try
                {
                    // Non-string values are treated as unit ids and looked up through the cache. A
                    // value that cannot convert is swallowed by the empty catch, so the error
                    // below reports it as not found.
                    int unitId = Convert.ToInt32(argValue);

                    CacheManager cache = GetCacheManager(options);
                    unit = cache.Find<Units>("Id", unitId);
                }
                catch { }
            }

            if (unit == null)
                throw new ScaleitHandlebarsException("GetMUFromArgument() Unable to determine unit from argument. Value passed is of type '" + argValue.GetType().Name + "' with the value of '" + argValue.ToString() + "'");

            return unit;
        }

        /// <summary>
        /// Keeps this method from being inlined so that StackFrame(1) names the helper that called
        /// it in error messages.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static T GetTypeFromArgument<T>(object argValue)
        {
            if (argValue == null)
                throw new ScaleitHandlebarsException(new StackFrame(1, true).GetMethod().Name + " -> GetTypeFromArgument :: Argument passed is null. To allow null arguments, set 'valueRequired' to false");

            // Convertible values such as strings and numbers go straight through
            // Convert.ChangeType. A failure here, such as converting "abc" to int, propagates
            // unwrapped rather than as the helper exception.
            if (argValue is IConvertible)
            {
                return (T)Convert.ChangeType(argValue, typeof(T));
            }

            //attempt to just cheat in by returning the type
            try { return (T)argValue; }
            catch { }

            try
            {
                Type destType = typeof(T);
                Type argType = argValue.GetType();

                if (destType.IsArray)
                {
                    // Only generic collections are converted to arrays. The source type must have
                    // exactly one generic argument for Single() to succeed.
                    bool isCollection = argType.GetInterfaces().Any(itm => itm.IsGenericType && itm.GetGenericTypeDefinition() == typeof(ICollection<>));

                    if (isCollection)
                    {
                        var methodInfo = argType.GetMethod("ToArray");

                        Type destArrayType = destType.GetElementType();
                        Type argArrayType = argType.GetGenericArguments().Single();

                        // When element types already match, the collection's own ToArray result is
                        // returned. For example, a List<int> requested as int[] needs no copying.
                        if (destArrayType.FullName == argArrayType.FullName)
                            return (T)methodInfo.Invoke(argValue, null);

                        // Otherwise each element is converted one by one into a new array of the
                        // target element type. For example, a List<int> requested as long[]
                        // produces a long[] of the same length.
                        object[] tmpArgArray = ((System.Collections.IEnumerable)methodInfo.Invoke(argValue, null)).Cast<object>().ToArray();
                        Array array = Array.CreateInstance(destArrayType, tmpArgArray.Length);

                        for (int i = 0; i < tmpArgArray.Length; i++)
                        {
                            array.SetValue(Convert.ChangeType(tmpArgArray[i], destArrayType), i);
                        }

                        return (T)(object)array;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new ScaleitHandlebarsException($"{new StackFrame(1, true).GetMethod().Name} -> GetTypeFromArgument :: Unable to convert argument type of '{argValue.GetType().Name}' to '{typeof(T).Name}'. {ex.Message}", ex);
            }

            // Reached when T is not an array, or the argument is not a generic collection, so no
            // conversion applied.
            throw new ScaleitHandlebarsException($"{new StackFrame(1, true).GetMethod().Name} -> GetTypeFromArgument :: Unable to convert argument type of '{argValue.GetType().Name}' to '{typeof(T).Name}'.");
        }

        /// <summary>
        /// Inserts or replaces the entry, so the dictionary never holds duplicate keys. It returns
        /// the value now stored.
        /// </summary>
        private static string SetOutputValue(IHelperOptions options, string key, string value)
        {
            Dictionary<string, string> outputValues = GetDataTemplate(options).OutputDictionary;

            if (outputValues.ContainsKey(key))
            {
                outputValues[key] = value;
            }
            else
            {
                outputValues.Add(key, value);
            }

            return outputValues[key];
        }

        /// <summary>
        /// Returns null for a missing key, which cannot be told apart from a key whose stored value
        /// is null.
        /// </summary>
        private static string GetOutputValue(IHelperOptions options, string key)
        {
            Dictionary<string, string> outputValues = GetDataTemplate(options).OutputDictionary;

            if (outputValues.ContainsKey(key))
                return outputValues[key];

            return null;
        }

        private static AppSettingsManager GetAppSettingsManager(IHelperOptions options)
        {
            return GetDataTemplate(options).AppSettingsManager;
        }

        private static PriceCalculationSettings GetPriceSettings(IHelperOptions options)
        {
            return GetDataTemplate(options).PriceSettings;
        }

        private static AccountingExportSettings GetAccountingExportSettings(IHelperOptions options)
        {
            return GetDataTemplate(options).AccountingExportSettings;
        }

        private static ExportedData GetExport(IHelperOptions options)
        {
            return GetDataTemplate(options).Export;
        }

        private static object[] GetDataSource(IHelperOptions options)
        {
            return (options.Data["Root"] as DataExportTemplateModel).DataSource;
        }

        /// <summary>
        /// A collection argument as an object array: an array is used as it is, any other collection is
        /// copied into one, and anything else gives null.
        /// </summary>
        private static object[] ToObjectArray(object collection)
        {
            // Since a string is IEnumerable, a string argument comes back as an array of its
            // characters, each boxed as an object.
            return collection as object[] ?? (collection as System.Collections.IEnumerable)?.Cast<object>().ToArray();
        }

        private static WeighingSystemContext GetW8Context(IHelperOptions options)
        {
            return GetDataTemplate(options).W8Context;
        }

        /// <summary>
        /// Returns null when the "root" entry is not a DataExportTemplateModel. Every accessor
        /// above then fails with a NullReferenceException when it reads a member.
        /// </summary>
        private static DataExportTemplateModel GetDataTemplate(IHelperOptions options)
        {
            return options.Data["root"] as DataExportTemplateModel;
        }

        #endregion
    }
}
