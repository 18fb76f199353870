namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// Brand of a card on file, stored in ClientContactsCreditCards.TypeOfCard as an int. The brands
    /// are those PaymentTypes names; the card processor may store other numbers, which have no name here.
    /// </summary>
    public enum CardType
    {
        Visa,
        MasterCard,
        Amex
    }
}
