/*
 * Handles an HTTP GET that returns one yard's product types as a JSON list of view models. The
 * route's yard id picks both the authorization scope and the weighing-system database to open. The
 * product-type query is narrowed by the optional deleted flag and search text, then passed through
 * the authorization result's filter. Finally it is read into memory and each row is mapped to a
 * ProductTypeView.
 */
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using PelraRio.APIModels.Response;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelraRio.Controllers.Telretia
{
    [FormatFilter]
    [Route("api/telretia/v1/producttypes/")]
    [ApiExplorerSettings(GroupName = "TelretiaV1")]
    [Produces("application/json")]
    public class TelretiaProductTypesController : Controller
    {

        private readonly TelretiaAuthorization _authSvc;

        public TelretiaProductTypesController(iW8SettingsSecurityContext ctx)
        {
            this._authSvc = new TelretiaAuthorization(ctx, null);
        }

        [HttpGet("{yardid}", Name = "GetProductTypes")]
        [ProducesResponseType(typeof(List<ProductTypeView>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(typeof(ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorResultView), 403)]
        public IActionResult GetProductTypes([FromRoute]int yardid, [FromQuery]bool showDeleted = true, [FromQuery] string search = null)
        {
            // Authorize runs before model validation, and its result supplies the FilterQuery that
            // restricts the rows further down.
            var authResult = this._authSvc.Authorize(this.Request, yardid, typeof(ProductTypes), AuthTablePermissions.Read);

            if (!this.ModelState.IsValid)
            {
                return BadRequest(this.ModelState);
            }

            using (WeighingSystemContext ctx = new DBAccess().GetContext(yardid))
            {
                IQueryable<ProductTypes> qry = ctx.ProductTypes;
                
                // A row is dropped only when RecordDeleted is exactly true, so any other value
                // counts as not deleted.
                if (!showDeleted)
                    qry = qry
                        .Where(prodType => prodType.RecordDeleted != true);

                if (!string.IsNullOrEmpty(search))
                {
                    search = search.ToUpper();
                    // Search runs in memory. AsEnumerable loads the rows selected so far, and
                    // AsQueryable re-wraps them so FilterQuery can still take an IQueryable. Name
                    // and Remarks are matched case-insensitively by upper-casing both sides. RefNo
                    // is matched on its text, so a search of "12" matches RefNo 3120.
                    qry = qry.AsEnumerable()
                        .Where(prodType => prodType.Name.ToUpper().Contains(search) 
                            || prodType.RefNo.ToString().Contains(search)
                            || prodType.Remarks?.ToUpper().Contains(search) == true)
                        .AsQueryable();
                }

                // ToList runs the filtered query while the context is still open, before the using
                // block disposes it.
                List<ProductTypes> ProductDB = authResult.FilterQuery(qry, yardid).ToList();

                List<ProductTypeView> productTypeVM = new List<ProductTypeView>();

                ProductDB.ForEach(p =>
                {
                    productTypeVM.Add(new ProductTypeView(p));
                });

                return Ok(productTypeVM);
            }
        }


    }
}
