using System.Collections.Generic;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// Ticket statistics of one location; Tickets is filled only when ticket details are asked for.
    /// </summary>
    public class IW8LocationSummaryView
    {
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public string LocationMediaPath { get; set; }
        public int TotalTicketCount { get; set; }
        public int TotalVehiclesWeighed { get; set; }
        public string TotalWeighingTimeElapsed { get; set; }
        public List<LocationSummaryTicketView> Tickets { get; set; }
    }
}
