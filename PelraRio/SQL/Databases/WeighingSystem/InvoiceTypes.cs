namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// How the orders of an invoice were grouped; stored in Invoices.Type as an int. The API
    /// versions name the same grouping differently, so the other names are aliases: an invoice
    /// made through one version reads back with the same number through another, and the order
    /// query (which knows Ticket, ProjectPO, Quote and Box or Contract) accepts every name its
    /// grouping uses.
    /// </summary>
    public enum InvoiceTypes
    {
        /// <summary>
        /// No grouping chosen; also the value a request gets when it leaves Type out.
        /// </summary>
        None = 0,
        UnDefined = None,
        AllOrders = None,

        /// <summary>
        /// One invoice per order (ticket).
        /// </summary>
        Ticket = 1,
        Standard = Ticket,
        Individual = Ticket,

        Client = 2,
        CLIENT = Client,

        Project = 3,

        /// <summary>
        /// One invoice per project PO number (the project's Address2).
        /// </summary>
        ProjectPO = 4,
        ProjectPONumber = ProjectPO,
        PurchaseOrderNumber = ProjectPO,

        /// <summary>
        /// One invoice per external order that is not a quote (record types other than "5").
        /// </summary>
        ExternalOrder = 5,
        Box = ExternalOrder,
        Contract = ExternalOrder,
        ExternalOrderPurchase = ExternalOrder,
        POSTPAID_ORDER = ExternalOrder,

        /// <summary>
        /// One invoice per quote or pre-order (external orders of record type "5").
        /// </summary>
        Quote = 6,
        QuotePreOrder = Quote,
        ExternalOrderSales = Quote,
        eWOW = Quote,
        PREPAID_ORDER = Quote
    }
}
