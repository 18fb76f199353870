/*
 * A named user profile with optional filter data, its permission rows and the users assigned to
 * it; both collections start empty.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class Profiles {

        public Profiles()
        {
            ProfilePermissions = new HashSet<ProfilePermissions>();
            Users              = new HashSet<Users>();
        }

        public int Id                  { get; set; }
        public byte[] RecordVersion    { get; set; }
        public DateTime RecordCreated { get; set; }
        public bool? RecordDeleted     { get; set; }
        public string Name             { get; set; }
        public string FilterData       { get; set; }
        public string Remarks          { get; set; }
        /// <summary>
        /// Nullable here, unlike the non-nullable RecordEdited on most other entities in this
        /// namespace, so a profile that was never edited can hold null.
        /// </summary>
        public DateTime? RecordEdited { get; set; }

        public ICollection<ProfilePermissions> ProfilePermissions { get; set; }
        public ICollection<Users> Users                         { get; set; }
    }
}
