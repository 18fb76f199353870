/*
 * Lists and soft-deletes the media records tied to one order in a yard's weighing database. Both
 * actions follow the same order of steps. They authorize the request for the yard, open that
 * yard's weighing context through DBAccess, load the order, and check object-level permission
 * before touching media. Media belongs to an order when its relate type is "WEIGHING", in any
 * letter case, and its relate id equals the order id as text. GET can include soft-deleted rows
 * and pages in memory, while DELETE flags a single matching row as deleted and leaves it in the
 * table.
 */
#nullable disable
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v1
{
    /// <summary> 
    /// API for Scaleit Ticket Media - Serves ticket media for Scaleit client
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Route("api/Scaleit/v1/Tickets/{yardId}/{orderId}/Media")]
    public class ScaleitTicketsMediaController : ControllerBase
    {

        /// <summary>
        /// Built in the constructor over the same settings context; the result of its Authorize
        /// call answers the object and table permission checks used by both actions.
        /// </summary>
        private readonly TelretiaAuthorization _authSvc;
        private readonly iW8SettingsSecurityContext _ixdero;

        /// <summary>
        /// Common ScaleIt Ticket Media Controller
        /// 
        /// This controller provides access to Ticket media for clients outside the signlar agent network
        /// </summary>
        public ScaleitTicketsMediaController(iW8SettingsSecurityContext ixdero)
        {
            _ixdero = ixdero;
            _authSvc = new TelretiaAuthorization(ixdero);

        }


        /// <summary>
        /// Returns ticket media records from Signlar for the specified order
        /// </summary>
        [HttpGet]
        [ProducesResponseType(typeof(SearchResultsView<SQL.Databases.WeighingSystem.Media>), 200)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        public async Task<IActionResult> GetTicketMedia([FromRoute] int yardId, [FromRoute] int orderId, [FromQuery] bool showDeleted = false, [FromQuery] int? page = null, [FromQuery] int? pageSize = null)
        {


            // Table-level read on Orders for this yard is checked before any weighing database
            // work, and the returned result carries the finer checks below.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(SQL.Databases.WeighingSystem.Orders), AuthTablePermissions.Read);

            var location = _ixdero.IW8Locations.Where(opt => opt.Id == yardId).FirstOrDefault();
            List<SQL.Databases.WeighingSystem.Media> response = null;

            // DBAccess selects the weighing database for the given yard; the context is disposed
            // at the end of the block, so all querying must finish inside it.
            using (SQL.Databases.WeighingSystem.WeighingSystemContext signlarContext = new DBAccess().GetContext(yardId))
            {

                // A missing order stops the request with EntityNotFoundException before any media
                // is read.
                var order = signlarContext.Orders.Where(opt => opt.Id == orderId).FirstOrDefault();
                if (order == null)
                {
                    throw new EntityNotFoundException($"Order Id {orderId} does not exist");
                }

                // Beyond the table check, the caller needs read permission on this specific order.
                var hasPermission = authResult.HasObjectPermission(order, AuthTablePermissions.Read, yardId);
                if (!hasPermission)
                {
                    throw new InsufficientPermissionsException("User does not have read permissions for this order");
                }

                // Deleted media is shown only to callers holding Delete on the Media table for
                // this yard; when showDeleted is false this check is skipped.
                if (showDeleted && !authResult.HasTablePermission(nameof(SQL.Databases.WeighingSystem.Media), AuthTablePermissions.Delete, yardId))
                {
                    throw new InsufficientPermissionsException("Only users with Manage Images permissions can request deleted media");
                }

                // RelateId is compared as a string, so order 42 matches "42" but not "042";
                // ToUpper lets "weighing" and "Weighing" both match.
                var queryableMedia = signlarContext.Media.Where(opt => opt.RelateType.ToUpper() == "WEIGHING" && opt.RelateId == orderId.ToString());

                if (!showDeleted)
                {
                    // Keeps every row whose RecordDeleted is not true.
                    queryableMedia = queryableMedia.Where(opt => opt.RecordDeleted != true);
                }

                // The full match set is loaded here, so the paging below runs on this in-memory
                // list, not in SQL.
                response = queryableMedia.ToList();
            }

            //apply the pagination if page & pagesize has been provided
            if (page.HasValue && pageSize.HasValue)
            {
                //set page if they provided a page number below 1
                if (page.Value < 1)
                {
                    // A page below 1 is clamped to 1, so page 0 or -3 returns the first page.
                    page = 1;
                }


                // TotalResults is counted before paging, so it reports every match, not just this
                // page.
                var results = new SearchResultsView<SQL.Databases.WeighingSystem.Media>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = page.Value,
                        PageSize = pageSize.Value,
                        TotalResults = response.Count(),
                    }
                };

                //filter the results and apply pagination
                response = response.Skip((page.Value - 1) * pageSize.Value)
                    .Take(pageSize.Value)
                    .ToList();

                // Example: 23 matches, page 3, pageSize 10 skips 20 and takes 3, giving
                // RecordsReturned 3 and TotalResults 23.
                results.MetaData.RecordsReturned = response.Count();
                results.Results = response.ToArray();
                // With both paging values the body is the metadata wrapper; if either is missing,
                // a bare list is returned instead, so the response shape depends on the query.
                return Ok(results);

            }


            //if we made it this far then return unpaginated results
            return Ok(response);

        }

        [HttpDelete("{fileName}")]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [ProducesResponseType(typeof(ErrorResultView), 404)]
        [ProducesResponseType(typeof(SQL.Databases.WeighingSystem.Media), 200)]
        public async Task<IActionResult> DeleteTicketMedia([FromRoute] int yardId, [FromRoute] int orderId, [FromRoute] string fileName, [FromQuery] bool deleteFile = false)
        {


            // Same yard-level authorization as the GET; write access to the order is checked once
            // it is loaded.
            var authResult = _authSvc.Authorize(Request, yardId, typeof(SQL.Databases.WeighingSystem.Orders), AuthTablePermissions.Read);

            var location = _ixdero.IW8Locations.Where(opt => opt.Id == yardId).FirstOrDefault();
            SQL.Databases.WeighingSystem.Media response = null;

            using (SQL.Databases.WeighingSystem.WeighingSystemContext signlarContext = new DBAccess().GetContext(yardId))
            {

                var order = signlarContext.Orders.Where(opt => opt.Id == orderId).FirstOrDefault();
                if (order == null)
                {
                    throw new EntityNotFoundException($"OrderId {orderId} does not exist");
                }

                //check if the user has access to order
                var hasPermission = authResult.HasObjectPermission(order, AuthTablePermissions.Write, yardId);
                // Deleting media requires write permission on this specific order.
                if (!hasPermission)
                {
                    throw new InsufficientPermissionsException("User does not have write permissions to this order");
                }

                // The file name is matched as a case-insensitive substring of any of Media1 to
                // Media4, so "img1.jpg" matches "ORDER_IMG1.JPG". Only the first undeleted match
                // is taken, so repeating the delete finds nothing.
                response = signlarContext.Media.Where(opt => opt.RelateType.ToUpper() == "WEIGHING" && opt.RelateId == orderId.ToString()
                        && (opt.Media1.ToUpper().Contains(fileName.ToUpper())
                        || opt.Media2.ToUpper().Contains(fileName.ToUpper())
                        || opt.Media3.ToUpper().Contains(fileName.ToUpper())
                        || opt.Media4.ToUpper().Contains(fileName.ToUpper()))
                        && opt.RecordDeleted != true
                        ).FirstOrDefault();
                if (response == null)
                {
                    throw new EntityNotFoundException("Media Entry with parameters provided does not exst or has already been deleted");
                }

                // Soft delete: the row stays and is only flagged, so a GET with showDeleted can
                // still return it.
                response.RecordDeleted = true;
                try
                {
                    signlarContext.SaveChanges();

                }
                catch (Exception e)
                {

                    // A failed save becomes a 500 whose ErrorResultView carries the exception.
                    return StatusCode(500, new ErrorResultView("Internal Error", "Exception thrown while attempting to write changes to database",
                        e)
                        );
                }
            }
            // Success returns 204 with no body.
            return NoContent();

        }
    }
}
