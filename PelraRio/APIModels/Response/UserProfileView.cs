/*
 * Maps a Profiles record to a response with its name, filter data and remarks, and converts each
 * of its permission rows through UserProfilePermissionsView; a null profile leaves every property
 * at its default.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class UserProfileView
    {
        public UserProfileView() { }

        public UserProfileView(Profiles profile)
        {
            if (profile is null)
            {
                return;
            }
            this.Id = profile.Id;
            this.RecordCreated = profile.RecordCreated;
            this.RecordEdited = profile.RecordEdited;
            this.Name = profile.Name;
            this.FilterData = profile.FilterData;
            this.Remarks = profile.Remarks;

            // A null permissions collection leaves Permissions null, while a loaded empty one
            // gives an empty list; each row yields one view, in enumeration order.
            if (profile.ProfilePermissions is not null)
            {
                this.Permissions = new List<UserProfilePermissionsView>();
                foreach (ProfilePermissions perm in profile.ProfilePermissions)
                {
                    Permissions.Add(new UserProfilePermissionsView(perm));
                }
            }
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public string Name { get; set; }
        public string? FilterData { get; set; }
        public string? Remarks { get; set; }

        private List<UserProfilePermissionsView> Permissions { get; set; }
    }
}
