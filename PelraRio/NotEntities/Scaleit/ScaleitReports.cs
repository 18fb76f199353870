using System;

namespace PelraRio.NotEntities.Scaleit
{
    /// <summary>
    /// A ticket not yet finished: a vehicle on site.
    /// </summary>
    public class OnSiteReport
    {
        public int Id { get; set; }
        public int? DepRunningNo { get; set; }
        public string VehicleRegNo { get; set; }
        public string VehicleDriver { get; set; }
        public string ClientName { get; set; }
        public string HaulierName { get; set; }
        public string ProjectName { get; set; }
        public DateTime S1DateTime { get; set; }
    }

    /// <summary>
    /// One line of a ticket in the Orders report (the action builds its rows itself).
    /// </summary>
    public class OrdersReport
    {
    }

    /// <summary>
    /// One ticket line, as the site reports below list it.
    /// </summary>
    public class TicketLineReport
    {
        public int Id { get; set; }
        public int? DepRunningNo { get; set; }
        public string VehicleRegNo { get; set; }
        public string ClientName { get; set; }
        public string SupplierName { get; set; }
        public string ProductName { get; set; }
        public DateTime? FinishedDateTime { get; set; }
        public decimal? S1Weight { get; set; }
        public bool? ManualS1 { get; set; }
        public decimal? S2Weight { get; set; }
        public bool? ManualS2 { get; set; }
        public decimal NetWeight { get; set; }
    }

    /// <summary>
    /// One line of a finished ticket weighed in (Orders.Direction set).
    /// </summary>
    public class IncomingSiteApproved : TicketLineReport
    {
    }

    /// <summary>
    /// One line of a finished ticket weighed out (Orders.Direction not set).
    /// </summary>
    public class OutgoingSiteApproved : TicketLineReport
    {
    }

    /// <summary>
    /// One ticket line with a weight keyed in by hand (ManualS1 or ManualS2).
    /// </summary>
    public class ManualWeightReport : TicketLineReport
    {
    }

    /// <summary>
    /// One ticket line the weighing system marked as a duplicate (DuplicateBarCode).
    /// </summary>
    public class DuplicationWeighingReport : TicketLineReport
    {
    }
}
