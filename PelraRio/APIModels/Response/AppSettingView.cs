/*
 * Maps an application setting both ways. The constructor copies an entity into the view, and
 * ToDbModel copies the view back into a new entity. Both list the same fourteen columns, so a
 * column added to one must be added to the other, or it is silently dropped on the round trip.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class AppSettingView
    {
        public AppSettingView() { }

        public AppSettingView(AppSettings a)
        {
            // A null entity leaves every property at its default: Id 0, DateTime.MinValue for the
            // dates, and null for the rest.
            if (a == null)
                return;
            this.Id = a.Id;
            this.RecordVersion = a.RecordVersion;
            this.RecordCreated = a.RecordCreated;
            this.RecordEdited = a.RecordEdited;
            this.RecordDeleted = a.RecordDeleted;
            this.Name = a.Name;
            this.Value = a.Value;
            this.Type = a.Type;
            this.CompanyId = a.CompanyId;
            this.DepartmentId = a.DepartmentId;
            this.UserId = a.UserId;
            this.MachineId = a.MachineId;
            this.Remarks = a.Remarks;
            this.ValueEx = a.ValueEx;
        }

        /// <summary>
        /// Builds a new entity on every call. The Company, Department and User views are not copied
        /// back; only their ids travel.
        /// </summary>
        public AppSettings ToDbModel()
        {
            return new AppSettings
            {
                Id = this.Id,
                RecordVersion = this.RecordVersion,
                RecordCreated = this.RecordCreated,
                RecordEdited = this.RecordEdited,
                RecordDeleted = this.RecordDeleted,
                Name = this.Name,
                Value = this.Value,
                Type = this.Type,
                CompanyId = this.CompanyId,
                DepartmentId = this.DepartmentId,
                UserId = this.UserId,
                MachineId = this.MachineId,
                Remarks = this.Remarks,
                ValueEx = this.ValueEx,
            };
        }

        public int Id { get; set; }
        /// <summary>
        /// The same array reference is assigned in both directions, so changing its bytes also
        /// changes the entity it came from or went to.
        /// </summary>
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string? Name { get; set; }
        public string? Value { get; set; }
        public string? Type { get; set; }
        public int? CompanyId { get; set; }
        /// <summary>
        /// Neither the constructor nor ToDbModel fills this, or Department or User, so they stay
        /// null unless set elsewhere.
        /// </summary>
        public CompanyView? Company { get; set; }
        public int? DepartmentId { get; set; }
        public DepartmentView? Department { get; set; }
        public int? UserId { get; set; }
        public UserView? User { get; set; }
        public string? MachineId { get; set; }
        public string? Remarks { get; set; }
        public string? ValueEx { get; set; }
    }
}
