/*
 * Holds a major and a minor schema version number, plus a free-text extended info string.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class SchemaInfo
    {
        public int SchemaMajorVersion { get; set; }
        public int SchemaMinorVersion { get; set; }
        public string SchemaExtendedInfo { get; set; }
    }
}
