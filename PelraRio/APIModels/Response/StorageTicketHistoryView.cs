/*
 * Plain data holder with ticket Id and number, department, date, amount and a direction string; it
 * has no constructor logic and is filled through its setters.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class StorageTicketHistoryView
    {
        public int TicketId { get; set; }
        public int TicketNumber { get; set; }
        public int DepartmentID { get; set; }
        public string? DepartmentName { get; set;}
        public DateTime TicketDate { get; set; }
        public decimal Amount { get; set; }
        public string Direction { get; set; }
    }
}
