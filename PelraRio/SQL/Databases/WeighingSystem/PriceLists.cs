/*
 * A company's named price list with an optional validity window and its detail rows. It also lists
 * the client groups, clients, client-project links, departments and projects that use it. The
 * constructor fills all six collections with empty sets, and Company is the only navigation left
 * null until it is set or loaded.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class PriceLists {

        public PriceLists()
        {
            ClientGroups              = new HashSet<ClientGroups>();
            Clients                   = new HashSet<Clients>();
            ClientsProjectsPriceLists = new HashSet<ClientsProjectsPriceLists>();
            Departments               = new HashSet<Departments>();
            PriceListDetails          = new HashSet<PriceListDetails>();
            Projects                  = new HashSet<Projects>();
        }

        public int Id                   { get; set; }
        public byte[] RecordVersion     { get; set; }
        public DateTime RecordCreated  { get; set; }
        public DateTime RecordEdited   { get; set; }
        public bool? RecordDeleted      { get; set; }
        public int RefNo                { get; set; }
        public string Name              { get; set; }
        public int CompanyId            { get; set; }
        /// <summary>
        /// The dates are nullable DateTime values while the times of day are plain strings, so
        /// nothing in this type checks the time format or that "from" comes before "to".
        /// </summary>
        public DateTime? ValidFromDate { get; set; }
        public DateTime? ValidToDate   { get; set; }
        public string ValidFromTime     { get; set; }
        public string ValidToTime       { get; set; }
        public int? ValidDays           { get; set; }
        public string Remarks           { get; set; }
        /// <summary>
        /// Free-form string, stored exactly as given.
        /// </summary>
        public string PriceStructure    { get; set; }

        public Companies Company                                    { get; set; }
        public ICollection<ClientGroups> ClientGroups               { get; set; }
        public ICollection<Clients> Clients                         { get; set; }
        public ICollection<ClientsProjectsPriceLists> ClientsProjectsPriceLists { get; set; }
        public ICollection<Departments> Departments                 { get; set; }
        public ICollection<PriceListDetails> PriceListDetails       { get; set; }
        public ICollection<Projects> Projects                       { get; set; }
    }
}
