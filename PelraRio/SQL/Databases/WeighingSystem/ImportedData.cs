/*
 * Three-column record: integer id, integer type code and logged time.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    using System;
    
    public class ImportedData
    {
        public int Id { get; set; }
        public int Type { get; set; }
        public System.DateTime Logged { get; set; }
    }
}
