/*
 * Serves a GET search for a yard's invoice orders and returns every match in one unpaged result.
 * The action authorizes the request and requires either an invoice number or a department with a
 * date range. It then opens a weighing-system context for the yard and answers with a conflict if
 * that database is not supported. Next it builds the order query and narrows it by optional entity
 * ids and the caller's authorization filters. Finally it counts the orders and turns each into a
 * view using the department's price calculation settings.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using PelraRio.APIModels.Response;
using PelraRio.APIModels.Response.General;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security.Authorization;
using PelraRio.Security.Extensions;
using PelraRio.SQL;
using PelraRio.SQL.Databases.WeighingSystem;

namespace PelraRio.Controllers.Telretia.v2
{
    public partial class InvoicesController : ControllerBase
    {
        [HttpGet("SearchOrders")]
        [ProducesResponseType(typeof(SearchResultsView<W8InvoiceOrderView>),200)]
        [ProducesResponseType(typeof(SupportCheckView),409)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView),400)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView),401)]
        [ProducesResponseType(typeof(ErrorHandling.Models.ErrorResultView),403)]

        public IActionResult SearchOrders([FromRoute] int yardId, [FromQuery] int? departmentId, [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] string invoiceNumber, [FromQuery] List<int> entityIds)
        {
            // The authorization result is kept so the order query can later be limited to what
            // this caller may see.
            var authResult = _authSvc.Authorize(Request, yardId, true);

            // An invoice number alone is enough. Without one, department, from date and to date
            // are all required, so a department and from date with no to date is rejected.
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                if (!departmentId.HasValue || !fromDate.HasValue || !toDate.HasValue)
                {
                    throw new InvalidInputException(
                        "Must specify DepartmentId, FromDate and ToDate in the query string to complete this request");
                }
            }

            SearchResultsView<W8InvoiceOrderView> response = null;

            using (var context = ContextBuilder.CreateW8Context(yardId, true))
            {
                var supportCheck = TargetDBSupported(context);
                if (!supportCheck.IsSupported)
                {
                    return Conflict(supportCheck);
                }

                // The department is taken from this query before the entity id and authorization
                // filters narrow it.
                var dbOrders = BuildOrderQuery(context, InvoiceTypes.AllOrders, departmentId, fromDate, toDate, invoiceNumber);
                if (!departmentId.HasValue)
                {
                    // When searching by invoice number alone, the department comes from the first
                    // matching order.
                    departmentId = dbOrders.Select(order => order.DepartmentId).FirstOrDefault();
                }

                var priceSettingsMgr = new AppSettingsManager(context);
                var priceSettings = priceSettingsMgr.GetPriceCalcSettings(departmentId.Value, false);

                // A null or empty entityIds list applies no id filter.
                if (!CollectionHelper.IsNullOrEmpty(entityIds))
                {
                    dbOrders = dbOrders.Where(order => entityIds.Contains(order.Id));
                }
                dbOrders = dbOrders.ApplyAuthFilters(authResult, yardId);

                // Count and the Results projection each run the query against the database
                // separately.
                var ordersCount = dbOrders.Count();

                response = new SearchResultsView<W8InvoiceOrderView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = 1,
                        PageSize = ordersCount, //decided to treat this as RecordsReturned
                        TotalResults = ordersCount,
                        RecordsReturned = ordersCount,
                    },
                    Results = (from order in dbOrders
                               select new W8InvoiceOrderView(order, priceSettings)).ToArray(),
                };
            }

            return Ok(response);

        }


    }
}
