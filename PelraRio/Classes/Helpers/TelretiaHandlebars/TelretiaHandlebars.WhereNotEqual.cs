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
        /// collection that does not equal (!=) the equal operator, and who value doesn't equal that of the "value" argument
        /// </summary>
        /// <param name="output"></param>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        public static void WhereNotEqual(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            // Check for errors first before iterating state collection..
            if (arguments.Length < 3)
            {
                // The three-argument contract matches Where.Equals, because this helper keeps
                // exactly the items that Where.Equals drops.
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Where.NotEqual}}}} requires at least three arguments. Usage is {{{{#Where.NotEqual data:collection propertyName:string value:dynamic}}}}");
            }
            // Only a null collection is rejected; an empty array passes and simply renders no
            // items.
            if (arguments[0] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.NotEqual}}}} collection argument is null");
            }
            if (arguments[1] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.NotEqual}}}} propertyName argument is null");
            }

            // A list or other collection is copied into an object array.
            object[] dataSource = ToObjectArray(arguments[0]); string subjectName = arguments[1].ToString();
            // NotEqual reuses ArgsAreEqual and negates it, so any change to equality rules changes
            // both helpers together.
            dynamic expectedValue = arguments[2];

            //For each index in the collection, within the dataSource, select the property identified in the passed
            // subjectName, then determine if that property's value equals (==) the expectedValue dynamic..
            // If this expression evaluates for FALSE, the context is iterated.
            // So, each context represents each collection item
            IterateCollectionToTemplate(output, options, dataSource
                .Where(subjectName, (dynamic propValue) => ArgsAreEqual(propValue, expectedValue) == false));
        }
    }
}
