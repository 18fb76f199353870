/*
 * Reads table and column names from an XSD schema whose elements carry msprop generator
 * attributes, and compares two such schemas. LoadXSD walks the table elements and passes a subtree
 * reader for each named table to GetTableColumns, building a map from table name to column names.
 * Compare checks two maps for the same tables and columns, ignoring case and column order.
 * GetDbVersion takes a version from the schema's first comment.
 */
using PelraRio.SQL.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace PelraRio.SQL.Utilities
{
    public static class XSDUtilities
    {
        /// <summary>
        /// Reads to the end of the reader it is given, so it expects a subtree reader; every nested
        /// xs:element with a user column name counts, at any depth. Elements are matched on the
        /// qualified name, so a schema that uses a prefix other than xs yields nothing.
        /// </summary>
        public static List<string> GetTableColumns(XmlReader reader)
        {
            List<string> tableColumns = new();
            reader.ReadToFollowing("xs:element");

            do
            {
                var name = reader.GetAttribute("msprop:Generator_UserColumnName");
                if (!string.IsNullOrEmpty(name))
                {
                    tableColumns.Add(name);
                }
            } while (reader.ReadToFollowing("xs:element"));

            return tableColumns;
        }

        public static Dictionary<string, List<string>> LoadXSD(Stream stream)
        {
            // Rewinding lets the same stream be loaded again after an earlier read; a stream that
            // can't seek fails here.
            if (stream.Position != 0)
            {
                stream.Seek(0, System.IO.SeekOrigin.Begin);
            }

            Dictionary<string, List<string>> xsdStructure = new();
            using (var reader = System.Xml.XmlReader.Create(stream))
            {
                reader.ReadToFollowing("xs:element");
                // The first xs:element is passed over; scanning starts at the second one and then
                // moves through its siblings.
                reader.ReadToFollowing("xs:element");

                do
                {
                    var name = reader.GetAttribute("msprop:Generator_UserTableName");
                    if (!string.IsNullOrEmpty(name))
                    {
                        // Add throws ArgumentException if a table name appears twice, which ends
                        // the load.
                        xsdStructure.Add(name, GetTableColumns(reader.ReadSubtree()));
                    }
                } while (reader.ReadToNextSibling("xs:element"));
            }
            return xsdStructure;
        }

        public static Dictionary<string, List<string>> LoadXSD(string filePath)
        {
            return LoadXSD(File.OpenRead(filePath));
        }

        public static bool Compare(Dictionary<string, List<string>> schema1, Dictionary<string, List<string>> schema2)
        {
            // Names are compared after ToUpper. For example, {Orders:[Id,Qty]} matches
            // {ORDERS:[qty,id]}. Only counts and membership are checked, so [Id,Id] matches
            // [Id,Qty], but not the other way round.
            if (schema1.Count != schema2.Count) { return false; }

            foreach (var schema1Table in schema1)
            {
                // SingleOrDefault throws if schema2 holds two names that differ only in case. No
                // match gives a default pair whose null Key fails the check below.
                var schemaTwoTable = schema2.SingleOrDefault(tables => tables.Key.ToUpper() == schema1Table.Key.ToUpper());

                if (string.IsNullOrEmpty(schemaTwoTable.Key))
                {
                    return false;
                }

                if (schema1Table.Value.Count != schemaTwoTable.Value.Count)
                {
                    return false;
                }

                foreach (var schema1Column in schema1Table.Value)
                {
                    if (!schemaTwoTable.Value.Any(column => column.ToUpper() == schema1Column.ToUpper()))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        public static bool Compare(Stream schema1, Stream schema2)
        {
            return Compare(LoadXSD(schema1), LoadXSD(schema2));
        }

        public static string GetDbVersion(Stream schema)
        {
            string version = string.Empty;

            if (schema.Position != 0)
            {
                schema.Seek(0, SeekOrigin.Begin);
            }

            using (var reader = XmlReader.Create(schema))
            {
                // MoveToContent skips comments that come before the root element, so only a
                // comment inside the root can be found. The first such comment wins:
                // <!--Version=6.20.00--> gives 6.20.00. With no comment, the result is empty.
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Comment)
                    {
                        version = reader.Value.ToLower().Replace("version=", string.Empty);
                        break;
                    }
                }
            }

            return version;
        }
    }
}
