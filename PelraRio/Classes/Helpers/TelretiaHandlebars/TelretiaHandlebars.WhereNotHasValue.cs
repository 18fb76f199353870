using System.Linq;
using HandlebarsDotNet;
using PelraRio.Common.Extensions;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {

        /// <summary>
        /// Mostly used within lookup statements to set conditional values within templates
        /// Iterates a standard HandlebarsDotNet iteration statement - selecting each item whose property does not have a value
        /// (optionally treating zero as no value)
        /// </summary>
        /// <param name="output"></param>
        /// <param name="options"></param>
        /// <param name="context"></param>
        /// <param name="arguments"></param>
        public static void WhereNotHasValue(EncodedTextWriter output, BlockHelperOptions options, Context context, Arguments arguments)
        {
            // Check for errors first before iterating state collection..
            if (arguments.Length < 2)
            {
                // The third argument is optional here, unlike the comparison helpers, which all
                // require three.
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException(
                    $"{{{{#Where.NotHasValue}}}} requires at least two arguments. Usage is {{{{#Where.NotHasValue data:collection propertyName:string [zeroReturnsFalse:bool]}}}}");
            }
            // Only a null collection is rejected; an empty array passes and simply renders no
            // items.
            if (arguments[0] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.NotHasValue}}}} collection argument is null");
            }
            if (arguments[1] == null)
            {
                throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.NotHasValue}}}} propertyName argument is null");
            }

            // A list or other collection is copied into an object array.
            object[] dataSource = ToObjectArray(arguments[0]); string subjectName = arguments[1].ToString();
            // By default zero counts as a value, so items holding zero are not selected unless the
            // flag is turned on.
            var zeroReturnsFalse = false;

            // With only two arguments the default above stands and no parsing is attempted.
            if (arguments.Length > 2)
            {
                // An explicit null third argument also keeps the default rather than raising an
                // error.
                if (arguments[2] != null)
                {
                    // The value is parsed from its text, so a boolean true and the string "True"
                    // are treated alike, while "1" or "yes" are rejected.
                    if (bool.TryParse(arguments[2].ToString(), out zeroReturnsFalse) == false)
                    {
                        // The parse stops with an error rather than quietly falling back, so a
                        // mistyped flag cannot silently change which items are selected.
                        throw new PelraRio.ErrorHandling.Exceptions.ScaleitHandlebarsException($"{{{{#Where.NotHasValue}}}} failed to parse {arguments[2]?.ToString()} as boolean");
                    }
                }
            }

            //For each index in the collection, within the dataSource, select the property identified in the passed
            // subjectName, then determine if that property does NOT have a value (zero counting as no value if the scalar argument is true)..
            // If this expression evaluates to true, the context is iterated.
            // So, each context represents each collection item
            IterateCollectionToTemplate(output, options, dataSource
                .Where(subjectName, (dynamic propValue) => ArgHasValue(propValue, zeroReturnsFalse) == false));
        }
    }
}
