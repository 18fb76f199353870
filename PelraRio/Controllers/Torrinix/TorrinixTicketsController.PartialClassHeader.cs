using Microsoft.AspNetCore.Mvc;

namespace PelraRio.Controllers.Torrinix
{
    [Route("api/torrinix/v1/tickets")]
    [FormatFilterAttribute]
    [ApiExplorerSettings(IgnoreApi = true)]
    public partial class TorrinixTicketsController : Controller
    {
    }
}
