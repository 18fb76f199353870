/*
 * A named region with a reference number that groups many PostCodes rows. The constructor starts
 * that collection empty, so it is never null on a new object.
 */
namespace PelraRio.SQL.Databases.WeighingSystem {
    public partial class PostRegions {

        public PostRegions()
        {
            PostCodes = new HashSet<PostCodes>();
        }

        public int Id                  { get; set; }
        public byte[] RecordVersion    { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited  { get; set; }
        public bool? RecordDeleted     { get; set; }
        public int RefNo               { get; set; }
        public string Name             { get; set; }
        public string Remarks          { get; set; }

        public ICollection<PostCodes> PostCodes { get; set; }
    }
}
