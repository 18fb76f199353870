/*
 * Copies the four address fields of a client or a project into one shape, so both kinds of record
 * give the same response; a null record leaves every field null.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response.General
{
    /// <summary>
    /// The street address of a client or project.
    /// </summary>
    public class StreetAddressView
    {
        public StreetAddressView() { }

        public StreetAddressView(Clients client)
        {
            // A null client returns at once, so the view stays empty instead of throwing; the
            // project constructor below does the same.
            if (client == null) return;
            Address1 = client.Address1;
            Address2 = client.Address2;
            PostCodeId = client.PostCodeId;
            State = client.State;
        }

        public StreetAddressView(Projects project)
        {
            if (project == null) return;
            Address1 = project.Address1;
            Address2 = project.Address2;
            PostCodeId = project.PostCodeId;
            State = project.State;
        }

        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public int? PostCodeId { get; set; }
        public string State { get; set; }
    }
}
