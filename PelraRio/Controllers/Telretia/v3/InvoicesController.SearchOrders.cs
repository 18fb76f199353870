/*
 * Searches invoice orders for one location, either by invoice number or by department and date
 * range, and returns every match in one unpaged result. The request is authorized first, and then
 * a per-location context is opened and the target database version is checked. The base order
 * query is then built, a department is settled for price settings, and the query is narrowed by
 * entity ids and read permissions. Each order is projected into a view priced with those settings.
 * All queries run inside the using block, before the context is disposed.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.BOExtensions.Managers;
using PelraRio.Common.BOExtensions.ViewModels;
using PelraRio.Common.Helpers;
using PelraRio.Common.Models;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.Security;
using PelraRio.Security.Extensions;
using PelraRio.SQL.Databases.WeighingSystem;
using Swashbuckle.AspNetCore.Swagger;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace PelraRio.Controllers.Telretia.v3
{
    public partial class InvoicesController : ControllerBase
    {
        [HttpGet("SearchOrders")]
        public async Task<IActionResult> GetAll(int locationId, [FromQuery] int? departmentId, [FromQuery] DateTime? fromDate, [FromQuery] DateTime? toDate, [FromQuery] List<int> entityIds, [FromQuery] string invoiceNumber)
        {
            var authResult = await this._ixdero.AuthSvc.AuthorizeAsync(this.Request, locationId: locationId, true);

            // Without an invoice number, the department and both dates are required. With one,
            // they may be left out.
            if (string.IsNullOrEmpty(invoiceNumber))
            {
                if (!departmentId.HasValue || !fromDate.HasValue || !toDate.HasValue)
                    throw new InvalidInputException("Must specify DepartmentId, FromDate and ToDate in the query string to complete this request");
            }

            SearchResultsView<InvoiceOrderView> result = null;

            using (var w8Context = this._ixdero.CreateW8Context(locationId: locationId, true))
            {
                var targetDBSupported = this.TargetDBSupported(w8Context);

                // A null support result lets the request go on. Only an explicit false stops it.
                if (targetDBSupported?.IsSupported == false)
                    throw new NotSupportedException("Target database does not support this version. Please use the `SupportCheck` endpoint for more details");

                var orderQuery = this.BuildOrderQuery(w8Context, InvoiceTypes.None, departmentId, fromDate, toDate, invoiceNumber);

                // An invoice-number search may come without a department, so the department of the
                // first matching order is used to pick price settings. If nothing matches,
                // an empty result is returned.
                if (!departmentId.HasValue)
                {
                    // This runs the query once, just to read a department id. A second query below
                    // fetches the results.
                    var sampleOrder = await orderQuery.FirstOrDefaultAsync();

                    departmentId = sampleOrder?.DepartmentId;

                    if (!departmentId.HasValue)
                        return this.Ok(new SearchResultsView<InvoiceOrderView>()
                        {
                            MetaData = new ResultsMetaView()
                            {
                                PageNumber = 1,
                                PageSize = 0,
                                TotalResults = 0,
                                RecordsReturned = 0
                            },
                            Results = Array.Empty<InvoiceOrderView>()
                        });
                }

                // The settings are loaded once and shared by every view built in the projection
                // below.
                var priceSettings = new AppSettingsManager(w8Context)
                                        .GetPriceCalcSettings(departmentId: departmentId.Value, false);

                // A null or empty list leaves the query unchanged. Otherwise only orders whose Id
                // is in the list are kept.
                if (!entityIds.IsNullOrEmpty())
                    orderQuery = orderQuery.Where(order => entityIds.Contains(order.Id));

                if (!string.IsNullOrEmpty(invoiceNumber))
                {
                    // For an invoice-number search, permission is checked once against the first
                    // non-deleted invoice with that number, rather than by filtering orders row by
                    // row. That invoice is passed on as found, even when nothing matched.
                    var invoice = await w8Context.Invoices.FirstOrDefaultAsync(inv => inv.InvoiceNumber == invoiceNumber && inv.RecordDeleted != true);

                    if (!authResult.HasObjectPermission(invoice, AuthTablePermissions.Read, locationId))
                    {
                        throw new InsufficientPermissionsException();
                    }
                }
                else
                    orderQuery = orderQuery.ApplyAuthFilters(authResult, locationId);

                // The count and the projection are separate database queries. The count fills
                // every metadata field on page 1 because all matches are returned at once, so 7
                // matches give a page size, total and returned count of 7.
                var results = await orderQuery.CountAsync();

                result = new SearchResultsView<InvoiceOrderView>()
                {
                    MetaData = new ResultsMetaView()
                    {
                        PageNumber = 1,
                        PageSize = results,
                        TotalResults = results,
                        RecordsReturned = results
                    },
                    Results = await orderQuery.Select(order => new InvoiceOrderView(order, priceSettings)).ToArrayAsync()
                };
            }

            // Every early exit from the using block either returns or throws, so result is set by
            // this point.
            return this.Ok(result);
        }
    }
}
