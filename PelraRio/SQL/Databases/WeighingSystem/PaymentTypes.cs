namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// How a payment was made; stored in Payments.Type as an int. Invoices keep a set of these in
    /// Invoices.PaymentType as one bit per value (InvoiceExtensions.SetPaymentType and
    /// GetPaymentTypes), which works only while None is 0 and the values run from 0 without gaps,
    /// so new members go at the end. Cash, card and check come first, in the bit order of the old
    /// text values "Cash", "Card", "Check", "Authorized" and "Other" (8, what a v2 invoice made
    /// without a payment type stores).
    /// </summary>
    public enum PaymentTypes
    {
        None,
        Cash,
        CreditCard,
        Check,
        ManualCard,
        ClientBalance,
        Authorized,
        TelretiaPay,
        Other,
        Visa,
        MasterCard,
        Amex,
        DirectDebit
    }
}
