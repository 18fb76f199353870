/*
 * Copies a location row into a response shape: identity, audit fields, reference number, name,
 * company, media path, address, unmanned flag and type. A null location yields an all-default
 * view, including a null Company.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using System;

namespace PelraRio.Security.Models.View
{
    public class LocationView
    {
        public LocationView() { }
        public LocationView(IW8Locations l) 
        {
            if (l == null) return;
            Id = l.Id;
            RecordCreated = l.RecordCreated;
            // A location with no edit time gets DateTime.MinValue, so after this constructor
            // RecordEdited is not null for any non-null location.
            RecordEdited = l.RecordEdited ?? DateTime.MinValue;
            RecordDeleted = l.RecordDeleted;
            RefNo = l.RefNo;
            Name = l.Name;
            // The company view is created here whether or not l.Company is loaded.
            Company = new IW8CompanySlimView(l.Company, false);
            // When the slim company view reports id 0, the location's own CompanyId is copied in;
            // for example, a view with Id 0 on a location whose CompanyId is 7 ends with
            // Company.Id 7.
            if (Company.Id == 0)
            {
                Company.Id = l.CompanyId;
            }
            Guid = l.Guid;
            // MediaPath takes the location's Cdnurl, the same mapping LocationSlimViewModel uses.
            MediaPath = l.Cdnurl;
            Address1 = l.Address1;
            Address2 = l.Address2;
            City = l.City;
            State = l.State;
            Postcode = l.Postcode;
            EnableUnmanned = l.EnableUnmanned;
            iW8Type = l.iW8Type;
        }

        public int Id { get; set; }
        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public bool RecordDeleted { get; set; }
        public int RefNo { get; set; }
        public string Name { get; set; }
        public IW8CompanySlimView Company { get; set; }
        public string Guid { get; set; }
        public string MediaPath { get; set; }
        public string Address1 { get; set; }
        public string Address2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Postcode { get; set; }
        public bool? EnableUnmanned { get; set; }
        public iW8Type iW8Type { get; set; }
    }
}
