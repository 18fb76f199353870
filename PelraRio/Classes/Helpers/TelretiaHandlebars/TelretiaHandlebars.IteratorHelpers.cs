/*
 * Registers block helpers for Handlebars templates that iterate over collections: grouping items
 * by a property, walking the unique entities of a named kind, and filtering items by whether a
 * property holds a value. Each helper validates its arguments first and throws
 * ScaleitHandlebarsException with usage text on bad input. The resulting sequence is then rendered
 * through IterateCollectionToTemplate. ArgHasValue is the emptiness test that the HasValue filter
 * applies to every property value.
 */
using HandlebarsDotNet;
using HandlebarsDotNet.Compiler;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using PelraRio.Common;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using HandlebarsDotNet.Helpers;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
        /// <summary>
        /// Returns false for null, an empty string or a zero-length array, and for a value whose
        /// text parses as zero only when zeroReturnsFalse is set; for example "0.00" with the flag
        /// gives false, without it true, and " " gives true.
        /// </summary>
        public static bool ArgHasValue(dynamic param, bool zeroReturnsFalse = false)
        {
            if (param == null) return false;
            decimal val;
            // Going through ToString lets both numeric zero and the string "0" count as zero.
            if (decimal.TryParse(param.ToString(), out val) && zeroReturnsFalse && val == 0) return false;
            if (param is string && String.IsNullOrEmpty(param.ToString())) return false;
            // Length is read through dynamic dispatch, which is only reached for arrays.
            if (param.GetType().IsArray && param.Length == 0) return false;

            return true;
        }

        /// <summary>
        /// Binds each template helper name to its method on the given Handlebars instance.
        /// </summary>
        public static void RegisterIteratorHelpers(IHandlebars handlebars)
        {
            handlebars.RegisterHelper("Each.GroupByProperty", EachGroupByProperty);
            handlebars.RegisterHelper("Each.EntityInSource", EachEntityInSource);
            handlebars.RegisterHelper("Where.HasValue", WhereHasValue);
            handlebars.RegisterHelper("Where.NotHasValue", WhereNotHasValue);
            handlebars.RegisterHelper("Where.Equals", WhereEquals);
            handlebars.RegisterHelper("Where.NotEqual", WhereNotEqual);
            handlebars.RegisterHelper("Where.GreaterThan", WhereGreaterThan);
            handlebars.RegisterHelper("Where.GreaterThanOrEqual", WhereGreaterThanOrEqual);
            handlebars.RegisterHelper("Where.LessThan", WhereLessThan);
            handlebars.RegisterHelper("Where.LessThanOrEqual", WhereLessThanOrEqual);
        }

        public static void EachGroupByProperty(EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {
            // Exactly two arguments are accepted; a third is rejected rather than ignored.
            if (arguments.Length != 2)
            {
                throw new ScaleitHandlebarsException("{{#Each.GroupByProperty}} must have exactly two arguments. Example Usage {{#Each.GroupByProperty data:collection propertyName:string}}");
            }

            if (arguments[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#Each.GroupByProperty}} Datasource argument is null");
            }

            if (arguments[1] == null || !(arguments[1] is String))
            {
                throw new ScaleitHandlebarsException("{{#Each.GroupByProperty}} propertyName argument is null or not a string");
            }

            var data = GetTypeFromArgument<object[]>(arguments[0]);
            var propertyName = arguments[1].ToString().ToLower();
            // Only the runtime type of the first element is searched, and names are compared
            // lowercased, so "Status" and "status" find the same property.
            var property = data[0].GetType().GetProperties().FirstOrDefault(prop => prop.Name.ToLower() == propertyName);

            if (property == null)
            {
                throw new ScaleitHandlebarsException("Each.GroupByProperty -> cannot find property by name " + propertyName + ". Note: only top level property names can be used.");
            }

            var groupedEntities = data.GroupBy(property, true);

            // The index name is built from the lowercased name, so "Status" becomes
            // "statusGroupIndex".
            IterateCollectionToTemplate(output, options, groupedEntities, propertyName + "GroupIndex");
           
        }

        public static void EachEntityInSource(EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {
            if (arguments.Length == 0)
            {
                throw new ScaleitHandlebarsException("{{#Each.EntityInSource}} requires at least one argument. Usage {{#Each.EntityInSource entityName:string}}");
            }
            if (arguments[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#Each.EntityInSource}} entityName input is null. Usage {{#Each.EntityInSource entityName:string}}");
            }

            // Uppercasing makes the match case-insensitive, and singular and plural forms lead to
            // the same iterator, so "client" and "Clients" both reach IterateUniqueClients; any
            // arguments after the first are ignored.
            switch (arguments[0].ToString().ToUpper())
            {
                case "CLIENT":
                case "CLIENTS":
                    IterateUniqueClients(output, options); break;
                case "SUPPLIER":
                case "SUPPLIERS":
                    IterateUniqueSuppliers(output, options); break;
                case "HAULER":
                case "HAULERS":
                    IterateUniqueHaulers(output, options); break;
                case "VEHICLE":
                case "VEHICLES":
                    IterateUniqueVehicles(output, options); break;
                case "PROJECT":
                case "PROJECTS":
                    IterateUniqueProjects(output, options); break;
                case "PRODUCT":
                case "PRODUCTS":
                    IterateUniqueProducts(output, options); break;
                default: 
                    // In an interpolated string four braces yield two, so the message shows
                    // {{#Each.EntityInSource}} like the others.
                    throw new ScaleitHandlebarsException($"{{{{#Each.EntityInSource}}}} '{arguments[0].ToString()}' is not a configured entity option");
            }
        }

        public static void WhereHasValue(EncodedTextWriter output, HandlebarsDotNet.BlockHelperOptions options, HandlebarsDotNet.Context context, HandlebarsDotNet.Arguments arguments)
        {
            if (arguments.Length < 2)
            {
                throw new ScaleitHandlebarsException("{{#Where.HasValue}} requires at least two arguments. Usage is {{#Where.HasValue data:collection propertyName:string [zeroReturnsFalse:bool]}}");
            }

            if (arguments[0] == null)
            {
                throw new ScaleitHandlebarsException("{{#Where.HasValue}} collection argument is null");
            }

            if (arguments[1] == null)
            {
                throw new ScaleitHandlebarsException("{{#Where.HasValue}} propertyName argument is null");
            }

            // An array of objects is used as it is; any other collection is copied into one.
            dynamic[] collection = ToObjectArray(arguments[0]);
            var targetPropertyName = arguments[1].ToString();
            var zeroReturnsFalse = false;

            // A missing or null third argument leaves zeroReturnsFalse false.
            if(arguments.Length > 2 && arguments[2] != null)
            {
                // bool.TryParse accepts only true or false in any letter case, so a value such as
                // "1" throws here.
                if(!(bool.TryParse(arguments[2].ToString(), out zeroReturnsFalse)))
                {
                    throw new ScaleitHandlebarsException("{{#Where.HasValue}} failed to parse " + arguments[2]?.ToString() + " as boolean");
                }
            }

            // Each item's value for the named property is tested with ArgHasValue, and only items
            // that pass are rendered.
            IterateCollectionToTemplate(output, options, collection.Where(targetPropertyName, (propValue) => (bool)ArgHasValue(propValue, zeroReturnsFalse)));
        }
    }
}
