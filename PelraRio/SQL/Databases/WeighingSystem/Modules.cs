/*
 * A named module with audit columns and a collection of ProfilePermissions.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    using System;
    using System.Collections.Generic;
    
    public class Modules
    {
        /// <summary>
        /// Starts ProfilePermissions as an empty HashSet so a new module never returns null from it
        /// and permissions can be added at once.
        /// </summary>
        public Modules()
        {
            this.ProfilePermissions = new HashSet<ProfilePermissions>();
        }
    
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public System.DateTime RecordCreated { get; set; }
        public System.DateTime RecordEdited { get; set; }
        public Nullable<bool> RecordDeleted { get; set; }
        public string Name { get; set; }
        public string Remarks { get; set; }
    
        public ICollection<ProfilePermissions> ProfilePermissions { get; set; }
    }
}
