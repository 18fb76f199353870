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
        /// collection that equals (==) the equal operator, and whose value equals that of the "value" argument
        /// </summary>
        /// <param name="output"></param>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        public static void WhereEquals(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            // Check for errors first before iterating state collection..
            if (arguments.Length < 3)
            {
                // Arguments beyond the third are never read; only the collection, property name
                // and value are used.
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Where.Equals}}}} requires at least three arguments. Usage is {{{{#Where.Equals data:collection propertyName:string value:dynamic}}}}");
            }
            // A null collection is rejected here, so the filter below never receives a null source
            // from this check.
            if (arguments[0] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.Equals}}}} collection argument is null");
            }
            if (arguments[1] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.Equals}}}} propertyName argument is null");
            }

            // A list or other collection is copied into an object array.
            object[] dataSource = ToObjectArray(arguments[0]); string subjectName = arguments[1].ToString();
            // The value stays dynamic so the comparison resolves against the runtime type of each
            // property value; a null value is passed through unchanged.
            dynamic expectedValue = arguments[2];

            //For each index in the collection, within the dataSource, select the property identified in the passed
            // subjectName, then determine if that property's value equals (==) the expectedValue dynamic..
            // If this expression evaluates to true, the context is iterated.
            // So, each context represents each collection item
            IterateCollectionToTemplate(output, options, dataSource
                .Where(subjectName, (dynamic propValue) => ArgsAreEqual(propValue, expectedValue)));
        }
    }
}
