using Microsoft.AspNetCore.Mvc;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Linq;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/scaleit/v1/productgroups/")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitProductGroupsController : Controller
    {
        private readonly TelretiaAuthorization _authSvc;
        public ScaleitProductGroupsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        ///     Gets a list of Product Groups
        /// </summary>
        /// <returns>A list of Product Groups</returns>
        /// <response code="200">Returns the list of Product Groups</response>
        /// <response code="404">No Results found</response>
        /// <response code="401">The provided Authentication is invalid</response>
        /// <response code="403">The provided Authentication does not have permission to the requested Yard</response>
        [ProducesResponseType(200)]
        [ProducesResponseType(404)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        [HttpGet("{yardid}", Name = "GetProductGroups")]
        public IActionResult GetProductGroups([FromRoute] int yardid, [FromQuery] bool showDeleted = true, [FromQuery] string search = null)
        {
            // Authorisation runs before the model-state check, so a request with invalid input is
            // still authorised against the yard first.
            var authResult = _authSvc.Authorize(Request, yardid, true);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            // Each yard has its own database context; the using block disposes it only after
            // ToList has forced the query, so results are fully materialised before the context
            // closes.
            using (var db = new DBAccess().GetContext(yardid))
            {
                IQueryable<ProductGroups> productGroups = db.ProductGroups.AsQueryable();
                //filter to only show non deleted if user requests
                if (!showDeleted)
                    productGroups = productGroups.Where(group => group.RecordDeleted != true);
                //filter to only show groups which contain search paramater in the Name, RefNo, Id or Remarks
                if (!string.IsNullOrEmpty(search))
                {
                    //convert to upper for case insensitive
                    search = search.ToUpper();
                    // AsEnumerable pulls the remaining rows into memory so the search runs as
                    // client-side LINQ rather than being translated to SQL; everything after this
                    // point, including the permission filter, works on loaded objects.
                    productGroups = productGroups.AsEnumerable().Where(group => group.Name.ToUpper().Contains(search) ||
                        group.RefNo.ToString().Contains(search) ||
                        group.Id.ToString().Contains(search) ||
                        group.Remarks?.ToUpper().Contains(search) == true
                        ).AsQueryable();

                }
                // Permission filtering is applied last, so it narrows whatever the delete and
                // search filters left.
                var productGroupResult = authResult.FilterQuery(productGroups, yardid).ToList();

                return Ok(productGroupResult);
            }
        }
    }
}
