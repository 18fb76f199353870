/*
 * A postal code with its post office and county, optionally placed in a PostRegions region, and
 * referenced from cards, departments and projects.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class PostCodes {

        /// <summary>
        /// All three collections start as empty sets, so callers can add to them or count them
        /// without a null check.
        /// </summary>
        public PostCodes()
        {
            Cards       = new HashSet<Cards>();
            Departments = new HashSet<Departments>();
            Projects    = new HashSet<Projects>();
        }

        public int Id                      { get; set; }
        public byte[] RecordVersion        { get; set; }
        public DateTime RecordCreated     { get; set; }
        public DateTime RecordEdited      { get; set; }
        public bool? RecordDeleted         { get; set; }
        public string PostCode             { get; set; }
        public string PostOffice           { get; set; }
        /// <summary>
        /// Nullable, so Region can be null, and code that reads Region.Name must allow for that.
        /// </summary>
        public int? RegionId               { get; set; }
        public int? CountyNo               { get; set; }
        public string CountyName           { get; set; }
        public string Remarks              { get; set; }

        public PostRegions Region       { get; set; }
        public ICollection<Cards> Cards { get; set; }
        public ICollection<Departments> Departments { get; set; }
        public ICollection<Projects> Projects { get; set; }
    }
}
