/*
 * Response shape for an account: identifiers, email, a mobile delivery flag, audit times, the
 * companies it can reach with their locations, and its external keys.
 */
using PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels;
using System;
using System.Collections.Generic;

namespace PelraRio.Security.Models.View
{
    public class AccountView
    {
        public int Id {get;set;}
        public int? RefNo { get; set; }
        public int? CompanyId { get; set; }
        public string Email { get; set; }
        public bool MobileDeliveryEnabled { get; set; }
        public DateTime? RecordCreated { get; set; }
        public DateTime? RecordEdited { get; set; }
        /// <summary>
        /// Each entry groups slim location views under one company.
        /// </summary>
        public List<CompanyLocationIds> Companies { get; set; }
        public List<IW8ExternalKeyView> ExternalKeys { get; set; }
    }
}
