using Microsoft.AspNetCore.Mvc;

namespace PelraRio.Controllers.Torrinix
{
    /// <summary>
    /// FormatFilter lets an optional {format} route value or query pick the response formatter.
    /// </summary>
    [FormatFilter]
    [Route("api/torrinix/v1/tickets")]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class TorrinixTicketsController : Controller
    {
    }
}
