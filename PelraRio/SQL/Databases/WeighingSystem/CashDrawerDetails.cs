/*
 * Entity class for one cash drawer movement, holding an Amount and a Balance as decimals, the user
 * and order ids, and a navigation back to its CashDrawer.
 */
#nullable disable

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class CashDrawerDetails
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public int? CashDrawerId { get; set; }
        public int? UserId { get; set; }
        public int? OrderId { get; set; }
        public string Remarks { get; set; }
        public decimal? Balance { get; set; }
        public decimal? Amount { get; set; }

        public CashDrawer CashDrawer { get; set; }
    }
}
