using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// The format filter lets a format route value or query parameter override the default JSON
    /// output.
    /// </summary>
    [FormatFilter]
    [Route("api/scaleit/v1/creditlimits/")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitCreditLimitsController : Controller
    {

        private readonly TelretiaAuthorization _authSvc;

        public ScaleitCreditLimitsController(iW8SettingsSecurityContext ctx)
        {
            // A fresh authorizer is built per controller instance over the injected settings
            // context; the second argument is passed as null.
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// This will return all credit limits based on the Yard Credentials being used.
        /// </summary>
        /// <param name="yardid"></param>
        /// <returns></returns>
        [HttpGet("{yardid}", Name = "GetCreditLimits")]
        [ProducesResponseType(typeof(List<CreditLimitView>), 200)]
        [ProducesResponseType(400)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public async Task<ActionResult<IEnumerable<CreditLimits>>> GetCreditLimits(int yardid)
        {
            //perform all authorization
            var auth = _authSvc.Authorize(Request, yardid, typeof(CreditLimits), AuthTablePermissions.Read);

            //perform modelstate check to ensure model state is valid given authorized execution
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            //perform work and return value
            using (var weighingSystemContext = new DBAccess().GetContext(yardid))
            {
                //apply any filters to the query
                var items = auth.FilterQuery(weighingSystemContext.CreditLimits, yardid);

                // The query runs against the database here; any filter added after this line runs
                // in memory instead of in SQL.
                List<CreditLimits> allItems = items.ToList();

                List<CreditLimitView> creditLimitsVM = new List<CreditLimitView>();

                allItems.ForEach(c =>
                {
                    // Each row is wrapped in its own view so the response carries the slim shape
                    // rather than the entity.
                    creditLimitsVM.Add(new CreditLimitView(c));
                });

                return Ok(creditLimitsVM);
            }

        }

    }
}
