using System;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// The scale a weighing was made on, named from the settings database's IW8Scales.
    /// </summary>
    public class LocationSummaryScaleView
    {
        public string ScaleId { get; set; }
        public string ScaleName { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public DateTime? LastContact { get; set; }
    }
}
