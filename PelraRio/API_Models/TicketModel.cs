namespace PelraRio.API_Models
{
    /// <summary>
    /// A ticket as the Torrinix tickets API returns it (POST api/torrinix/v1/tickets); it only names
    /// the response type, the action returns its own projection.
    /// </summary>
    public class TicketModel
    {
    }
}
