using System.Collections.Generic;
using System.Linq;
using HandlebarsDotNet;
using Newtonsoft.Json;
using PelraRio.Common;
using PelraRio.Common.Extensions;
using PelraRio.Common.Helpers;
using PelraRio.Common.Utilities;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {

        /// <summary>
        /// Filters a standard HandlebarsDotNet iteration statement whereby each property in the IEnumerable object 
        /// collection is less than (<) the "value" argument
        /// </summary>
        /// <param name="output"></param>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        public static void WhereLessThan(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            // Check for errors first before iterating state collection..
            if (arguments.Length < 3)
            {
                // Arguments beyond the third are never read; only the collection, property name
                // and value are used.
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Where.LessThan}}}} requires at least three arguments. Usage is {{{{#Where.LessThan data:collection propertyName:string value:dynamic}}}}");
            }
            // Only a null collection is rejected; an empty array passes and simply renders no
            // items.
            if (arguments[0] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.LessThan}}}} collection argument is null");
            }
            if (arguments[1] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.LessThan}}}} propertyName argument is null");
            }

            // A list or other collection is copied into an object array.
            object[] dataSource = ToObjectArray(arguments[0]); string subjectName = arguments[1].ToString();
            // The comparison value stays dynamic, so whether a number and a string compare is
            // decided per item at runtime by ArgsLessThan.
            dynamic expectedValue = arguments[2];

            //For each index in the collection, within the dataSource, select the property identified in the passed
            // subjectName, then determine if that property's value is less than (<) the expectedValue dynamic..
            // If this expression evaluates to true, the context is iterated.
            // So, each context represents each collection item
            IterateCollectionToTemplate(output, options, dataSource
                .Where(subjectName, (dynamic propValue) => ArgsLessThan(propValue, expectedValue)));
        }

        /// <summary>
        /// Filters a standard HandlebarsDotNet iteration statement whereby each property in the IEnumerable object 
        /// collection is less than or equal (<=) the "value" argument
        /// </summary>
        /// <param name="output"></param>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        public static void WhereLessThanOrEqual(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            // Check for errors first before iterating state collection..
            if (arguments.Length < 3)
            {
                // Same three-argument contract as LessThan; this helper differs only in also
                // keeping items whose value equals the argument.
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Where.LessThanOrEqual}}}} requires at least three arguments. Usage is {{{{#Where.LessThanOrEqual data:collection propertyName:string value:dynamic}}}}");
            }
            // Only a null collection is rejected; an empty array passes and simply renders no
            // items.
            if (arguments[0] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.LessThanOrEqual}}}} collection argument is null");
            }
            if (arguments[1] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.LessThanOrEqual}}}} propertyName argument is null");
            }

            // A list or other collection is copied into an object array.
            object[] dataSource = ToObjectArray(arguments[0]); string subjectName = arguments[1].ToString();
            // The comparison value stays dynamic, so whether a number and a string compare is
            // decided per item at runtime by ArgsLessThanOrEqual.
            dynamic expectedValue = arguments[2];

            //For each index in the collection, within the dataSource, select the property identified in the passed
            // subjectName, then determine if that property's value is less than or equal (<=) the expectedValue dynamic..
            // If this expression evaluates to true, the context is iterated.
            // So, each context represents each collection item
            IterateCollectionToTemplate(output, options, dataSource
                .Where(subjectName, (dynamic propValue) => ArgsLessThanOrEqual(propValue, expectedValue)));
        }
    }
}
