/*
 * Flattens an API token row into a response shape: it copies the audit times, name, expiry and
 * token value, and turns the token's company and linked locations into slim views.
 */
using PelraRio.Security.Models.View;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Security.Models.View
{
    public class APITokenView
    {
        public APITokenView() { }
        public APITokenView(IW8APIToken token)
        {
            // A null token leaves every property at its default instead of throwing.
            if (token == null) return;
            RecordCreated = token.RecordCreated;
            RecordEdited = token.RecordEdited;
            LastContact = token.LastContact;
            Name = token.Name;
            Expires = token.Expires;
            Token = token.Token;

            // The company view is built only when the token has a company loaded; otherwise
            // Company stays null.
            if (token.Company != null)
            {
                Company = new IW8CompanySlimView(token.Company, true);
            }

            if (token.Locations != null)
            {
                // Each token-location link maps to a slim view of its Location. Locations stays
                // null when the token has no collection, and becomes an empty list for an empty
                // one.
                Locations = token.Locations.Select(tokenLocation =>
                {
                    return new LocationSlimViewModel(tokenLocation.Location);
                }).ToList();
            }
        }


        public DateTime RecordCreated { get; set; }
        public DateTime RecordEdited { get; set; }
        public DateTime LastContact { get; set; }
        public DateTime? Expires { get; set; }
        public IW8CompanySlimView Company { get; set; }
        public string Name { get; set; }
        public Guid Token { get; set; }
        public List<LocationSlimViewModel>? Locations { get; set; }
    }
}
