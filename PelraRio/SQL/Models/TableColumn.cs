/*
 * Holds a column's name and data type as two settable strings.
 */
namespace PelraRio.SQL.Models
{
    class TableColumn
    {
        public TableColumn(string name, string type) { 
            Name = name;
            DataType = type;
        }
        
        public string Name { get; set; }
        public string DataType { get; set; }
    }
}
