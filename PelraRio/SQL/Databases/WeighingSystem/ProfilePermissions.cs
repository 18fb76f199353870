/*
 * One permission value for a module, granted to a profile, a department or a user through three
 * nullable ids, each with its own navigation property.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class ProfilePermissions {
        public int Id                      { get; set; }
        public byte[] RecordVersion        { get; set; }
        public DateTime RecordCreated     { get; set; }
        public DateTime RecordEdited      { get; set; }
        public bool? RecordDeleted         { get; set; }
        /// <summary>
        /// The module id is required while the holder ids are nullable, so a row may name more than
        /// one holder or none.
        /// </summary>
        public int ModuleId                { get; set; }
        public int? ProfileId              { get; set; }
        public int? DepartmentId           { get; set; }
        public int? UserId                 { get; set; }
        /// <summary>
        /// Stored as an int.
        /// </summary>
        public int Permission              { get; set; }
        public string Remarks              { get; set; }

        public Departments Department { get; set; }
        public Modules Module         { get; set; }
        public Profiles Profile       { get; set; }
        public Users User             { get; set; }
    }
}
