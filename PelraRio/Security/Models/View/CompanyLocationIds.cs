/*
 * Groups slim location views under one company id and name, as listed in AccountView.
 */
using System.Collections.Generic;

namespace PelraRio.Security.Models.View
{
    public class CompanyLocationIds
    {
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public List<LocationSlimViewModel> Locations { get; set; }
    }
}
