/*
 * Serves a per-yard HTTP API for export batches of weighing tickets: listing and reading export
 * records, paging through the orders tied to one, creating a batch that stamps finished orders
 * with its id, undoing a batch, and rendering a template file over orders without storing
 * anything. Every action first authorizes the request against the ExportedData table with the
 * permission it needs. It then opens the yard's WeighingSystemContext and narrows its queries with
 * that auth result. An order belongs to an export through its ExportedId. Creation saves the
 * export record first and then writes its id onto the orders in raw SQL batches of 500; undo
 * stamps UndoneAt and clears those ids the same way. Undone exports are hidden from the default
 * list and ignored when numbering invoices.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Request;
using PelraRio.APIModels.Response;
using PelraRio.Classes.Helpers.TelretiaHandlebars;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.WeighingSystem;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.iW8SettingsSecurity;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2
{
	[Route("api/telretia/v2/{yardId}/[controller]")]
	[ApiController]
	[ApiExplorerSettings(GroupName = "General_V2")]
	public class ExportsController : ControllerBase
	{
		private readonly iW8SettingsSecurityContext _ixdero;
		/// <summary>
		/// Built per controller instance from the injected context; every action calls Authorize on
		/// it first with the permission it needs (Read, Create or Delete), and the returned
		/// AuthResult is then used to filter queries.
		/// </summary>
		private readonly TelretiaAuthorization _authSvc;

		public ExportsController(iW8SettingsSecurityContext ctx)
		{
			_ixdero = ctx;
			_authSvc = new TelretiaAuthorization(ctx, null);
		}

		[HttpGet]
		[ProducesResponseType(typeof(SearchResultsView<ExportedDataView>), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public IActionResult GetExports(
			[FromRoute] int yardId,
			bool? showUndone = false,
			int? page = 1,
			int? pageSize = 50)
		{
			// The auth result is passed to ApplyAuthFilters below, so both the total count and the
			// page hold only exports this caller may read.
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Read);
			ResultsMetaView meta = new ResultsMetaView()
			{
				PageNumber = page!.Value,
				PageSize = pageSize!.Value
			};

			List<ExportedDataView> exports = new List<ExportedDataView>();
			using (WeighingSystemContext wsCtx = new DBAccess().GetContext(yardId))
			{
				var exportQuery = wsCtx.ExportedData
					.AsQueryable();

				// By default (showUndone false) exports that were undone are left out; passing
				// true lists them alongside the active ones.
				if (!showUndone!.Value)
					exportQuery = exportQuery.Where(opt => opt.UndoneAt == null);

				exportQuery = exportQuery
					.ApplyAuthFilters(authResult, yardId);

				// The total is counted on the filtered query before paging, so it reflects all
				// matches rather than the page size.
				meta.TotalResults = exportQuery.Count();

				// Pages are 1-based: page 3 with pageSize 50 skips 100 rows and takes rows 101 to
				// 150.
				exportQuery
					.Skip((page.Value - 1) * pageSize.Value)
					.Take(pageSize.Value)
					.ToList()
					.ForEach(export =>
					{
						exports.Add(new ExportedDataView(export));
					});
			}

			meta.RecordsReturned = exports.Count();
			return Ok(
				new SearchResultsView<ExportedDataView>()
				{
					MetaData = meta,
					Results = exports.ToArray()
				});
		}

		[HttpGet]
		[Route("{exportId}", Name = "TelretiaGetExport")]
		[ProducesResponseType(typeof(ExportedDataView), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 400)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public IActionResult GetExport(
			[FromRoute] int yardId,
			[FromRoute] int exportId,
			[FromQuery] bool includeData = true)
		{
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Read);
			ExportedDataView exportsView = null;
			using (WeighingSystemContext wsCtx = new DBAccess().GetContext(yardId))
			{
				// The id lookup runs through FilterQuery, so an export that exists but is outside
				// the caller's access also ends as null and is reported as not found below.
				ExportedData? ed = authResult
					.FilterQuery(wsCtx.ExportedData
						.Where(opt => opt.Id == exportId), yardId)
					.FirstOrDefault();

				if (ed == null)
					throw new EntityNotFoundException(
						$"Export with id ({exportId}) cannot be located");

				exportsView = new ExportedDataView(ed);
				// Data holds the orders stamped with this export id, loaded with the related
				// records the ticket view reads and filtered by the same auth rules.
				if (includeData)
					exportsView.Data =
						wsCtx.Orders
							.Where(opt => opt.ExportedId == exportId)
							.Include(ticket => ticket.Department)
							.Include(ticket => ticket.ExternalOrder)
							.Include(order => order.OrderLines)
								.ThenInclude(opt => opt.Product.ProductGroup)
							.Include(order => order.OrderLines)
								.ThenInclude(opt => opt.Unit)
							.Include(ticket => ticket.Client)
							.Include(ticket => ticket.Supplier)
							.ApplyAuthFilters(authResult, yardId)
							.Select(order => new ScaleTicketView(order))
							.ToArray();
			}

			return Ok(exportsView);
		}

		[HttpGet]
		[Route("{exportId}/Data")]
		[ProducesResponseType(typeof(SearchResultsView<ScaleTicketView>), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 400)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public IActionResult GetExportData(
			[FromRoute] int yardId, 
			[FromRoute] int exportId,
			[FromQuery] int page = 1,
			[FromQuery] int pageSize = 50,
			[FromQuery] bool clientExportable = false,
			[FromQuery] bool productExportable = false)
		{
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Read);
			SearchResultsView<ScaleTicketView> view = null;
			using (WeighingSystemContext wsCtx = new DBAccess().GetContext(yardId))
			{
				// Unlike GetExport, existence and permission are checked separately here: a
				// missing id gives not found, while an existing one the caller cannot read raises
				// InsufficientPermissionsException.
				ExportedData exportedData = wsCtx.ExportedData.Find(exportId);

				if (exportedData == null)
					throw new EntityNotFoundException(
						$"Export with id ({exportId}) cannot be located");

				if (!authResult.HasObjectPermission(exportedData, AuthTablePermissions.Read, yardId))
					throw new InsufficientPermissionsException(
						$"User does not have Read permissions for this entity");

				var query = wsCtx.Orders
					.Where(opt => opt.ExportedId == exportId)
					.ApplyAuthFilters(authResult, yardId);

				// Keeps only orders whose client is flagged Exportable; an order with no client
				// has nothing to compare, so under this flag it is dropped as well.
				if (clientExportable)
					query = query.Include(order => order.Client)
						.Where(order => order.Client.Exportable == true);

				// Product filtering is done in memory: each order's lines are cut to those whose
				// product is Exportable (null counts as false), and orders left with no lines are
				// removed.
				if (productExportable)
				{
					query = query.Include(order => order.OrderLines)
					.ThenInclude(orderLine => orderLine.Product);

					// AsNoTracking keeps the trimmed OrderLines collections detached from the
					// context, so the change tracker never sees those in-memory removals.
					List<Orders> orders = query.AsNoTracking().ToList();
					List<Orders> omitOrders = new List<Orders>();
					orders.ForEach(order =>
					{
						order.OrderLines = order.OrderLines
							.Where(orderLine => orderLine.Product.Exportable.GetValueOrDefault())
							.ToList();

						if (order.OrderLines.Count() == 0)
						{
							omitOrders.Add(order);
						}
					});

					omitOrders.ForEach(omittedOrder =>
					{
						orders.Remove(omittedOrder);
					});

					// From here the query runs over the in-memory list, so the count and paging
					// below apply to the already trimmed orders.
					query = orders.AsQueryable();
				}


				// Counted before Skip and Take so TotalResults covers every matching order;
				// RecordsReturned is the size of this page only.
				int totalOrders = query.Count();
				List<Orders> ordersResult = query
					.Include(ticket => ticket.Department)
					.Include(ticket => ticket.ExternalOrder)
					.Include(order => order.OrderLines)
						.ThenInclude(opt => opt.Product.ProductGroup)
					.Include(order => order.OrderLines)
						.ThenInclude(opt => opt.Unit)
					.Include(ticket => ticket.Client)
					.Include(ticket => ticket.Supplier)
					.Where(opt => opt.ExportedId == exportId)
					.Skip((page - 1) * pageSize)
					.Take(pageSize)
					.ToList();

				view = new SearchResultsView<ScaleTicketView>()
				{
					MetaData = new ResultsMetaView()
					{
						PageNumber = page,
						PageSize = pageSize,
						TotalResults = totalOrders,
						RecordsReturned = ordersResult.Count()
					},
					Results = ordersResult
						.Select(order => new ScaleTicketView(order))
						.ToArray()
				};
			}

			return Ok(view);
		}

		[HttpPost]
		[ProducesResponseType(typeof(ExportedDataView), 201)]
		[ProducesResponseType(typeof(ErrorResultView), 400)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public async Task<IActionResult> CreateTicketExport(
			[FromRoute]				int				yardId,
			[FromBody]				TicketExportRequest	exportRequest,
			[FromQuery]				bool				includeData = true,
			[FromQuery]				bool includeDeletedRecords = true)
		{
			// Requires Create permission; the same auth result later limits which orders can join
			// the export and is passed to the identity-insert save.
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Create);
			if (!ModelState.IsValid)
				return BadRequest(new ErrorResultView(ModelState));

			using (WeighingSystemContext wsCtx = new DBAccess().GetContext(yardId))
			{
				bool insertExportedId = false;
				// A caller-supplied ExportId must not already exist; when it is free the record is
				// later inserted with that exact id instead of one generated by the database.
				if (exportRequest.ExportId != null)
				{
					insertExportedId = true;
					if (wsCtx.ExportedData
						.Any(opt => opt.Id == exportRequest.ExportId))
						return BadRequest(new ErrorResultView(
							"Invalid Export ID",
							$"Export ID ({exportRequest.ExportId}) already in use",
							null));
				}

				// Only finished orders that no export has claimed yet are candidates, so an order
				// can belong to at most one active export.
				var query = wsCtx.Orders
					.Where(order => order.Status == (int)OrderStatuses.FINISHED &&
						order.ExportedId == null)
					.ApplyAuthFilters(authResult, yardId);

				if (includeData)
				{
					query = query
						.Include(ticket => ticket.Department)
						.Include(ticket => ticket.ExternalOrder)
						.Include(order => order.OrderLines)
							.ThenInclude(opt => opt.Product.ProductGroup)
						.Include(order => order.OrderLines)
							.ThenInclude(opt => opt.Unit)
						.Include(ticket => ticket.Client)
						.Include(ticket => ticket.Supplier);
				}

				// Each ticket is dated by the first value present: DeliveryDate, then
				// FinishedDateTime, then the later of S1DateTime and S2DateTime. For example, with
				// no delivery or finished date and S1 at 10:00 and S2 at 10:30, S2 is compared.
				// Both range ends are inclusive for these dates.
				query = query.Where(ticket =>
					ticket.DeliveryDate.HasValue
						? ticket.DeliveryDate >= exportRequest.StartDate
						: ticket.FinishedDateTime.HasValue
							? ticket.FinishedDateTime >= exportRequest.StartDate
							: (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
								? ticket.S1DateTime >= exportRequest.StartDate
								: ticket.S2DateTime.HasValue
									? ticket.S2DateTime >= exportRequest.StartDate
									: ticket.RecordCreated > exportRequest.StartDate)
					.Where(ticket =>
					ticket.DeliveryDate.HasValue
						? ticket.DeliveryDate <= exportRequest.EndDate
						: ticket.FinishedDateTime.HasValue
							? ticket.FinishedDateTime <= exportRequest.EndDate
							: (ticket.S1DateTime >= ticket.S2DateTime || ticket.S2DateTime == null)
								? ticket.S1DateTime <= exportRequest.EndDate
								: ticket.S2DateTime.HasValue
									? ticket.S2DateTime <= exportRequest.EndDate
									: ticket.RecordCreated <= exportRequest.EndDate);

				// Deleted orders are included unless the caller sets includeDeletedRecords to
				// false.
				if (!includeDeletedRecords)
					query = query.Where(order => order.RecordDeleted == false);

				if (exportRequest.DepartmentId != null)
				{
					query = query
					.Where(opt => opt.DepartmentId == exportRequest.DepartmentId);
				}

				if (!string.IsNullOrEmpty(exportRequest.VehicleRegNo))
				{
					query = query
					.Where(opt => opt.VehicleRegNo == exportRequest.VehicleRegNo);
				}

				if (exportRequest.ClientId != null)
				{
					query = query
						.Where(t => t.ClientId == exportRequest.ClientId);
				}


				if (exportRequest.ProjectId != null)
				{
					query = query
					.Where(opt => opt.ProjectId == exportRequest.ProjectId);
				}

				if (exportRequest.SupplierId != null)
				{
					query = query
					.Where(opt => opt.SupplierId == exportRequest.SupplierId);
				}

				if (exportRequest.ProductId != null)
				{
					// The ids of the orders matched so far are collected first, and the raw query
					// then finds which of them have a line for the requested product.
					List<int> orderLinesIds = query
						.Select(opt => opt.Id)
						.ToList();

					// An empty id list short-circuits to no matches, which avoids sending an IN ()
					// clause with nothing inside it.
					List<int> filteredOrderIds = orderLinesIds.Count == 0
						? new List<int>()
						: wsCtx.OrderLines
						.FromSqlRaw(
						"SELECT * " +
						"FROM OrderLines " +
						"WHERE ProductId = {0} " +
						$"AND OrderId IN ({string.Join(',', orderLinesIds)})",
						exportRequest.ProductId)
						.Select(opt => opt.OrderId)
						.ToList();

					query = 
						query.Where(opt => filteredOrderIds.Contains(opt.Id));
				}

				// A missing SkipExportableChecks is written back as false, so exportable checks
				// apply unless the caller explicitly turns them off.
				exportRequest.SkipExportableChecks = exportRequest.SkipExportableChecks ?? false;
				if (exportRequest.SkipExportableChecks == false)
				{
					// An order passes only if each of its client, supplier and haulier is either
					// absent or flagged Exportable; lines for non-exportable products are then
					// stripped in memory, and orders left with no lines are dropped.
					query = query
						.Include(order => order.Client)
						.Include(order => order.Supplier)
						.Include(order => order.Haulier)
						.Include(order => order.OrderLines)
							.ThenInclude(orderLine => orderLine.Product)
						.Where(order => (order.Client == null ||
						(order.Client != null && order.Client.Exportable == true)) &&
						(order.Supplier == null ||
						(order.Supplier != null && order.Supplier.Exportable == true)) &&
						(order.Haulier == null ||
						(order.Haulier != null && order.Haulier.Exportable == true)));

					// Loaded without tracking so that trimming OrderLines in memory is not picked
					// up by the SaveChanges calls that later store the export record.
					List<Orders> orders = query
						.AsNoTracking()
						.ToList();

					List<Orders> omitOrders = new List<Orders>();
					orders.ForEach(order =>
					{
						order.OrderLines = order.OrderLines
							.Where(orderLine => orderLine.Product.Exportable.GetValueOrDefault())
							.ToList();

						if (order.OrderLines.Count() == 0)
						{
							omitOrders.Add(order);
						}
					});

					omitOrders.ForEach(omittedOrder =>
					{
						orders.Remove(omittedOrder);
					});

					query = orders.AsQueryable();
				}

				List<Orders> exportableOrders = query
					.ToList();

				// An export with no tickets is never stored; the caller gets 400 and nothing is
				// written.
				if (exportableOrders.Count() == 0)
				{
					return BadRequest(new ErrorResultView()
					{
						ErrorReason = "No tickets avilable for exporting",
						ErrorDetails = $"There are no tickets that matched the requested parameters, requested aborted"
					});
				}

				// Without a requested first invoice number, numbering continues from the highest
				// LastInvoiceNumber among exports not undone, which is stored one past that
				// export's last number; e.g. a maximum of 41 gives 41. With no such exports it
				// starts at 1.
				int? firstInvoice = exportRequest.FirstInvoiceNumber;
				if (firstInvoice == null)
				{
					if (wsCtx.ExportedData.Where(
						export => export.UndoneAt.HasValue == false
					).Count() > 0)
					{
						firstInvoice =	wsCtx.ExportedData
										.Where(export => export.UndoneAt.HasValue == false)
										.Max(export => export.LastInvoiceNumber);
					}
					else
					{
						firstInvoice = 1;
					}
				}

				// LastInvoiceNumber is the first number plus the ticket count, e.g. first 41 with
				// 3 tickets gives 44, which is where the next export starts.
				ExportedData exportedData = new ExportedData()
				{
					ExportType = "API",
					FirstInvoiceNumber = firstInvoice,
					LastInvoiceNumber = firstInvoice + exportableOrders.Count(),
					UndoneAt = default(DateTime?),
					FileName = null,
					FromDate = exportRequest.StartDate,
					ToDate = exportRequest.EndDate,
					UserId = null,
				};
				if (insertExportedId)
				{
					exportedData.Id = exportRequest.ExportId!.Value;
				}
				
				try
				{
					if (insertExportedId)
					{
						using (var transaction = wsCtx.Database.BeginTransaction())
						{
							// IDENTITY_INSERT lets the explicit Id be written into the identity
							// column; it is switched on and off inside the same transaction as the
							// insert.
							wsCtx.Database.ExecuteSqlRaw("SET IDENTITY_INSERT [dbo].[ExportedData] ON");

							wsCtx.ExportedData.Add(exportedData);
							wsCtx.SaveChanges(authResult, yardId);

							wsCtx.Database.ExecuteSqlRaw("SET IDENTITY_INSERT [dbo].[ExportedData] OFF");

							transaction.Commit();
						}
					}
					else
					{
						wsCtx.ExportedData.Add(exportedData);
						// Without a caller-supplied id, the database assigns exportedData.Id on
						// save, and that id is then used in the order updates below.
						await wsCtx.SaveChangesAsync();
					}
				}
				catch (UnauthorizedAccessException e)
				{
					// A permission failure raised while saving is returned as 403 through the auth
					// result's sanitizer; any other failure becomes a 500, and no orders have been
					// touched at that point.
					return StatusCode(403, authResult.SanitizeWithError(403, e));
				}
				catch (Exception e)
				{
					return StatusCode(500, new ErrorResultView(
						"Unable to write changes",
						"Exception thrown while attempting to write changes to database",
						e));
				}
				// The export record is already saved when this block runs, so a failure here
				// returns 500 with the record stored and any earlier batches of orders already
				// stamped.
				try
				{
					List<int> ordersIds = exportableOrders
						.Select(order => order.Id)
						.ToList();

					using (var conn = wsCtx.Database.GetDbConnection())
					{
						if (conn.State != System.Data.ConnectionState.Open)
						{
							conn.Open();
						}

						// Ids are sent in batches of 500: 1,200 orders give batches of 500, 500
						// and 200, and the loop ends on the short batch. Exactly 1,000 give two
						// full batches and then stop on the empty third one.
						int page = -1;
						int sqlCount = 0;
						do
						{
							page++;
							List<int> pageIds = ordersIds
								.Skip(page * 500)
								.Take(500).ToList();

							sqlCount = pageIds.Count();
							if (sqlCount == 0) break;

							using (var cmd = conn.CreateCommand())
							{
								int updatedRecords = 0;
								cmd.CommandText = $"UPDATE Orders SET ExportedID = {exportedData.Id} WHERE ID IN ({string.Join(',', pageIds)});";
								updatedRecords = cmd.ExecuteNonQuery();

								// The affected-row count must equal either the batch size or twice
								// the batch size; any other count throws, and the catch below
								// turns it into a 500.
								if (updatedRecords != sqlCount && updatedRecords != sqlCount * 2)
								{
									throw new DbUpdateConcurrencyException($"Expected to update {sqlCount} records, {updatedRecords} have been updated");
								}
							}
						} while (sqlCount == 500);
					}
				}
				catch (Exception e)
				{
					return StatusCode(500, new ErrorResultView(
						"Unable to save changes to database",
						"Exception thrown when updating order records",
						e));
				}

				ExportedDataView exportView = new ExportedDataView(exportedData);
				// The returned tickets come from the list built above, so with exportable checks
				// on they show only the exportable lines.
				if (includeData)
				{
					exportView.Data = exportableOrders
						.Select(order => new ScaleTicketView(order))
						.ToArray();
				}

				return StatusCode(201, exportView);
			}
		}

		[HttpDelete]
		[Route("{exportId}")]
		[ProducesResponseType(typeof(ExportedDataView), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 400)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public async Task<IActionResult> UndoTicketExport(
			[FromRoute] int yardId,
			[FromRoute] int exportId)
		{
			// Requires Delete permission; undo does not remove the export record but marks it
			// undone and releases its orders.
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Delete);
			using (WeighingSystemContext context = new DBAccess().GetContext(yardId))
			{
				var filteredExports = context.ExportedData
					.Where(opt => opt.Id == exportId);

				// Existence is checked before the auth filter so a missing id gives not found,
				// while an existing export outside the caller's access gives insufficient
				// permissions.
				if (filteredExports.Count() == 0)
					throw new EntityNotFoundException(
						$"Export with id ({exportId}) cannot be located");

				ExportedData export = authResult
					.FilterQuery(filteredExports, yardId).FirstOrDefault();

				if (export == null)
					throw new InsufficientPermissionsException(
						"User does not have permissions to this entity");

				// Setting UndoneAt drops the export from the default listing and from the invoice
				// numbering used by later exports.
				export.UndoneAt = DateTime.UtcNow;

				// The ids of the stamped orders are read before saving; after the batches below,
				// those orders have a null ExportedId and can be picked up by a new export.
				List<int> dbOrderIds = context.Orders
					.Where(opt => opt.ExportedId == exportId)
					.Select(opt => opt.Id)
					.ToList();

				try
				{
					await context.SaveChangesAsync();

					if (dbOrderIds.Count > 0)
					{
						var conn = context.Database.GetDbConnection();
						if (conn.State != System.Data.ConnectionState.Open)
						{
							conn.Open();
						}

						// The batching matches export creation: 500 ids per UPDATE, with the page
						// index advanced after each batch and the loop ending once a batch comes
						// back shorter than 500.
						int page = 0;
						int maxPageSize = 500;
						List<int> ids = new List<int>();
						do
						{
							ids = dbOrderIds
								.Skip(page * maxPageSize)
								.Take(maxPageSize)
								.ToList();

							if (ids.Count == 0)
								break;

							using (var cmd = conn.CreateCommand())
							{
								cmd.CommandText = $"UPDATE Orders SET ExportedID = NULL WHERE ID IN ({string.Join(',', ids)});";
								int updatedRecordCount = cmd.ExecuteNonQuery();

								// As in creation, only the batch size or twice it is accepted as
								// the affected-row count; anything else throws and is reported as
								// a 500, though the undone stamp is already saved.
								if (updatedRecordCount != ids.Count() &&
									updatedRecordCount != ids.Count() * 2)
								{
									throw new DbUpdateConcurrencyException(
										$"Expected to update {ids.Count()} records, {updatedRecordCount} have been updated");
								}
							}

							page++;
						}
						while (ids.Count == maxPageSize);
					}
				}
				catch (Exception e)
				{
					return StatusCode(500, new ErrorResultView
					(
						"Unable to save changes",
						"Exception thrown while attempting to save changes",
						e
					));
				}
			}

			return NoContent();
		}

		/// <summary>
		/// Renders the department's export template for its finished orders dated in the range
		/// (narrowed to EntityIds when any are given) and returns the rendered file; nothing is
		/// stored and no ticket is marked as exported.
		/// </summary>
		[HttpPost]
		[Route("Data")]
		[ProducesResponseType(typeof(FileResult), 200)]
		[ProducesResponseType(typeof(ErrorResultView), 400)]
		[ProducesResponseType(typeof(ErrorResultView), 404)]
		[ProducesResponseType(typeof(ErrorResultView), 401)]
		[ProducesResponseType(typeof(ErrorResultView), 403)]
		public IActionResult CreateDataExport(
			[FromRoute] int yardId,
			[FromBody] CreateDataExportRequest exportRequest)
		{
			AuthResult authResult = _authSvc.Authorize(Request, yardId, typeof(ExportedData), AuthTablePermissions.Create);
			if (!ModelState.IsValid)
				return BadRequest(new ErrorResultView(ModelState));
			// Only the Orders entity type is supported; any other type is rejected before the
			// template is read.
			if (exportRequest.ExportEntityType != ExportEntityType.Orders)
				return BadRequest(new ErrorResultView("Invalid export entity type", "Only orders can be exported with a template"));

			using (WeighingSystemContext wsCtx = new DBAccess().GetContext(yardId))
			{
				// The template is the department's app setting named by the export format, read at
				// the department scope of its accounting export settings.
				AppSettingsManager appSettingsManager = new AppSettingsManager(wsCtx);
				// A 404 status left on the settings manager after the lookup means no template
				// exists for this format in the department, and it is reported as not found.
				string template = appSettingsManager.GetAppSetting(exportRequest.ExportFormatType, null, departmentId: exportRequest.DepartmentId).Value;
				if (appSettingsManager.ErrorStatusCode == 404)
					throw new EntityNotFoundException($"Export template ({exportRequest.ExportFormatType}) cannot be located");

				// An empty EntityIds list selects every finished order of the department;
				// otherwise only the listed ids that are also finished there are used.
				List<Orders> orders = wsCtx.Orders
					.Where(order => order.DepartmentId == exportRequest.DepartmentId && order.Status == (int)OrderStatuses.FINISHED &&
						(exportRequest.EntityIds.Count == 0 || exportRequest.EntityIds.Contains(order.Id)))
					.Include(order => order.Client)
					.Include(order => order.Supplier)
					.Include(order => order.Haulier)
					.Include(order => order.Project)
					.Include(order => order.Vehicle)
					.Include(order => order.OrderLines)
						.ThenInclude(orderLine => orderLine.Product.ProductGroup)
					.Include(order => order.OrderLines)
						.ThenInclude(orderLine => orderLine.Product.ProductType)
					.Include(order => order.OrderLines)
						.ThenInclude(orderLine => orderLine.Unit)
					.ApplyAuthFilters(authResult, yardId)
					.AsEnumerable()
					.Where(order => order.GetOrderDate() >= exportRequest.FromDate && order.GetOrderDate() <= exportRequest.ToDate)
					.ToList();

				if (orders.Count == 0)
					return BadRequest(new ErrorResultView("No orders available for exporting", "There are no orders that matched the requested parameters, request aborted"));

				// This export record is only handed to the template renderer and is never added to
				// the context, so no record is created and no order gets an ExportedId.
				ExportedData export = new ExportedData()
				{
					ExportType = exportRequest.ExportFormatType,
					FromDate = exportRequest.FromDate,
					ToDate = exportRequest.ToDate,
					FirstInvoiceNumber = exportRequest.FirstInvoiceNumber,
				};
				DataExportResult result = TelretiaHandlebars.GenerateDataExport(template, export, orders, wsCtx);

				// The file name is the format type plus the renderer's FileExtension output,
				// falling back to txt; for example, format X with no extension gives X.txt.
				return File(System.Text.Encoding.UTF8.GetBytes(result.FileContent), "text/plain",
					$"{exportRequest.ExportFormatType}.{result.ExporterOutput.GetValueOrDefault("FileExtension") ?? "txt"}");
			}
		}
	}
}
