using PelraRio.APIModels.Response.General;
using System.Collections.Generic;

namespace PelraRio.Common.BOExtensions.ViewModels;

/// <summary>
/// One invoicing group per client, gathering arrived sales tickets that are not yet on any invoice.
/// </summary>
public class InvoiceOrderGroupView
{
    /// <summary>
    /// Client that this group belongs to
    /// </summary>
    public int? GroupObjectId { get; set; }

    /// <summary>
    /// Client RefnNo that this group belongs to
    /// </summary>
    public int? GroupObjectRefNo { get; set; }

    /// <summary>
    /// Client Name that this group belongs to
    /// </summary>
    public string GroupObjectName { get; set; }

    /// <summary>
    /// Client Name that this group belongs to
    /// </summary>
    public string GroupObjectSubName { get; set; }

    /// <summary>
    /// Client address from that this group belongs to
    /// </summary>
    public StreetAddressView ObjectAddress { get; set; }

    /// <summary>
    /// Number of arrived sales tickets in this group that dont belong to any invoice
    /// </summary>
    public int NumberOfTickets { get; set; }
    /// <summary>
    /// Total sales price of arrived sales tickets that dont belong to any invoice
    /// </summary>
    public decimal TicketTotalPrice { get; set; }
    /// <summary>
    /// List of all arrived sales tickets that dont belong to any invoice
    /// </summary>
    public List<OrderSlimView> Tickets { get; set; }
}
