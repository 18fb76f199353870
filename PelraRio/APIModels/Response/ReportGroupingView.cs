using System.Collections.Generic;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// One group of a v2 report summary: the grouping it belongs to (ObjectType), the grouped
    /// object, its ticket count and totals, the next grouping level and, at the last level, its
    /// tickets.
    /// </summary>
    public class ReportGroupingView
    {
        public string ObjectType { get; set; }
        public int? ObjectId { get; set; }
        public string ObjectName { get; set; }
        public int TicketCount { get; set; }
        public decimal TotalWeight { get; set; }
        public decimal TotalPrice { get; set; }
        public decimal TotalPriceWithTax { get; set; }
        public decimal? TotalStateFeePrice { get; set; }
        public decimal? AvgTicketPrice { get; set; }
        public decimal AvgWeightPrice { get; set; }
        public List<ReportGroupingView> SubGroupSummary { get; set; }
        public List<object> Tickets { get; set; }
    }
}
