/*
 * Turns a stored credit-card row into a view with its id, expiry month and year, last four digits
 * and card type, and no token.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels;

public class CardOnFileSlimView
{
    public CardOnFileSlimView()
    {

    }

    public CardOnFileSlimView(ClientContactsCreditCards card)
    {
        // A null card leaves every property at its default, the same as the parameterless
        // constructor.
        if (card is null)
        {
            return;
        }

        Id = card.Id;
        ExpirationMonth = card.ExpirationMonth;
        ExpirationYear = card.ExpirationYear;
        LastFour = card.LastFourDigits;
        TypeOfCard = (CardType?)card.TypeOfCard;
    }

    public int Id { get; set; }
    public string? ExpirationMonth { get; set; }
    public string? ExpirationYear { get; set; }
    public string? LastFour { get; set; }
    public CardType? TypeOfCard { get; set; }
    /// <summary>
    /// Gives the enum member's name, or null when the type is unset or the value has no named
    /// member in CardType.
    /// </summary>
    public string? TypeOfCardText => TypeOfCard != null ? Enum.GetName(typeof(CardType), TypeOfCard) : null;
}
