/*
 * Maps a Users entity to a response carrying identity, profile, settings strings, email and
 * several permission flags. The profile's name is added only when the Profile navigation is
 * loaded. The flag properties from UserRecalculatePrices through SimpleTabletMode are declared but
 * not assigned by the constructor, so they stay null unless a caller sets them. A null user leaves
 * every property at its default.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.APIModels.Response
{
    public class UserView
    {
        public UserView() { }
        /// <summary>
        /// Each flag is a nullable bool assigned as it is, so a null on the entity stays null
        /// rather than becoming false.
        /// </summary>
        public UserView(Users user)
        {
            if (user is null)
            {
                return;
            }
            this.Id = user.Id;
            this.RecordCreated = user.RecordCreated;
            this.RecordDeleted = user.RecordDeleted;
            this.RecordEdited = user.RecordEdited;
            this.AllowManualPriceAdjustments = user.AllowManualPriceAdjustments; ;
            this.Name = user.Name;
            this.ProfileId = user.ProfileId;
            // Profile?.Name yields null when the Profile navigation was not loaded; ProfileId is
            // still assigned from the entity's key.
            this.ProfileName = user.Profile?.Name;
            this.DefaultDepartmentId = user.DefaultDepartmentId;
            this.WelcomeMsg = user.WelcomeMsg;
            this.Remarks = user.Remarks;
            // Signature, Uisettings and WebPreferences strings are passed through without parsing
            // or validation.
            this.Signature = user.Signature;
            this.Uisettings = user.Uisettings;
            this.WebPreferences = user.WebPreferences; ;
            this.LastWebLogin = user.LastWebLogin;
            this.Email = user.Email;
            this.AllowUserToFinishTickets = user.AllowUserToFinishTickets;
            this.AllowUserToReprintChecks = user.AllowUserToReprintChecks;
            this.AllowUserToViewFinishedTickets = user.AllowUserToViewFinishedTickets;
            this.AllowManualPriceAdjustments = user.AllowManualPriceAdjustments;
            this.AllowManualWeightEntry = user.AllowManualWeightEntry;
            this.SendPriceChangeNotification = user.SendPriceChangeNotification;
        }
        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public bool? RecordDeleted { get; set; }
        public bool? AllowManualWeightEntry { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// ProfileId is a non-nullable int, so a view built from null or through the parameterless
        /// constructor reports 0.
        /// </summary>
        public int ProfileId { get; set; }
        public string? ProfileName { get; set; }
        public int? DefaultDepartmentId { get; set; }
        public string? WelcomeMsg { get; set; }
        public string? Remarks { get; set; }
        public string? Signature { get; set; }
        public string? Uisettings { get; set; }
        public string? WebPreferences { get; set; }
        /// <summary>
        /// LastWebLogin is assigned from the entity unchanged; this view does not record or update
        /// logins.
        /// </summary>
        public DateTime? LastWebLogin { get; set; }
        public string? Email { get; set; }
        public bool? AllowUserToFinishTickets { get; set; }
        public bool? AllowUserToReprintChecks { get; set; }
        public bool? AllowUserToViewFinishedTickets { get; set; }
        public bool? AllowManualPriceAdjustments { get; set; }
        public bool? SendPriceChangeNotification { get; set; }
        public bool? UserRecalculatePrices { get; set; }
        public bool? SaveUI { get; set; }
        public bool? UserTransportFix { get; set; }
        public bool? UserCalculateAsphaltPrices { get; set; }
        public bool? UserShowExportButton { get; set; }
        public bool? UserExportFromDate { get; set; }
        public bool? HidePrices { get; set; }
        public bool? UserPriceListAdjust { get; set; }
        public bool? PrintStatus { get; set; }
        public bool? UserAllowMerge { get; set; }
        public bool? AllowCTCIDPrinting { get; set; }
        public bool? SimpleTabletMode { get; set; }
    }
}
