using PelraRio.SQL.Databases.iW8SettingsSecurity;

namespace PelraRio.Classes.Security.Session
{
    /// <summary>
    /// Per-session context for an authenticated request. ApplicationTokenView copies only
    /// IW8Location, DepartmentID, Entity and EntityId from it, so the company id, ref no and
    /// license are not exposed through that view.
    /// </summary>
    public class ApplicationToken
    {
        /// <summary>
        /// The company id for the current session - only provided if an ixdero_company user authed 
        /// </summary>
        public int IW8CompanyId { get; set; }
        /// <summary>
        /// The EDM location for the current session - only provided if an ixdeRo_location user authed 
        /// </summary>
        public int? IW8LocationId { get; set; }
        /// <summary>
        /// The ref no for the current EDM location
        /// </summary>
        public int? IW8LocationRefNo { get; set; }
        /// <summary>
        /// The license details associated with the EDM Location
        /// </summary>
        public string License { get; set; }
        /// <summary>
        /// The department id of the current login - will be unset for login sessions belonging to a location account or company account 
        /// </summary>
        public int? DepartmentID { get; set; }
        /// <summary>
        /// The current EDM Location
        /// </summary>
        public IW8Locations IW8Location { get; set; }
        public ApplicationTokenEntity? Entity { get; set; }
        public int? EntityId { get; set; }
    }
}
