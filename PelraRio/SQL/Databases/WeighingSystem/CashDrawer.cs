/*
 * Entity class for a named cash drawer with a decimal Balance and WarningLevel that owns a
 * collection of detail rows.
 */
#nullable disable

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class CashDrawer
    {
        public CashDrawer()
        {
            // Starting with an empty set lets callers add details to a new drawer without a null
            // check.
            CashDrawerDetails = new HashSet<CashDrawerDetails>();
        }

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public int? RefNo { get; set; }
        public string Remarks { get; set; }
        public decimal? Balance { get; set; }
        public decimal? WarningLevel { get; set; }
        public string Name { get; set; }

        public ICollection<CashDrawerDetails> CashDrawerDetails { get; set; }
    }
}
