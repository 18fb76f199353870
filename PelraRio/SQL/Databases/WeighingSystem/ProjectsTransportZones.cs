/*
 * Links a project and department to a transport zone. Each of the three ids is nullable, so any of
 * Department, Project or TransportZone can be null.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class ProjectsTransportZones {

        public int Id                       { get; set; }
        public byte[] RecordVersion         { get; set; }
        public DateTime RecordCreated      { get; set; }
        public DateTime RecordEdited       { get; set; }
        public bool? RecordDeleted          { get; set; }
        public int? ProjectId              { get; set; }
        public int? DepartmentId           { get; set; }
        public int? TransportZoneId        { get; set; }

        public Departments Department       { get; set; }
        public Projects Project             { get; set; }
        public TransportZones TransportZone { get; set; }
    }
}
