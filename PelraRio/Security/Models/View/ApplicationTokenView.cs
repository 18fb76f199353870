/*
 * Response shape for an ApplicationToken, exposing its location as a full LocationView along with
 * its department and entity fields.
 */
using PelraRio.Classes.Security.Session;

namespace PelraRio.Security.Models.View
{
    public class ApplicationTokenView
    {
        public ApplicationTokenView(ApplicationToken token) : this()
        {
            // With a null token every property keeps its default; otherwise IW8Location is always
            // a LocationView object, even when the token has no location.
            if (token == null) return;

            IW8Location = new LocationView(token.IW8Location);
            DepartmentId = token.DepartmentID;
            Entity = token.Entity;
            EntityId = token.EntityId;
        }
        public ApplicationTokenView() { }
        public LocationView IW8Location { get; set; }
        public int? DepartmentId { get; set; }
        public ApplicationTokenEntity? Entity { get; set; }
        public int? EntityId { get; set; }
    }
}
