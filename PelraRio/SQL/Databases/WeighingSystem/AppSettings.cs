/*
 * Entity class for one named setting row holding Value, ValueEx, Type and Remarks strings, plus
 * optional company, department, user and machine scope ids, with navigations for the first three.
 */
namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class AppSettings
    {
        public int Id { get; set; }
        public byte[] RecordVersion { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Type { get; set; }
        public int? CompanyId { get; set; }
        public int? DepartmentId { get; set; }
        public int? UserId { get; set; }
        /// <summary>
        /// MachineId is a plain string with no navigation, unlike the three scope ids around it.
        /// </summary>
        public string MachineId { get; set; }
        public string Remarks { get; set; }
        public string ValueEx { get; set; }
        public Companies Company { get; set; }
        public Departments Department { get; set; }
        public Users User { get; set; }
    }
}
