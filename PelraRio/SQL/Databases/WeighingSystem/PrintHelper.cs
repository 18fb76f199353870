/*
 * A row that pairs an id with an optional order id.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class PrintHelper
    {
        public int Id                 { get; set; }
        public int? OrderId             { get; set; }
    }
}
