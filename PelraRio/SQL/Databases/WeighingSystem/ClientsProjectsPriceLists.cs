/*
 * Links a price list to a client, a project and a department; all four keys are nullable ints, so
 * any of them may be absent, and each key has a navigation of the same stem.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public partial class ClientsProjectsPriceLists
    {

        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }

        public System.DateTime RecordCreated { get; set; }

        public System.DateTime RecordEdited { get; set; }

        public bool? RecordDeleted { get; set; }

        public int? ClientId { get; set; }

        public int? ProjectId { get; set; }

        public int? DepartmentId { get; set; }

        public int? PriceListId { get; set; }

        public Departments Department { get; set; }

        public Clients Client { get; set; }

        public PriceLists PriceList { get; set; }

        public Projects Project { get; set; }
    }
}
