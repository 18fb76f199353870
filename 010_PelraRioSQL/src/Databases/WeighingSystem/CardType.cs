namespace PelraRio.SQL.Databases.WeighingSystem
{
    /// <summary>
    /// The kind of a card on file, stored as an int in ClientContactsCreditCards.TypeOfCard. The
    /// names of the stored numbers are not known here, so a card's TypeOfCardText stays null.
    /// </summary>
    public enum CardType
    {
    }
}
