/*
 * Lists the storage records of one yard over a GET endpoint. It gets an authorization result for
 * viewing storages, opens that yard's weighing database and leaves out soft-deleted rows unless
 * asked to show them. It then applies an optional name or reference-number search, filters the
 * rows through the authorization result and returns them as JSON.
 */
using Microsoft.AspNetCore.Mvc;
using PelraRio.Common;
using PelraRio.ErrorHandling;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using System;
using System.Linq;
using Microsoft.AspNetCore.JsonPatch;

namespace PelraRio.Controllers.Telretia
{
	[FormatFilter]
	[Route("api/scaleit/v1/storages/")]
	[ApiExplorerSettings(GroupName = "ScaleitV1")]
	[Produces("application/json")]
	public partial class ScaleitStoragesController : Controller
	{
		private readonly TelretiaAuthorization _authSvc;

		public ScaleitStoragesController(iW8SettingsSecurityContext ctx)
		{
			this._authSvc = new TelretiaAuthorization(ctx, null!);
		}
	}

	public partial class ScaleitStoragesController
	{

		/// <summary>
		/// Returns a list of storages
		/// </summary>
		/// <param name="search">value to be filtered</param>
		/// <response code="200">Returns list of storages</response>
		[HttpGet("{yardid}", Name = nameof(GetStorages))]
		[ProducesResponseType(200)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public IActionResult GetStorages([FromRoute] int yardid, [FromQuery] string search = null, [FromQuery] bool showDeleted = false)
		{
			// The result is kept because it narrows the storage query before it runs.
			var authResult = _authSvc.Authorize(this.Request, yardid, typeof(Storages), AuthTablePermissions.View);

			if (!this.ModelState.IsValid)
			{
				return BadRequest(this.ModelState);
			}

			// Each yard has its own context, and disposing it here is why the query runs before
			// leaving the block.
			using (var weighingDb = new DBAccess().GetContext(yardid))

			{

				var storages = weighingDb.Storages.AsQueryable();

				if (showDeleted == false)
				{
					storages = storages.Where(storage => storage.RecordDeleted != true);
				}
				if (!String.IsNullOrEmpty(search))
				{
					search = search.ToUpper();
					// AsEnumerable loads the remaining rows into memory for this case-insensitive
					// match, so "ab" finds "Cabin" and "12" finds RefNo 312.
					storages = storages.AsEnumerable().
						Where(storage =>
						{
							return storage.Name.ToUpper().Contains(search) || storage.RefNo.ToString().Contains(search);
						}).AsQueryable();
				}
				// ToList runs the query while the context is still open.
				var filteredResults = authResult.FilterQuery(storages, yardid).ToList();

				return this.Ok(filteredResults);
			}
		}
	}
}
