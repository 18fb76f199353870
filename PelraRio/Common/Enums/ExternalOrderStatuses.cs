namespace PelraRio.Common.Enums
{
    /// <summary>
    /// The states of ExternalOrders.Processed in which an external order is not invoiced: still
    /// active (nothing weighed against it yet, ExternalOrderStatus.NotProcessed), cancelled or
    /// expired. Cancelled and Expired follow the values ExternalOrderStatus names.
    /// </summary>
    public enum ExternalOrderStatuses
    {
        Active = 0,
        Cancelled = 4,
        Expired = 5,

        // The v3 invoice order search leaves out the same three states under these names.
        Initialized = Active,
        RejectedNoNotification = Cancelled,
        AwaitingConfirmation = Expired
    }
}
