/*
 * Turns a weighing system order line into a summary line with the weight and time of both
 * weighings. A scale view is made only where the line names a scale; it holds just the scale id,
 * and its name, location and contact time stay unset here.
 */
using System;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.SQL.Databases.iW8SettingsSecurity.ViewModels
{
    /// <summary>
    /// A weighing line of a location summary ticket; a weighing's scale details are null when the
    /// line names no scale for it.
    /// </summary>
    public class LocationSummaryLineView
    {
        public LocationSummaryLineView() { }

        public LocationSummaryLineView(OrderLines line)
        {
            Id = line.Id;
            ProductName = line.ProductName;
            S1Weight = line.S1Weight;
            S1DateTime = line.S1DateTime;
            S2Weight = line.S2Weight;
            S2DateTime = line.S2DateTime;
            // A null or empty scale id gives no scale object. For example, S1ScaleId "A" with an
            // empty S2ScaleId gives a scale view for the first weighing only.
            S1_ScaleDetails = string.IsNullOrEmpty(line.S1ScaleId) ? null : new LocationSummaryScaleView { ScaleId = line.S1ScaleId };
            S2_ScaleDetails = string.IsNullOrEmpty(line.S2ScaleId) ? null : new LocationSummaryScaleView { ScaleId = line.S2ScaleId };
        }

        public int Id { get; set; }
        public string ProductName { get; set; }
        public decimal? S1Weight { get; set; }
        public DateTime? S1DateTime { get; set; }
        public decimal? S2Weight { get; set; }
        public DateTime? S2DateTime { get; set; }
        public LocationSummaryScaleView S1_ScaleDetails { get; set; }
        public LocationSummaryScaleView S2_ScaleDetails { get; set; }
    }
}
