using PelraRio.Common.BOExtensions.ViewModels;

namespace PelraRio.APIModels.Response
{
    /// <summary>
    /// The v2 form of an invoicing group: the group's address as two lines, the name of the
    /// group's parent (a project's client, a PO's project, an external order's client) and the
    /// tickets in their v2 ticket form.
    /// </summary>
    public class W8InvoiceOrderGroupView : InvoiceOrderGroupView
    {
        public string GroupObjectAddress1 { get; set; }
        public string GroupObjectAddress2 { get; set; }
        public string GroupChildObjectName { get; set; }
        public new List<ScaleTicketViewV2> Tickets { get; set; }
    }
}
