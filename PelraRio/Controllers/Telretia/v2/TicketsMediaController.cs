using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Caching.Memory;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL;
using Image = PelraRio.SQL.Databases.WeighingSystem.Media;
using PelraRio.Security.Authorization;
using PelraRio.Security;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.Common.Helpers;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Common.Utilities;
using Microsoft.Extensions.Hosting;
using System.Net.Http.Headers;
using PelraRio.Common.BOExtensions;
using System.Transactions;

namespace PelraRio.Controllers.Telretia.v2
{
    [Route("api/Telretia/v2/{yardId}/Tickets/{ticketId}/Media")]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces("application/json")]
    [ApiController]
    public class TicketsMediaController : ControllerBase
    {
        private readonly TelretiaAuthorization _authSvc;
        private readonly PelraRio.SQL.Databases.iW8SettingsSecurity.iW8SettingsSecurityContext _ixdero;
        public TicketsMediaController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero, null);
        }    

        private bool IsFileSafe(IFormFile file)
        {
            string fileExt = file.FileName.ToLower().Split('.').Last();
            // Add any potenially malicious file extensions here
            string[] checkExt = { "php", "htm", "html", "asp", "dll", "html", "shtml", "dhtml", "js", "exe" };

            if (checkExt.Contains<string>(fileExt))
            {
                return false;
            }

            // Use a read stream to check for malicious Byte Pattern
            using (var stream = file.OpenReadStream())
            {
                try
                {
                    byte[] buffer = new byte[2];

                    // I'm reading only the first two bytes with the expectation of reading the beginning of a file
                    stream.Read(buffer, 0, 2);

                    // In this case, I'm looking for a certain value to populate a string that I will search for below
                    string fileString = System.Text.Encoding.UTF8.GetString(buffer);

                    // This is the most obvious string I could find to compare - an exe will begin with MZ - I'm going to confirm with that
                    if (fileString == "MZ")
                        return false;
                }
                catch
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns media associated with given ticket. If no photos are found, returns an empty result set
        /// </summary>
        /// <param name="yardId">Yard Id that contains Ticket and Media</param>
        /// <param name="ticketId">Ticket Id for which media will be returned</param>
        /// <param name="showDeleted">Indicates whether method should include media marked as deleted. Only users with Manage Images permissions can request deleted photos</param>
        /// <returns type="200">Paginated object containing a list of media associated with the given ticket</returns>
        /// <response type="401">Unauthorized call</response> 
        /// <response type="403">Unauthorized call</response>
        /// <response type="404">Ticket id does not exist within the given yard id</response> 
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<Image>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public IActionResult GetTicketMedia([FromRoute]int yardId, [FromRoute]int ticketId, [FromQuery]bool showDeleted = false, [FromQuery]int page = 1, [FromQuery] int pageSize = 50)
        {
            AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(Orders),AuthTablePermissions.Read);
            IW8Locations administrativeYard = _ixdero.IW8Locations.Where(opt => opt.Id == yardId).FirstOrDefault();
            List<Image> resultsList = null;
            
            using (var db = new DBAccess().GetContext(yardId))
            {
                Orders ticket = db.Orders.Where(opt => opt.Id == ticketId).FirstOrDefault();

                if (ticket == null)
                    throw new EntityNotFoundException($"Order Id {ticketId} does not exist");

                if (!(authResult.HasObjectPermission(ticket, AuthTablePermissions.Read, yardId)))
                    throw new InsufficientPermissionsException("User does not have read permissions for this order");

                if (showDeleted && !authResult.HasTablePermission(nameof(Media), AuthTablePermissions.Delete, yardId))
                    throw new InsufficientPermissionsException("Only users with Manage Images permissions can request deleted media");

                //Get media associated with the ticket
                var queryResults = db.Media.Where(opt => opt.RelateType.ToUpper() == "WEIGHING" && opt.RelateId == ticketId.ToString());

                if (!showDeleted)
                {
                    queryResults = queryResults.Where(opt => opt.RecordDeleted != true);
                }

                resultsList = queryResults.ToList();
            }

            var returnItem = new SearchResultsView<Image>()
            {
                MetaData = new ResultsMetaView
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = resultsList.Count
                }
            };

            resultsList = resultsList.Skip((page - 1) * pageSize).Take(pageSize).ToList();
            returnItem.MetaData.RecordsReturned = resultsList.Count();
            returnItem.Results = resultsList.ToArray();

            return Ok(returnItem);
        }
    }
}
