using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// A company with its logo, and its locations where they are loaded (null otherwise).
    /// </summary>
    public class IW8CompanyView : IW8CompanySlimView
    {
        public IW8CompanyView() { }

        public IW8CompanyView(IW8Companies company) : base(company, true)
        {
            if (company == null) return;
            RecordCreated = company.RecordCreated;
            RecordEdited = company.RecordEdited;
            Locations = company.Locations?.Select(location => new IW8LocationView(location)).ToList();
        }

        public DateTime RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        public List<IW8LocationView> Locations { get; set; }
    }
}
