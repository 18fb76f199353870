using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class ProjectRestrictionView
    {
        public ProjectRestrictionView() { }

        /// <summary>
        /// The project and department views are always present. When the related record was not
        /// loaded they carry only the id.
        /// </summary>
        public ProjectRestrictionView(DepartmentProjectRestrictions restriction)
        {
            if (restriction == null)
                return;
            this.Id = restriction.Id;
            this.RecordCreated = restriction.RecordCreated;
            if (restriction.Project != null)
                this.Project = new(restriction.Project);
            else this.Project = new() { Id = restriction.ProjectId };
            if (restriction.Department != null)
                this.Department = new(restriction.Department);
            else this.Department = new() { Id = restriction.DepartmentId };
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public ProjectSlimViewV2? Project { get; set; }
        public DepartmentSlimView? Department { get; set; }
    }
}
