/*
 * Maps one ProfilePermissions row to a response, assigning its keys, permission value and remarks
 * and adding the module's name when the Module navigation is loaded; a null row leaves defaults.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class UserProfilePermissionsView
    {
        public UserProfilePermissionsView() { }

        public UserProfilePermissionsView(ProfilePermissions perm)
        {
            if (perm is null)
            {
                return;
            }
            this.Id = perm.Id;
            this.RecordCreated = perm.RecordCreated;
            this.RecordEdited = perm.RecordEdited;
            this.ModuleId = perm.ModuleId;
            // The null-conditional read gives a null ModuleName, not an exception, when Module was
            // not loaded, while ModuleId is still set from the row.
            this.ModuleName = perm.Module?.Name;
            this.ProfileId = perm.ProfileId;
            this.DepartmentId = perm.DepartmentId;
            this.UserId = perm.UserId;
            this.Permission = perm.Permission;
            this.Remarks = perm.Remarks;
        }
        public int Id { get; set; }

        public DateTime RecordCreated { get; set; }

        public DateTime RecordEdited { get; set; }

        public int ModuleId { get; set; }

        public string? ModuleName { get; set; }

        public int? ProfileId { get; set; }

        public int? DepartmentId { get; set; }

        public int? UserId { get; set; }

        /// <summary>
        /// Permission is an int assigned unchanged; no meaning is attached to its values here.
        /// </summary>
        public int Permission { get; set; }

        public string? Remarks { get; set; }
    }
}
