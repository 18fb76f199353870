using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json.Linq;
using PelraRio.Common;
using PelraRio.Common.BOExtensions;
using PelraRio.Common.Helpers.Graphql;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.NotEntities;
using PelraRio.NotEntities.Scaleit;
using PelraRio.SQL.Databases.WeighingSystem;
using System.Data;
using System.Data.SqlClient;
using Orders = PelraRio.SQL.Databases.WeighingSystem.Orders;

namespace PelraRio.Controllers.Telretia
{
    /// <summary>
    /// Every report route below is relative to this prefix and returns JSON.
    /// </summary>
    [Route("api/scaleit/v1/reports")]
    [ApiExplorerSettings(GroupName = "ScaleitV1")]
    [Produces("application/json")]
    [FormatFilter]
    public partial class ScaleitReportsController : Controller
    {
        #region Get Api Methods

        #region On Site

        /// <summary>
        /// Gets On Site Report
        /// </summary>
        [HttpPost]
        [Route("onSite/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OnSiteReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OnSiteReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OnSiteReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OnSiteReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OnSiteReport>>), 500)]
        public async Task<IActionResult> GetOnSiteReport([FromBody] GraphArgs graphArgs)
        {
            // Each handler runs its synchronous report work on a thread-pool thread and awaits it,
            // so the request thread is free while the work runs.
            return await Task.Run(() =>
            {
                // The security context is built from the current request. Its Context is the
                // database context every query in this handler uses.
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);
                // Paging, filtering and the shape of the On Site rows are decided in the
                // representation helper. This handler only wraps the helper's result in a 200
                // response.
                return Ok(ExternalXMLRepresentations.GetOnSiteReport(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion

        #region IncomingSiteApproved
        /// <summary>
        /// Gets IncomingSiteApproved Report
        /// </summary>
        [HttpPost]
        [Route("IncomingSiteApproved/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<IncomingSiteApproved>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<IncomingSiteApproved>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<IncomingSiteApproved>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<IncomingSiteApproved>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<IncomingSiteApproved>>), 500)]
        public async Task<IActionResult> GetIncomingSiteApproved([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);

                // Incoming approved loads come from the representation helper, with the request's
                // paging arguments and this request's database context.
                return Ok(ExternalXMLRepresentations.GetIncomingSiteApproved(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion

        #region OutGoing SIte approved
        /// <summary>
        /// Gets Outgoing Site  Approved Report
        /// </summary>
        [HttpPost]
        [Route("OutgoingSiteApproved/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OutgoingSiteApproved>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OutgoingSiteApproved>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OutgoingSiteApproved>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OutgoingSiteApproved>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OutgoingSiteApproved>>), 500)]
        public async Task<IActionResult> GetOutgoingSiteApproved([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);

                // Outgoing approved loads come from the representation helper in the same way as
                // the incoming ones.
                return Ok(ExternalXMLRepresentations.OutGoingSiteApproved(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion


        #region  Scrap Weighing
        /// <summary>
        /// Gets Manual Weight Report
        /// </summary>
        [HttpPost]
        [Route("ManualWeightReport/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ManualWeightReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ManualWeightReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ManualWeightReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ManualWeightReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ManualWeightReport>>), 500)]
        public async Task<IActionResult> GetManualWeightReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);

                // Manual weighing rows come from the representation helper, with the request's
                // paging arguments.
                return Ok(ExternalXMLRepresentations.ManualWeightReport(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion


        #region  Orders
        /// <summary>
        /// Gets Orders Report
        /// </summary>
        [HttpPost]
        [Route("OrdersReport/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersReport>>), 500)]
        public async Task<IActionResult> GetOrdersReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);

                // Converts stored unit prices for the report, using the same database context as
                // the query.
                TelretiaConversions conversions = new TelretiaConversions(appSecurityCon.Context);

                // Builds one report row from an order and one of its lines. An order with several
                // lines therefore appears once per line.
                var createReportRow = (Orders m, OrderLines ol) =>
                {
                    // S1Weight always holds the larger of the two line weights and S2Weight the
                    // smaller, whatever order they were recorded in. For example, S1 = 12000 and
                    // S2 = 18000 give S1Weight 18000 and S2Weight 12000.
                    return new
                    {
                        Id = m.Id,
                        RecordCreated = m.RecordCreated.ToUniversalTime(),
                        RecordEdited = m.RecordEdited.ToUniversalTime(),
                        RecordDeleted = m.RecordDeleted,
                        Status = m.Status,
                        DepRunningNo = m.DepRunningNo,
                        ClientName = m.ClientName,
                        ClientId = m.ClientId,
                        SupplierName = m.SupplierName,
                        SupplierId = m.SupplierId,
                        HaulierName = m.HaulerName,
                        HaulierId = m.HaulierId,
                        VehicleDriver = m.VehicleDriver,
                        VehicleRefNo = m.VehicleRefNo,
                        VehicleId = m.VehicleId,
                        VehicleRegNo = m.VehicleRegNo,
                        ProjectId = m.ProjectId,
                        ProjectName = m.ProjectName,
                        ProjectRefNo = m.ProjectRefNo,
                        ProjectAddress1 = m.ProjectAddress1,
                        ProjectAddress2 = m.ProjectAddress2,
                        ZoneId = m.ZoneId,
                        ZoneKm = m.ZoneKm,
                        Custom1 = m.Custom1,
                        Custom2 = m.Custom2,
                        Custom3 = m.Custom3,
                        Custom4 = m.Custom4,
                        Custom5 = m.Custom5,
                        FinishedDateTime = m.FinishedDateTime == null ? null : ((DateTime)m.FinishedDateTime).ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                        DeliveryDate = m.DeliveryDate == null ? null : ((DateTime)m.DeliveryDate).ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                        Notes = m.Notes,
                        TicketNo = "Ticket_" + m.Id + ".pdf",
                        S1Weight = ol.S1Weight >= ol.S2Weight ? ol.S1Weight : ol.S2Weight,
                        S2Weight = ol.S1Weight > ol.S2Weight ? ol.S2Weight : ol.S1Weight,
                        NetWeight = Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight)),
                        BaseAmount = ol.BaseAmount,
                        Adjustment = ol.BaseAmount * (1 + ol.Vatpercent / 100),
                        ProductGroupRefNo = ol.Product != null && ol.Product.ProductGroup != null && ol.Product.ProductGroup.RefNo == 2 ? Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight)) / 2000 * 1.25M + ol.BaseAmount * (1 + ol.Vatpercent / 100) : ol.BaseAmount * (1 + ol.Vatpercent / 100),
                        ProductName = ol.ProductName == null ? string.Empty : ol.ProductName,
                        ProductId = ol.ProductId == null ? 0 : ol.ProductId,
                        ProductUnitPrice = ol.ProductUnitPrice == null ? 0 : conversions.PriceFromDefaultMU((decimal)ol.ProductUnitPrice, ol.Product?.Unit),
                        DepartmentId = m.DepartmentId
                    };
                };


                // Only lines that are not deleted and were created in the last three months count.
                // The cutoff is taken from server local time at query time. The inner join drops
                // any line whose OrderId matches no order.
                var results = appSecurityCon.Context.OrderLines
                   .Include(ol => ol.Product)
                   .Where(r => r.RecordDeleted != true && r.RecordCreated >= DateTime.Now.AddMonths(-3))
                   .Join(
                       appSecurityCon.Context.Orders,
                       ol => ol.OrderId,
                       o => o.Id,
                       (ol, o) => new
                       {
                           orderLines = ol,
                           order = o
                       })
                   .AsEnumerable()
                   .Select(p => createReportRow(p.order, p.orderLines))
                   .OrderByDescending(row => row.Id).AsQueryable().ToSeekable2(null, graphArgs.QueryData, appSecurityCon.Context, null, reverseOrder: true);

                // The paged result is returned as-is in a 200 response.
                return Ok(results);
            });


        }
        #endregion

#if SCALEIT_FOREIGN_MODEL
        #region OrdersInProgress
        /// <summary>
        /// Gets orders in progress
        /// </summary>
        [HttpGet]
        [Route("OrdersInProgress/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersInProgressReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersInProgressReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersInProgressReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersInProgressReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<OrdersInProgressReport>>), 500)]
        public async Task<IActionResult> GetOrdersInProgressReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);

                // Only open, non-deleted orders are listed. Orders without a FinishedDateTime
                // are included, so the FinishedDateTime null check below may yield null.
                var orders = appSecurityCon.Context.Orders
                   .Include(u => u.User)
                   .Where(o => o.RecordDeleted != true && o.Status == OrderStatuses.Open)
                   .Select(o => new OrdersInProgressReport
                   {
                       Id = o.Id,
                       RecordCreated = o.RecordCreated.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                       Status = o.Status,
                       DepRunningNo = o.DepRunningNo,
                       UserFullName = o.User.Name + " " + o.User.Surname,
                       TicketNo = o.TicketNo,
                       ClientName = o.ClientName,
                       SupplierName = o.SupplierName,
                       HaulierName = o.HaulerName,
                       VehicleDriver = o.VehicleDriver,
                       VehicleRefNo = o.VehicleRefNo,
                       VehicleRegNo = o.VehicleRegNo,
                       ProjectId = o.ProjectId,
                       ProjectName = o.ProjectName,
                       ProjectRefNo = o.ProjectRefNo,
                       FinishedDateTime = o.FinishedDateTime == null ? null : ((DateTime)o.FinishedDateTime).ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                       DeliveryDate = o.DeliveryDate == null ? null : ((DateTime)o.DeliveryDate).ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'"),
                       Notes = o.Notes

                   });
                // The query itself is returned, so it runs when the response is serialized. No
                // paging arguments are applied.
                return Ok(orders);

            });

        }
        #endregion
#endif

#if SCALEIT_FOREIGN_MODEL
        #region  Connected Devices
        /// <summary>
        /// Gets Connected Devices Report
        /// </summary>
        [HttpPost]
        [Route("connectedDevices/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ConnectedDevicesReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ConnectedDevicesReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ConnectedDevicesReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ConnectedDevicesReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<ConnectedDevicesReport>>), 500)]
        public async Task<IActionResult> GetConnectedDeviceReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);


                // Connected device rows come from the representation helper, with the request's
                // paging arguments.
                return Ok(ExternalXMLRepresentations.ConnectedDevices(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion
#endif

        #region  Duplication Error
        /// <summary>
        /// Gets Duplication Weigjhing Report
        /// </summary>
        [HttpPost]
        [Route("duplicationError/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<DuplicationWeighingReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<DuplicationWeighingReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<DuplicationWeighingReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<DuplicationWeighingReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<DuplicationWeighingReport>>), 500)]
        public async Task<IActionResult> GetDuplicateWeighingReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);


                // Duplicate weighing rows come from the representation helper, with the request's
                // paging arguments.
                return Ok(ExternalXMLRepresentations.DuplicationWeighing(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion

#if SCALEIT_FOREIGN_MODEL
        #region  Failed Orders  WeighingError
        /// <summary>
        /// Gets Failed Orders Weigjhing Report
        /// </summary>
        [HttpPost]
        [Route("failedOrders/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<FailedWeighingsReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<FailedWeighingsReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<FailedWeighingsReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<FailedWeighingsReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<FailedWeighingsReport>>), 500)]
        public async Task<IActionResult> GetFailedOrdersReport([FromBody] GraphArgs graphArgs)
        {
            // This parameter binds from the JSON body, as on the other report endpoints.
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);


                // Failed weighing rows come from the representation helper, with the request's
                // paging arguments.
                return Ok(ExternalXMLRepresentations.FailedOrdersError(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion
#endif

#if SCALEIT_FOREIGN_MODEL
        #region  Queue Errors 
        /// <summary>
        /// Gets Queue Errors Weighing Report
        /// </summary>
        [HttpPost]
        [Route("queueErrors/getPagedData")]
        [ApiExplorerSettings(IgnoreApi = false)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<QueueErrorsReport>>), 200)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<QueueErrorsReport>>), 400)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<QueueErrorsReport>>), 401)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<QueueErrorsReport>>), 403)]
        [ProducesResponseType(typeof(PagedApiResponse<RecordPayload<QueueErrorsReport>>), 500)]
        public async Task<IActionResult> GetQueueErrorReport([FromBody] GraphArgs graphArgs)
        {
            return await Task.Run(() =>
            {
                ApplicationSecurityContext appSecurityCon = new ApplicationSecurityContext(base.HttpContext);


                // Queue error rows come from the representation helper, with the request's paging
                // arguments.
                return Ok(ExternalXMLRepresentations.QueueErrorsReport(graphArgs, appSecurityCon.Context));
            });
        }
        #endregion
#endif

        #endregion
    }
}
