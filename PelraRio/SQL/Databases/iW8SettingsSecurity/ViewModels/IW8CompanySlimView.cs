/*
 * A light view of a company for output. The logo is copied only when the caller asks for it, and a
 * null company leaves every property at its default.
 */
using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    public class IW8CompanySlimView
    {
        public IW8CompanySlimView() { }

        /// <summary>
        /// Null-tolerant: a location or token whose company isn't loaded gives an empty view.
        /// </summary>
        public IW8CompanySlimView(IW8Companies company, bool includeLogo)
        {
            if (company == null) return;
            Id = company.Id;
            Name = company.Name;
            RecordDeleted = company.RecordDeleted;
            APIAccess = company.APIAccess;
            // Without includeLogo the view carries no logo, even when the company has one.
            LogoImage = includeLogo ? company.LogoImage : null;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public bool RecordDeleted { get; set; }
        public bool APIAccess { get; set; }
        public string LogoImage { get; set; }
    }
}
