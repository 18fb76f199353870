/*
 * Serves a yard's tare-by-hauler report over GET. The yard is authorized first, and both date
 * strings must be non-empty. The yard id then picks the database that is handed to a proxy, which
 * builds the report. A null report gives 204 and any other result gives 200, while an ApiException
 * raised in these steps becomes a response carrying its own status code and message.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.API_Models;
using PelraRio.Common;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Helpers;
using PelraRio.JsonPatch;
using PelraRio.SQL.Databases.BillyBatch;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Functions;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Services;
using PelraRio.Validators;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.AspNetCore.JsonPatch;
using PelraRio.API_Models.Scaleit;
using PelraRio.SQL;
using PelraRio.Common.BOExtensions;
using SendGridBo = PelraRio.Common.SendGridBO;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/scaleit/v1/reports")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public partial class ScaleitReportsController : Controller
    {

        }

    public  partial class ScaleitReportsController
    {
        /// <summary>
        /// Returns results for the TareByHauler Report 
        /// </summary>
        /// <returns>yardtareinreport</returns>
        [HttpGet("TareByHauler/{yardId}", Name = "GetTareByHaulerReport")]
        [ProducesResponseType(200, Type = typeof(List<Yardtareinreport>))]
        [ProducesResponseType(401, Type = typeof(ErrorResultView))]
        [ProducesResponseType(403, Type = typeof(ErrorResultView))]
        [ProducesResponseType(404, Type = typeof(ErrorResultView))] //For security reasons hide if the requested resource doesnt exist or the user is not authorised to view it.
        public async Task<IActionResult> GetReportTareByHaulerByYard([FromRoute] int yardId,
            [FromQuery] string startDate, [FromQuery] string endDate)
        {
            try
            {
                // _authSvc is the field set in the controller constructor, and this check runs
                // before the date checks and any database access.
                _authSvc.Authorize(Request, yardId);

                // Only null or empty is rejected, and the dates stay strings that are neither
                // parsed nor ordered here.
                if (string.IsNullOrEmpty(startDate))
                throw new BadRequestException("Start Date is requiered");
                if (string.IsNullOrEmpty(endDate))
                    throw new BadRequestException("End Date is requiered");

                // The format pads the id to at least three digits, so yardId 7 gives "007" and
                // 1234 stays "1234".
                var yardDb = new DBAccess().Omic($"{yardId:000}");
                var restService = new RestResourceProxy();
                var report = restService.GetTareByHaulerReport(startDate, endDate, yardDb);

                // Only null is checked, so any other result, even an empty collection, goes out as
                // 200.
                if (report == null)
                    return this.NoContent();

                return this.Ok(report);
            }
            catch (ApiException e)
            {
                // Exceptions other than ApiException are not caught here.
                return this.StatusCode(e.StatusCode, new ErrorResultView()
                {
                    StatusCode = e.StatusCode,
                    Message = e.Message,
                    Error = e.Error
                });
            }
        }
    }
}
