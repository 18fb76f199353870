/*
 * Resolves unit records for templates, renders each element of a collection through a block
 * template, and compares helper arguments. Unit IDs are read from the template's output values
 * first. On a miss they are queried from AppSettings and written back, so later calls during the
 * same render skip the query. Unit lookups go through the cache manager held by the data export
 * template tied to the helper options.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.Common.Utilities;
using PelraRio.Common;
using PelraRio.Security;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using HandlebarsDotNet;
using HandlebarsDotNet.Collections;
using HandlebarsDotNet.PathStructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Data.Common;
using Microsoft.EntityFrameworkCore.Storage;
using PelraRio.SQL;
using PelraRio.SQL.Extensions;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {

        /// <summary>
        /// Returns the cache manager of the export template resolved from these options, so unit
        /// lookups share its cache.
        /// </summary>
        private static CacheManager GetCacheManager(IHelperOptions options)
        {
            DataExportTemplateModel template = GetDataTemplate(options);

            return template.CacheManager;
        }

        public static Units? GetDbUnit(IHelperOptions options)
        {
            string strDBUnitID = GetOutputValue(options, "AppDBUnit");
            int? intDBUnitID = null;

            if (string.IsNullOrEmpty(strDBUnitID))
            {
                // Stores the queried ID as a string so later calls take the int.Parse branch,
                // which throws if a stored value is not an integer.
                intDBUnitID = GetW8Context(options).Database.ExecuteScalar<int>("SELECT TOP(1) [Value] FROM [AppSettings] WHERE [Name] = 'AppDBUnit'");
                strDBUnitID = intDBUnitID.Value.ToString();

                SetOutputValue(options, "AppDBUnit", strDBUnitID);
            }
            else intDBUnitID = int.Parse(strDBUnitID);

            // The return type allows null when no Units row has this Id.
            return GetCacheManager(options).Find<Units>("Id", intDBUnitID.Value);
        }

        /// <summary>
        /// Follows the same pattern as GetDbUnit, but reads and stores the value under the AppUnit
        /// key.
        /// </summary>
        public static Units? GetCurrentUnit(IHelperOptions options)
        {
            string strUnitID = GetOutputValue(options, "AppUnit");
            int? intUnitID = null;

            if (string.IsNullOrEmpty(strUnitID))
            {
                intUnitID = GetW8Context(options).Database.ExecuteScalar<int>("SELECT TOP(1) [Value] FROM [AppSettings] WHERE [Name] = 'AppUnit'");
                strUnitID = intUnitID.Value.ToString();

                SetOutputValue(options, "AppUnit", strUnitID);
            }
            else intUnitID = int.Parse(strUnitID);

            return GetCacheManager(options).Find<Units>("Id", intUnitID.Value);
        }

        private static void IterateCollectionToTemplate(EncodedTextWriter output, BlockHelperOptions options, IEnumerable<object> collection)
        {
            IterateCollectionToTemplate(output, options, collection, null);
        }

        private static void IterateCollectionToTemplate(EncodedTextWriter output, BlockHelperOptions options, IEnumerable<object> collection, string? indexName)
        {
            // A null or blank index name falls back to "index".
            indexName = string.IsNullOrWhiteSpace(indexName) ? "index" : indexName;

            for (int i = 0; i < collection.Count(); i++)
            {
                // Sets the data properties again before each element is rendered. For three items,
                // index runs 0, 1, 2, first is true only at 0, and last is true only at 2.
                options.Data.CreateProperty(indexName, i, out EntryIndex<ChainSegment> entryIndex);
                options.Data.CreateProperty("first", i == 0, out entryIndex);
                options.Data.CreateProperty("last", i == collection.Count() - 1, out entryIndex);

                options.Template(ref output, collection.ElementAt(i));
            }
        }

        public static bool ArgsAreEqual(dynamic lparam, dynamic rparam)
        {
            try
            {
                // Dynamic equality throws when the operand types have no == operator. For example,
                // 5 and "5" fall to the catch, which compares "5" with "5" and returns true.
                return lparam == rparam;
            }
            catch
            {
                return lparam?.ToString() == rparam?.ToString();
            }

        }

        public static bool ArgsGreaterThan(dynamic lparam, dynamic rparam)
        {
            // A null on either side means not greater, rather than a parse error.
            if (lparam == null || rparam == null) return false;

            decimal left;
            decimal right;

            // Both values are parsed from their ToString text, so "10" against 9.5 returns true.
            // Any text that does not parse throws InvalidCastException.
            if (decimal.TryParse(lparam.ToString(), out left) == false)
            {
                throw new InvalidCastException(string.Format("Failed to parse {0} as decimal", lparam));
            }

            if (decimal.TryParse(rparam.ToString(), out right) == false)
            {
                throw new InvalidCastException(string.Format("Failed to parse {0} as decimal", rparam));
            }

            return (left > right);
        }

    }
}
