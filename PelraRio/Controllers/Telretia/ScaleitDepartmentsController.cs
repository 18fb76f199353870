/*
 * Serves a read-only GET that lists the departments of one yard, optionally narrowed to a single
 * reference number. The constructor builds a TelretiaAuthorization from the injected
 * settings-security context. Each request asks it to authorize read access to Departments for the
 * yard, then opens that yard's weighing-system context. It combines the optional refNo filter with
 * the authorization's FilterQuery and maps every remaining row to a DepartmentView.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.APIModels.Response;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia
{


    [FormatFilter]
    [Route("api/scaleit/v1/departments/")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    public class ScaleitDepartmentsController : Controller
    {

        private readonly TelretiaAuthorization _authSvc;

        public ScaleitDepartmentsController(iW8SettingsSecurityContext ctx)
        {
            _authSvc = new TelretiaAuthorization(ctx, null);
        }

        /// <summary>
        /// This will return all departments based on the Yard Credentials being used.
        /// </summary>
        /// <param name="yardid"></param>
        /// <returns></returns>
        [HttpGet("{yardid}", Name = "GetDepartments")]
        [ProducesResponseType(typeof(List<DepartmentView>), 200)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView), 403)]
        public ActionResult<IEnumerable<DepartmentView>> GetDepartments([FromRoute] int yardId, [FromQuery] int? refNo = null)
        {
            //perform all authorization
            var auth = _authSvc.Authorize(Request, yardId, typeof(Departments), AuthTablePermissions.Read);

            //perform modelstate check to ensure model state is valid given authorized execution
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            //perform work and return value
            using (var weighingSystemContext = new DBAccess().GetContext(yardId))
            {
                // Starts from the full Departments set so extra conditions can be composed onto it
                // before anything is read.
                IQueryable<Departments> items = weighingSystemContext.Departments;

                //Filter output
                if (refNo != null)
                {
                    // For example ?refNo=5 keeps only departments whose RefNo is 5; without the
                    // query value no rows are dropped here.
                    items = items.Where(opt => opt.RefNo == refNo.Value);
                }

                //apply any filters to the query
                List<Departments> allItems = auth.FilterQuery(items, yardId).ToList();

                // The list is built inside the using block because the context is disposed when
                // the block ends. When no rows remain the response is still 200, carrying an empty
                // list.
                List<DepartmentView> departmentVM = new List<DepartmentView>();

                allItems.ForEach(d =>
                {
                    departmentVM.Add(new DepartmentView(d));
                });


                return Ok(departmentVM);
            }

        }
    }

}
