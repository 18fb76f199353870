/*
 * Carries script text with its RecordEdited time and optional IW8 company, location and user ids.
 */
namespace PelraRio.APIModels.Request
{
    public class ModifyScriptRequest
    {
        public int? IW8CompanyId { get; set; }
        
        public int? IW8LocationId { get; set; }

        public int? IW8UserId { get; set; }

        public DateTime? RecordEdited { get; set; }

        public string Script { get; set; }
    }
}
