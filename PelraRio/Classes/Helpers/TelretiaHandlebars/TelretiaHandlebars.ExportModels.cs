/*
 * Defines the objects used by an export. A model bundles source rows, the export record, settings,
 * an output map and shared services, along with a lazily seeded invoice counter. A per-type entity
 * cache sits in front of the weighing-system context: Find checks objects already loaded before
 * querying the context and stores each hit, so repeated lookups of one key reach the context only
 * once.
 */
using HandlebarsDotNet;
using HandlebarsDotNet.Helpers;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Reflection;

namespace PelraRio.Classes.Helpers.TelretiaHandlebars
{
    public partial class TelretiaHandlebars
    {
    }

    public class DataExportTemplateModel
    {
        public object[] DataSource { get; set; }
        public ExportedData Export { get; set; }
        public PriceCalculationSettings PriceSettings { get; set; }
        public AccountingExportSettings AccountingExportSettings { get; set; }
        public Dictionary<string, string> OutputDictionary { get; set; }
        public WeighingSystemContext W8Context { get; set; }
        public AppSettingsManager AppSettingsManager { get; set; }
        public CacheManager CacheManager { get; set; }

        private int? m_InvoiceNumber { get; set; }
        /// <summary>
        /// The first read seeds the value from Export.FirstInvoiceNumber, or 1 when that is null,
        /// so Export must be set before the first get. For example, a first number of 1000 reads as
        /// 1000 until the setter stores 1001.
        /// </summary>
        public int CurrentInvoiceNumber
        {
            get
            {
                if (!m_InvoiceNumber.HasValue)
                {
                    m_InvoiceNumber = Export.FirstInvoiceNumber ?? 1;
                }

                return m_InvoiceNumber.Value;
            }
            set
            {
                m_InvoiceNumber = value;
            }
        }
    }

    public class CacheManager
    {
        private Dictionary<Type, List<object>> m_Cache;
        private WeighingSystemContext m_W8Ctx;

        public CacheManager()
        {
            m_Cache = new Dictionary<Type, List<object>>();
        }


        public CacheManager(WeighingSystemContext w8Ctx) : this()
        {
            m_W8Ctx = w8Ctx;
        }

        /// <summary>
        /// The property name is matched case-insensitively and is used only against cached items,
        /// while the context lookup uses primaryKey alone. A miss in both throws
        /// KeyNotFoundException, and only the constructor that takes a context gives that lookup
        /// something to query.
        /// </summary>
        public TEntity Find<TEntity>(String primaryProperty, Object primaryKey) where TEntity : class
        {
            Type entityType = typeof(TEntity);

            PropertyInfo primaryProp = entityType.GetProperties().FirstOrDefault(prop => prop.Name.ToLower() == primaryProperty.ToLower());

            object foundItem = FetchFromCache(entityType, primaryProp, primaryKey);

            if (foundItem != null)
            {
                return (TEntity)foundItem;
            }



            foundItem = m_W8Ctx.Find<TEntity>(primaryKey);

            if (foundItem != null)
            {
                AddToCache(foundItem);
                return (TEntity)foundItem;
            }
            else
            {
                throw new KeyNotFoundException(string.Format("Unable to locate {0} by primary key of {1}:{2}", entityType.Name, primaryProp.Name, primaryKey));
            }
        }

        /// <summary>
        /// Entries are keyed by the object's runtime type, which Find reads back under
        /// typeof(TEntity). Duplicates are not checked, so adding the same object twice stores it
        /// twice.
        /// </summary>
        public void AddToCache(Object itm)
        {
            Type itmType = itm.GetType();
            if (m_Cache.ContainsKey(itmType))
            {
                m_Cache[itmType].Add(itm);
            }
            else
            {
                m_Cache.Add(itmType, new List<object> { itm });
            }
        }

        public object FetchFromCache(Type itmType, PropertyInfo prop, dynamic propValue)
        {
            if (m_Cache.ContainsKey(itmType))
            {
                // Each cached value is converted to the key's runtime type and compared through
                // dynamic ==, so an int property 5 matches a long key 5 once converted to Int64.
                // The first match wins, and a type never cached returns null.
                return m_Cache[itmType].FirstOrDefault(item => (Convert.ChangeType(prop.GetValue(item), propValue.GetType()) == propValue));
            }

            return null;

        }
    }


    public class DataExportResult
    {
        public string FileContent { get; set; }
        public Dictionary<string, string> ExporterOutput { get; set; }
        public int LastInvoiceNumber { get; set; }
    }

}
