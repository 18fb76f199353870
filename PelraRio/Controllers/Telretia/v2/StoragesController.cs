/*
 * Serves the storages of one location over HTTP: a paged, filtered list and a single storage with
 * its history. Both actions first authorize the caller for the route's location, then open a
 * per-location database context, provision it for inventory, and query storages through it. After
 * paging, stock figures for the selected storages are read with one raw SQL query against database
 * stock functions and written onto the already built views. The single-storage action can also
 * attach ticket history read by a second raw query. Both raw queries run on the context's own
 * connection, which is opened if it is closed.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.APIModels.Response;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.ErrorHandling.Models;
using PelraRio.Security;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using PelraRio.SQL.Extensions;
using Swashbuckle.AspNetCore.SwaggerUI;

namespace PelraRio.Controllers.Telretia.v2
{
    /// <summary>
    /// Every route carries the location id, which selects both the authorization scope and the
    /// database context.
    /// </summary>
    [Route("api/Telretia/V2/{locationId}/[controller]")]
    [ApiController]
    [ApiExplorerSettings(GroupName = "General_V2")]
    [Produces(System.Net.Mime.MediaTypeNames.Application.Json)]
    public class StoragesController : ControllerBase
    {
        /// <summary>
        /// Supplies the authorization service and the factory for per-location database contexts.
        /// </summary>
        private readonly iW8Bundle _iw8Bundle;
        public StoragesController(iW8Bundle ixdero)
        {
            _iw8Bundle = ixdero;
        }

        /// <summary>
        /// Retrieve a list of storages.
        /// </summary>
        /// <param name="search"> The search filter</param>
        /// <param name="showDeleted">Specify whether to return deleted records</param>
        [HttpGet()]
        [ProducesResponseType(typeof(SearchResultsView<StorageView>), StatusCodes.Status200OK)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetStoragesAsync(
            [FromRoute] int locationId,
            [FromQuery] string search,
            [FromQuery] bool showDeleted = false,
            [FromQuery] int? departmentId = null,
            [FromQuery] int page = 1,
            [FromQuery] int pageSize = 50
        )
        {
            // Authorization runs before any database work, and its result is reused further down
            // to filter the rows the caller may see.
            var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(this.Request, locationId);
            SearchResultsView<StorageView> results = null;
            List<StorageView> storageViews = null;
            using (var w8Ctx = _iw8Bundle.CreateW8Context(locationId))
            {
                // This is awaited before the storages set is queried.
                await w8Ctx.ProvisionForInventoryAsync();
                var queryable = w8Ctx.Storages
                    .Include(storage => storage.Product)
                    .Include(storage => storage.Unit)
                    .AsQueryable();

                // By default only rows not flagged as deleted are returned; showDeleted=true drops
                // this filter and keeps both kinds.
                if (!showDeleted)
                {
                    queryable = queryable.Where(record => record.RecordDeleted == false);
                }

                if (!string.IsNullOrEmpty(search))
                {
                    // The term is trimmed and uppercased once, so "  ab " becomes "AB". It matches
                    // a name substring, a product name substring (only when a product is set), or
                    // an exact reference number text.
                    search = search.Trim().ToUpper();
                    queryable = queryable.Where(
                        storage => storage.Name
                            .ToUpper()
                            .Contains(search) ||
                        (storage.ProductId.HasValue && storage.Product.Name
                            .ToUpper()
                            .Contains(search)) ||
                            (storage.RefNo.ToString() == search)
                    );
                }

                if (departmentId.HasValue)
                {
                    // A department with restriction rows limits results to those storage ids. A
                    // department with none leaves the query unrestricted rather than returning
                    // nothing.
                    var restrictedStorageIds = await w8Ctx.Database.ExecuteScalarCollectionAsync<int>($"SELECT [StorageID] FROM [DepartmentStorageRestrictions] WHERE [DepartmentID] = {departmentId.Value}");
                    if (restrictedStorageIds.Count > 0)
                    {
                        queryable = queryable.Where(storage => restrictedStorageIds.Contains(storage.Id) == true);
                    }
                }

                // Applied after the other filters, so the total below counts only records that
                // pass every filter and the caller's access.
                queryable = await queryable.FilterAsync(authResult, locationId);
                // TotalResults counts the whole filtered set before paging, so clients can work
                // out the page count.
                results = new SearchResultsView<StorageView>
                {
                    MetaData = new ResultsMetaView
                    {
                        PageNumber = page,
                        PageSize = pageSize,
                        TotalResults = queryable.Count()
                    }
                };

                // Ordering by Id keeps pages stable between calls; page 3 with pageSize 50 skips
                // 100 rows and takes the next 50.
                storageViews = queryable
                    .OrderBy(storage => storage.Id)
                    .Skip((page - 1) * pageSize)
                    .Take(pageSize)
                    .Select(storage => new StorageView(storage))
                    .ToList();

                // Stock figures are looked up only for the storages on this page, so the cost
                // grows with pageSize and not with the total.
                storageViews = await PopulateStorageAmountAsync(storageViews, w8Ctx);

                results.Results = storageViews.ToArray();
                // RecordsReturned can be below pageSize, for example on the last page.
                results.MetaData.RecordsReturned = storageViews.Count();
            }

            return Ok(results);
        }

        /// <summary>
        /// Retrieve a single storage
        /// </summary>
        /// <param name="id"> The ID of the storage to fetch.</param>
        [HttpGet("{id}")]
        [ProducesResponseType(typeof(StorageWithHistoryView), StatusCodes.Status200OK)]
        [ProducesErrorResponseType(typeof(ErrorResultView))]
        public async Task<IActionResult> GetStorageByIdAsync(
            [FromRoute] int locationId,
            [FromRoute] int id,
            [FromQuery] DateTime? asOfDate = null,
            [FromQuery] bool includeTicketHistory = false,
            [FromQuery] bool includeAdjustmentHistory = true)
        {
            var authResult = await _iw8Bundle.AuthSvc.AuthorizeAsync(Request, locationId);

            StorageWithHistoryView storageView = null;
            using (var w8Ctx = _iw8Bundle.CreateW8Context(locationId))
            {
                await w8Ctx.ProvisionForInventoryAsync();
                // The history is loaded with its users so that the history view can show who made
                // each entry.
                var record = w8Ctx.Storages
                    .Include(storage => storage.Product)
                        .ThenInclude(product => product.Unit)
                    .Include(storage => storage.StorageHistory)
                        .ThenInclude(record => record.User)
                    .Include(storage => storage.Unit)
                    .FirstOrDefault(record => record.Id == id);

                if (record == null)
                    throw new EntityNotFoundException($"Unable to locate storage by id {id}");

                if (asOfDate.HasValue)
                {
                    // Narrows the already loaded history in memory. The record was not loaded as
                    // no-tracking, so this list replaces the tracked collection, but nothing here
                    // saves changes.
                    record.StorageHistory = record.StorageHistory
                        .Where(record => record.DocumentDate <= asOfDate.Value)
                        .ToList();
                }

                // The permission check needs the loaded record, so it can only run after the lookup.
                if (!authResult.HasObjectPermission(record, AuthTablePermissions.Read, locationId))
                {
                    throw new InsufficientPermissionsException();
                }

                // The view is built from the trimmed history, so it holds only entries up to
                // asOfDate when one is given.
                storageView = new StorageWithHistoryView(record);

                // With no asOfDate the cut-off is tomorrow, so everything up to and including
                // today is counted. Both queries end at 23:59:59 of that day, as the stock
                // functions count it, so the ticket history and the stock totals agree.
                var endOfDay = (asOfDate ?? DateTime.Now.AddDays(1)).Date.AddDays(1).AddSeconds(-1);
                // The single-item overload fills the same view instance in place, so its return
                // value is not needed here.
                if (includeAdjustmentHistory) await PopulateStorageAmountAsync(storageView, w8Ctx, endOfDay);
                if (includeTicketHistory) storageView = await GetStorageTicketHistory(storageView, w8Ctx, endOfDay);
            }

            return Ok(storageView);
        }

        #region Supporting Methods
        /// <summary>
        /// Wraps one view in a list so both overloads share the same query. The list is never
        /// empty, so First returns that same, now populated, instance.
        /// </summary>
        private async Task<StorageView> PopulateStorageAmountAsync(StorageView storageView, WeighingSystemContext w8Ctx, DateTime? endDate = null)
        {
            var storageViews = await this.PopulateStorageAmountAsync(new List<StorageView> { storageView }, w8Ctx, endDate);
            return storageViews.First();
        }
        /// <summary>
        /// Fills AmountIn, AmountOut, CurrentStock and StartDate on each view in place and returns
        /// the same list.
        /// </summary>
        private async Task<List<StorageView>> PopulateStorageAmountAsync(List<StorageView> storageViews, WeighingSystemContext w8Ctx, DateTime? endDate = null)
        {
            // A missing end date defaults to tomorrow. Only the date part is used below, because
            // the format pins the time to 23:59:59.
            endDate ??= DateTime.Now.AddDays(1);

            // No storages means nothing to look up, and an empty IN list is not valid SQL.
            if (storageViews.Count == 0)
                return storageViews;

            // One round trip covers all storages: ids 3, 7 and 12 become "IN (3,7,12)", and each
            // stock function is evaluated per storage at the same cut-off.
            var query = "SELECT _storage.ID AS StorageID" +
                $", dbo.Fn_StockInOnDate(_storage.ID, '{endDate:yyyy-MM-dd 23:59:59}') AS AmountIn " +
                $", dbo.Fn_StockOutOnDate(_storage.ID, '{endDate:yyyy-MM-dd 23:59:59}') AS AmountOut " +
                $", dbo.Fn_StockOnDate(_storage.ID, '{endDate:yyyy-MM-dd 23:59:59}') AS CurrentStock " +
                ", (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = _storage.ID AND DocumentType IN (0, 1)) AS StartDate " +
                "FROM Storages AS _storage WHERE ID IN (" + string.Join(",", storageViews.Select(itm => itm.Id)) + ")";

            // The query reuses the context's connection instead of opening a second one; it is
            // only opened when the context has not already opened it.
            var conn = w8Ctx.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Rows are matched back to views by id; a row whose id has no view is skipped.
                int storageId = int.Parse(reader["StorageID"].ToString());
                var storageView = storageViews.FirstOrDefault(itm => itm.Id == storageId);
                if (storageView != null)
                {
                    decimal amountIn = 0;
                    decimal amountOut = 0;
                    decimal currentStock = 0;
                    DateTime startDate = DateTime.MinValue;

                    // A NULL column reads as an empty string, so parsing fails and the figure
                    // stays 0, or DateTime.MinValue for StartDate. Parsing uses the current
                    // culture.
                    decimal.TryParse(reader["AmountIn"].ToString(), out amountIn);
                    decimal.TryParse(reader["AmountOut"].ToString(), out amountOut);
                    decimal.TryParse(reader["CurrentStock"].ToString(), out currentStock);
                    DateTime.TryParse(reader["StartDate"].ToString(), out startDate);

                    storageView.AmountIn = amountIn;
                    storageView.AmountOut = amountOut;
                    storageView.CurrentStock = currentStock;
                    storageView.StartDate = startDate;
                }
            }
            return storageViews;
        }
        /// <summary>
        /// Adds one entry per order line on this storage, covering cash-status, non-deleted orders
        /// whose ticket date falls between the earliest opening or receipt date and endDate.
        /// </summary>
        private async Task<StorageWithHistoryView> GetStorageTicketHistory(StorageWithHistoryView storageView, WeighingSystemContext w8Ctx, DateTime? endDate = null)
        {
            // The declared @StartDate is the earliest opening or receipt date; if no such row exists
            // it stays NULL and BETWEEN matches nothing, giving an empty ticket list.
            var query = $"DECLARE @StartDate DATETIME = (SELECT MIN(DocumentDate) FROM StorageHistory WHERE StorageID = {storageView.Id} AND DocumentType IN (0, 1)); " +
                "SELECT _order.ID AS TicketId " +
                ",_order.DepRunningNo AS TicketNumber " +
                ",_order.DepartmentId AS DepartmentID " +
                ",(SELECT TOP(1) [Name] FROM Departments WHERE ID = _order.DepartmentID) AS DepartmentName " +
                ",(CASE WHEN _order.DeliveryDate IS NOT NULL THEN _order.DeliveryDate ELSE _order.S2_DateTime END) AS TicketDate " +
                ",(CASE WHEN _order.Direction = " + (int)OrderDirections.IN + " THEN 'IN' ELSE 'OUT' END) AS Direction " +
                ",(CASE WHEN _orderLine.M3Stk <> 0 THEN _orderLine.M3Stk ELSE ABS(_orderLine.S1_Weight - _orderLine.S2_Weight - _orderLine.AdjustmentWeight) END) AS Amount " +
                "FROM OrderLines AS _orderLine " +
                "LEFT JOIN Orders AS _order ON _orderLine.OrderID = _order.ID " +
                "WHERE " +
                    " _order.Status = " + (int)OrderStatuses.CASH + " " +
                    "AND _order.RecordDeleted = 0 " +
                    "AND (CASE WHEN _order.DeliveryDate IS NOT NULL THEN _order.DeliveryDate ELSE _order.S2_DateTime END) BETWEEN @StartDate AND @EndDate " +
                    $"AND _orderLine.StorageID = {storageView.Id} ";
            var conn = w8Ctx.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open)
            {
                await conn.OpenAsync();
            }
            using var cmd = conn.CreateCommand();
            cmd.CommandText = query;
            // The end date goes in as a parameter. A null endDate sends DBNull, and then BETWEEN
            // matches no rows.
            var endDateParameter = cmd.CreateParameter();
            endDateParameter.ParameterName = "@EndDate";
            endDateParameter.Value = (object)endDate ?? DBNull.Value;
            cmd.Parameters.Add(endDateParameter);
            using var reader = await cmd.ExecuteReaderAsync();

            // With no rows, TicketHistory is left exactly as the view had it.
            if (!reader.HasRows)
            {
                return storageView;
            }
            while (await reader.ReadAsync())
            {
                DateTime historyDate = DateTime.MinValue;
                DateTime.TryParse(reader["TicketDate"].ToString(), out historyDate);

                decimal amount = 0;
                decimal.TryParse(reader["Amount"].ToString(), out amount);
                // The list is created on the first row, so a view that already has entries keeps
                // them and gets new ones appended.
                storageView.TicketHistory ??= new();
                storageView.TicketHistory.Add(new StorageTicketHistoryView
                {
                    TicketId = int.Parse(reader["TicketId"].ToString()),
                    TicketNumber = int.Parse(reader["TicketNumber"].ToString()),
                    DepartmentID = int.Parse(reader["DepartmentID"].ToString()),
                    DepartmentName = reader["DepartmentName"].ToString(),
                    TicketDate = historyDate,
                    Amount = amount,
                    Direction = reader["Direction"].ToString(),
                });
            }

            return storageView;
        }
        #endregion
    }
}
