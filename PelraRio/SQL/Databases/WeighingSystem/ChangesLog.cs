/*
 * Entity class for one change-log row that records the user, application, machine, object type and
 * id, the object's value before and after the change, and a summary of changes, all as strings.
 */
#nullable disable

namespace PelraRio.SQL.Databases.WeighingSystem
{
    public class ChangesLog
    {
        public int Id { get; set; }
        public bool? RecordDeleted { get; set; }
        public DateTime RecordEdited { get; set; }
        public DateTime RecordCreated { get; set; }
        public byte[] RecordVersion { get; set; }
        public int? UserId { get; set; }
        public string Application { get; set; }
        public string Machine { get; set; }
        public string ObjectType { get; set; }
        public int? ObjectId { get; set; }
        public string ObjectValueBeforeChange { get; set; }
        public string ObjectValueAfterChange { get; set; }
        public string ObjectChanges { get; set; }
    }
}
