/*
 * Adds the card token to the slim card view, for callers that need the token.
 */
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Common.BOExtensions.ViewModels;

public class CardOnFileView : CardOnFileSlimView
{
    public CardOnFileView()
    {

    }

    public CardOnFileView(ClientContactsCreditCards card) : base(card)
    {
        // The base constructor has already stopped on a null card, so this guard leaves Token null
        // as well.
        if (card is null)
        {
            return;
        }

        Token = card.FullsteamToken;
    }

    public string? Token { get; set; }
}
