/*
 * Serves five GET report endpoints. Each one reads orders whose order date falls in a requested
 * range of days and joins them to their order lines, and two endpoints also join sites. It
 * flattens every match into a wide row of upper-case report columns and returns one page of those
 * rows as JSON. Each action opens its own DatabaseContext, builds one LINQ chain, passes it
 * through the shared extension steps HasQueryParameters, Embed and GetPagedResults in varying
 * combinations with the same query-parameter object, and awaits JsonifyAsync on the outcome. Three
 * endpoints group on every output column to collapse repeated rows, and two of those switch to
 * in-memory processing before grouping.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using PelraRio.API_MiddleWare;
using PelraRio.API_Models.Scaleit.Scaleit_Report;
using PelraRio.Common.BOExtensions;
using PelraRio.ErrorHandling;
using PelraRio.Security;
using PelraRio.SQL.Databases.WeighingSystem;
using static PelraRio.Common.Common;

namespace PelraRio.Controllers.Telretia
{

    public partial class ScaleitReportsController : Controller
    {
        /// <summary>
        /// Builds the general report: one output row per distinct combination of an order's columns
        /// and the asset type of its lines, for orders in the requested window, including orders
        /// with no lines. The grouping key holds every projected column, so it works like a
        /// DISTINCT. For example, an order with three lines, two with asset code 5 and one with
        /// code 7, becomes two rows, and an order without lines becomes one row with asset ID 0.
        /// SITE_PROGRAM_TYPES_ID is taken from the query parameters, so it and the constant empty
        /// columns are the same on every row and never split a group.
        /// </summary>
        [HttpGet]
        [Route("")]
        public async Task<JsonifyResult> GetScaleitReports([FromQuery] GetScaleitReportsQueryParameters queryParameters)
        {
            // A fresh context is created for each request and is not shared with the other
            // actions. The return statement sits inside the using block, so disposal happens only
            // after the awaited JsonifyAsync call has finished. Any part of results that is still
            // bound to the context can therefore be read while the context is open. If the return
            // were moved below the block, a still-deferred result would be enumerated against a
            // disposed context.
            using (DatabaseContext databaseContext = new DatabaseContext())
            {
                // Only date parts are compared, so the window covers whole days inclusively: an
                // order placed late on the EndDate day qualifies, and one placed just after
                // midnight the following day does not. A null IsDispatched makes the second
                // condition true for every order, while true or false keeps only orders with that
                // flag. GroupJoin followed by SelectMany over DefaultIfEmpty is a left outer join,
                // so orders without lines survive with a null line. A line whose OrdersFid is null
                // gets key 0 and can only attach to an order whose Id is 0. ASSET_TYPES_ID
                // converts the asset type's Code to an int, and becomes 0 when no line matched.
                var results = databaseContext
                    .Orders
                    .Where(x => x.DateTimeOrder.Date >= queryParameters.StartDate.Date && x.DateTimeOrder.Date <= queryParameters.EndDate.Date
                    && (!queryParameters.IsDispatched.HasValue || x.IsDispatched == queryParameters.IsDispatched))
                    .GroupJoin(databaseContext.OrderLines,
                                    order => new { order.Id },
                                    lines => new { Id = lines.OrdersFid ?? 0 },
                              (order, lines) => new { order, lines })
                    .SelectMany(joined => joined.lines.DefaultIfEmpty(),
                                    (joined, line) => new 
                                    {
                                        ORDERS_ID = joined.order.Id,
                                        WSO_START_DATE_TIME = joined.order.DateTimeOrder.Date,
                                        WSO_END_DATE_TIME = joined.order.DateTimeCompleted.Date,
                                        WSO_IS_DISPATCHED = joined.order.IsDispatched,

                                        SITES_ID = joined.order.SitesId,
                                        SITES_NAME = joined.order.SitesName,
                                        SITES_CODE = joined.order.SitesCode,

                                        SITE_PROGRAM_TYPES_ID = queryParameters.SiteProgramTypeId,
                                        SITE_PROGRAM_TYPES_CODE = joined.order.SiteProgramTypesCode,
                                        SITE_PROGRAM_TYPES_NAME = joined.order.SiteProgramTypesName,

                                        ASSET_TYPES_ID = line != null ? Convert.ToInt32(line.AssetRequisition.AssetType.Code) : 0,
                                        ASSET_TYPES_NAME = line.AssetRequisition.AssetType.Name,
                                        ASSET_TYPES_CODE = line.AssetRequisition.AssetType.Code,

                                        ORDER_TYPES_ID = joined.order.OrderMake.Id,
                                        ORDER_TYPES_NAME = joined.order.OrderMake.Name,
                                        ORDER_TYPES_CODE = joined.order.OrderMake.Code,

                                        WSO_STOCK_PERSONS_NAME = joined.order.DriverName,
                                        WSO_STOCK_PERSONS_SURNAME = "",

                                        ORDER_CLIENTS_ID = joined.order.AccountsId,
                                        ORDER_CLIENTS_NAME = joined.order.AccountsName,
                                        ORDER_CLIENTS_CODE = joined.order.AccountsCode,

                                        WSO_SOLD_TO_PARTY_CODE = joined.order.DestinationGlobalPartiesCode ?? "Don't see this in spec",

                                        WSO_SHIP_TO_PARTY_ID = joined.order.DestinationGlobalPartiesId,
                                        WSO_SHIP_TO_PARTY_NAME = joined.order.DestinationGlobalPartiesName,
                                        WSO_SHIP_TO_PARTY_CODE = joined.order.DestinationGlobalPartiesCode,

                                        WSO_INHAUL_TIPPING_POINTS_ID = joined.order.HaulierInhaulGlobalPartiesId,
                                        WSO_INHAUL_TIPPING_POINTS_NAME = joined.order.HaulierInhaulGlobalPartiesName,
                                        WSO_INHAUL_TIPPING_POINTS_CODE = joined.order.HaulierInhaulGlobalPartiesCode,

                                        WSO_OUTHAUL_TIPPING_POINTS_ID = joined.order.CustomerOutHaulGlobalPartiesId,
                                        WSO_OUTHAUL_TIPPING_POINTS_NAME = joined.order.CustomerOutHaulGlobalPartiesName,
                                        WSO_OUTHAUL_TIPPING_POINTS_CODE = joined.order.CustomerOutHaulGlobalPartiesCode,

                                        WSO_EXCSP_ID = default(int?),
                                        WSO_EXCSP_NAME = "",
                                        WSO_EXCSP_CODE =  "",

                                        WSO_NWOHSP_ID = default(int?),
                                        WSO_NWOHSP_NAME = "",
                                        WSO_NWOHSP_CODE = "",

                                        WSO_SORTIP_NAME = "",
                                        WSO_SORTIP_SURNAME = "",

                                        WSO_CANCELLED = joined.order.IsCancelled,

                                        WSO_COMPLETED_BY_USER_NAME = "",
                                        WSO_COMPLETED_BY_USER_SURNAME = "",

                                        ORDERS_SITES_CLOSED_ID = joined.order.SitesId,

                                        WSO_CLOSED = joined.order.IsClosed,

                                        WSO_CLOSED_BY_USER_NAME = "",
                                        WSO_CLOSED_BY_USER_SURNAME = "",

                                        WSO_BEFORE_HIDE_DATE_TIME = joined.order.BeforeHideDateTime,

                                        WSO_NET_QUANTITY_TONNES = joined.order.NetQuantityTonnes,
                                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES = joined.order.DispatchedDpnfPlateQuantityTonnes,

                                        WSO_NET_QUANTITY_UNITS = joined.order.NetQuantityUnits,
                                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS = joined.order.DispatchedDpnfPlateQuantityUnits,

                                        WSO_NET_QUANTITY_M3 = joined.order.NetQuantityM3,
                                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3 = joined.order.DispatchedDpnfPlateQuantityM3,

                                        WSO_DELIVERY_TICKET_NUMBER = joined.order.IrisReference,
                                        WSO_DELIVERY_ID = joined.order.IriseId,

                                        WSO_NO_OF_DESPATCHED_DELIVERY_NOTES = "",

                                        WSO_INCLUDES_RECYCLED_SCREENED_STONES = joined.order.IncludeRecycledScreenedStones,

                                        ORDERS = joined.order,
                                        ORDER_LINES = line
                                    })
                    .HasQueryParameters(queryParameters)
                    .GroupBy(left => new
                    {
                        left.ORDERS_ID,
                        left.SITES_ID,
                        left.SITES_NAME,
                        left.SITES_CODE,
                        left.SITE_PROGRAM_TYPES_ID,
                        left.SITE_PROGRAM_TYPES_CODE,
                        left.SITE_PROGRAM_TYPES_NAME,
                        left.ASSET_TYPES_ID,
                        left.ASSET_TYPES_NAME,
                        left.ASSET_TYPES_CODE,
                        left.ORDER_TYPES_ID,
                        left.ORDER_TYPES_NAME,
                        left.ORDER_TYPES_CODE,
                        left.WSO_STOCK_PERSONS_NAME,
                        left.WSO_STOCK_PERSONS_SURNAME,
                        left.ORDER_CLIENTS_ID,
                        left.ORDER_CLIENTS_NAME,
                        left.ORDER_CLIENTS_CODE,
                        left.WSO_SOLD_TO_PARTY_CODE,
                        left.WSO_SHIP_TO_PARTY_ID,
                        left.WSO_SHIP_TO_PARTY_NAME,
                        left.WSO_SHIP_TO_PARTY_CODE,
                        left.WSO_OUTHAUL_TIPPING_POINTS_CODE,
                        left.WSO_OUTHAUL_TIPPING_POINTS_NAME,
                        left.WSO_OUTHAUL_TIPPING_POINTS_ID,
                        left.WSO_INHAUL_TIPPING_POINTS_CODE,
                        left.WSO_INHAUL_TIPPING_POINTS_NAME,
                        left.WSO_INHAUL_TIPPING_POINTS_ID,
                        left.WSO_EXCSP_CODE,
                        left.WSO_EXCSP_NAME,
                        left.WSO_EXCSP_ID,
                        left.WSO_NWOHSP_CODE,
                        left.WSO_NWOHSP_NAME,
                        left.WSO_NWOHSP_ID,
                        left.WSO_SORTIP_NAME,
                        left.WSO_SORTIP_SURNAME,
                        left.WSO_COMPLETED_BY_USER_NAME,
                        left.WSO_COMPLETED_BY_USER_SURNAME,
                        left.WSO_CLOSED_BY_USER_NAME,
                        left.WSO_CLOSED_BY_USER_SURNAME,
                        left.WSO_DELIVERY_ID,
                        left.WSO_DELIVERY_TICKET_NUMBER,
                        left.ORDERS_SITES_CLOSED_ID,
                        left.WSO_IS_DISPATCHED,
                        left.WSO_START_DATE_TIME,
                        left.WSO_END_DATE_TIME,
                        left.WSO_CANCELLED,
                        left.WSO_CLOSED,
                        left.WSO_BEFORE_HIDE_DATE_TIME,
                        left.WSO_NO_OF_DESPATCHED_DELIVERY_NOTES,
                        left.WSO_INCLUDES_RECYCLED_SCREENED_STONES,
                        left.WSO_NET_QUANTITY_TONNES,
                        left.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES,
                        left.WSO_NET_QUANTITY_UNITS,
                        left.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS,
                        left.WSO_NET_QUANTITY_M3,
                        left.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3,
                    })
                    .Select(grouping => new GetScaleitReportsOutput
                    {
                        ORDERS_ID = grouping.Key.ORDERS_ID,
                        WSO_START_DATE_TIME = grouping.Key.WSO_START_DATE_TIME,
                        WSO_END_DATE_TIME = grouping.Key.WSO_END_DATE_TIME,
                        WSO_IS_DISPATCHED = grouping.Key.WSO_IS_DISPATCHED,

                        SITES_ID = grouping.Key.SITES_ID,
                        SITES_NAME = grouping.Key.SITES_NAME,
                        SITES_CODE = grouping.Key.SITES_CODE,

                        SITE_PROGRAM_TYPES_ID = grouping.Key.SITE_PROGRAM_TYPES_ID,
                        SITE_PROGRAM_TYPES_CODE = grouping.Key.SITE_PROGRAM_TYPES_CODE,
                        SITE_PROGRAM_TYPES_NAME = grouping.Key.SITE_PROGRAM_TYPES_NAME,

                        ASSET_TYPES_ID = grouping.Key.ASSET_TYPES_ID,
                        ASSET_TYPES_NAME = grouping.Key.ASSET_TYPES_NAME,
                        ASSET_TYPES_CODE = grouping.Key.ASSET_TYPES_CODE,

                        ORDER_TYPES_ID = grouping.Key.ORDER_TYPES_ID,
                        ORDER_TYPES_NAME = grouping.Key.ORDER_TYPES_NAME,
                        ORDER_TYPES_CODE = grouping.Key.ORDER_TYPES_CODE,

                        WSO_STOCK_PERSONS_NAME = grouping.Key.WSO_STOCK_PERSONS_NAME,
                        WSO_STOCK_PERSONS_SURNAME = grouping.Key.WSO_STOCK_PERSONS_SURNAME,

                        ORDER_CLIENTS_ID = grouping.Key.ORDER_CLIENTS_ID,
                        ORDER_CLIENTS_NAME = grouping.Key.ORDER_CLIENTS_NAME,
                        ORDER_CLIENTS_CODE = grouping.Key.ORDER_CLIENTS_CODE,

                        WSO_SOLD_TO_PARTY_CODE = grouping.Key.WSO_SOLD_TO_PARTY_CODE,

                        WSO_SHIP_TO_PARTY_ID = grouping.Key.WSO_SHIP_TO_PARTY_ID,
                        WSO_SHIP_TO_PARTY_NAME = grouping.Key.WSO_SHIP_TO_PARTY_NAME,
                        WSO_SHIP_TO_PARTY_CODE = grouping.Key.WSO_SHIP_TO_PARTY_CODE,

                        WSO_INHAUL_TIPPING_POINTS_ID = grouping.Key.WSO_INHAUL_TIPPING_POINTS_ID,
                        WSO_INHAUL_TIPPING_POINTS_NAME = grouping.Key.WSO_INHAUL_TIPPING_POINTS_NAME,
                        WSO_INHAUL_TIPPING_POINTS_CODE = grouping.Key.WSO_INHAUL_TIPPING_POINTS_CODE,

                        WSO_OUTHAUL_TIPPING_POINTS_ID = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_ID,
                        WSO_OUTHAUL_TIPPING_POINTS_NAME = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_NAME,
                        WSO_OUTHAUL_TIPPING_POINTS_CODE = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_CODE,

                        WSO_EXCSP_ID = grouping.Key.WSO_EXCSP_ID,
                        WSO_EXCSP_NAME = grouping.Key.WSO_EXCSP_NAME,
                        WSO_EXCSP_CODE = grouping.Key.WSO_EXCSP_CODE,

                        WSO_NWOHSP_ID = grouping.Key.WSO_NWOHSP_ID,
                        WSO_NWOHSP_NAME = grouping.Key.WSO_NWOHSP_NAME,
                        WSO_NWOHSP_CODE = grouping.Key.WSO_NWOHSP_CODE,

                        WSO_SORTIP_NAME = grouping.Key.WSO_SORTIP_NAME,
                        WSO_SORTIP_SURNAME = grouping.Key.WSO_SORTIP_SURNAME,

                        WSO_CANCELLED = grouping.Key.WSO_CANCELLED,

                        WSO_COMPLETED_BY_USER_NAME = grouping.Key.WSO_COMPLETED_BY_USER_NAME,
                        WSO_COMPLETED_BY_USER_SURNAME = grouping.Key.WSO_COMPLETED_BY_USER_SURNAME,

                        ORDERS_SITES_CLOSED_ID = grouping.Key.ORDERS_SITES_CLOSED_ID,

                        WSO_CLOSED = grouping.Key.WSO_CLOSED,

                        WSO_CLOSED_BY_USER_NAME = grouping.Key.WSO_CLOSED_BY_USER_NAME,
                        WSO_CLOSED_BY_USER_SURNAME = grouping.Key.WSO_CLOSED_BY_USER_SURNAME,

                        WSO_BEFORE_HIDE_DATE_TIME = grouping.Key.WSO_BEFORE_HIDE_DATE_TIME,

                        WSO_NET_QUANTITY_TONNES = grouping.Key.WSO_NET_QUANTITY_TONNES,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES,

                        WSO_NET_QUANTITY_UNITS = grouping.Key.WSO_NET_QUANTITY_UNITS,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS,

                        WSO_NET_QUANTITY_M3 = grouping.Key.WSO_NET_QUANTITY_M3,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3 = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3,

                        WSO_DELIVERY_TICKET_NUMBER = grouping.Key.WSO_DELIVERY_TICKET_NUMBER,
                        WSO_DELIVERY_ID = grouping.Key.WSO_DELIVERY_ID,

                        WSO_NO_OF_DESPATCHED_DELIVERY_NOTES = grouping.Key.WSO_NO_OF_DESPATCHED_DELIVERY_NOTES,

                        WSO_INCLUDES_RECYCLED_SCREENED_STONES = grouping.Key.WSO_INCLUDES_RECYCLED_SCREENED_STONES
                    })
                    .Embed(databaseContext, queryParameters)
                    .GetPagedResults(queryParameters);


                // HasQueryParameters was applied to the flattened rows before grouping, while they
                // still carried the ORDERS and ORDER_LINES entities. Those two members are left
                // out of the grouping key, so they are gone after the projection to
                // GetScaleitReportsOutput. Embed then gets the database context along with the
                // grouped rows. GetPagedResults comes last, so whatever it counts or slices is
                // report rows rather than raw order-line matches. JsonifyAsync wraps that final
                // value as the action's JsonifyResult.
                return await JsonifyAsync(results);
            }
        }


        /// <summary>
        /// Answers at the orders sub-route with one row per order and asset type, like the base
        /// endpoint, but it uses an inner Join, so orders with no order lines are dropped instead
        /// of being reported with asset ID 0. It fills more columns from the order itself. The
        /// EXCSP ID and name come from SkipType, and NWOHSP comes from AddressTypeId and
        /// AddressTypeName. SORTIP comes from the initial-set name fields, and the completed-by and
        /// closed-by user columns come from the order's name fields. ORDER_TYPES_ID here is the
        /// OrderMake Code converted to an int, and the start and end columns keep their full
        /// timestamps.
        /// </summary>
        [HttpGet]
        [Route("orders")]
        public async Task<JsonifyResult> GetScaleitReportsOrders([FromQuery] GetScaleitReportsOrdersQueryParameters queryParameters)
        {
            // Everything from AsEnumerable onward is evaluated against rows streamed from this
            // context. Enumeration, whether inside GetPagedResults or inside JsonifyAsync,
            // therefore has to finish before the using block disposes the context. Keeping the
            // awaited return inside the block guarantees that order.
            using (DatabaseContext databaseContext = new DatabaseContext())
            {
                // The date and dispatch filters match the base report, and the join key again maps
                // a null OrdersFid to 0. HasQueryParameters is applied before AsEnumerable, on
                // flattened rows that still include the ORDERS and ORDER_LINES entities.
                // AsEnumerable then ends query translation: the filtered joined rows are loaded,
                // and grouping, projection and paging run in memory, where the anonymous-type key
                // compares each member by value. Convert.ToInt32 turns SkipType, AddressTypeId,
                // the asset type Code and the OrderMake Code into the integer ID columns.
                var results = databaseContext.Orders
                    .Where(x => x.DateTimeOrder.Date >= queryParameters.StartDate.Date
                        && x.DateTimeOrder.Date <= queryParameters.EndDate.Date
                        && (!queryParameters.IsDispatched.HasValue
                        || x.IsDispatched == queryParameters.IsDispatched))
                    .Join(databaseContext.OrderLines,
                        orders => orders.Id,
                        orderLines => orderLines.OrdersFid ?? 0,
                        (orders, orderLines) => new
                        {
                            ORDERS_ID = orders.Id,
                            WSO_START_DATE_TIME = orders.DateTimeOrder,
                            WSO_END_DATE_TIME = orders.DateTimeCompleted,
                            WSO_IS_DISPATCHED = orders.IsDispatched,

                            SITES_ID = orders.SitesId,
                            SITES_NAME = orders.SitesName,
                            SITES_CODE = orders.SitesCode,

                            SITE_PROGRAM_TYPES_ID = queryParameters.SiteProgramTypeId,
                            SITE_PROGRAM_TYPES_CODE = orders.SiteProgramTypesCode,
                            SITE_PROGRAM_TYPES_NAME = orders.SiteProgramTypesName,

                            ASSET_TYPES_ID = Convert.ToInt32(orderLines.AssetRequisition.AssetType.Code),
                            ASSET_TYPES_NAME = orderLines.AssetRequisition.AssetType.Name,
                            ASSET_TYPES_CODE = orderLines.AssetRequisition.AssetType.Code,

                            ORDER_TYPES_ID = Convert.ToInt32(orders.OrderMake.Code),
                            ORDER_TYPES_CODE = orders.OrderMake.Code,
                            ORDER_TYPES_NAME = orders.OrderMake.Name,

                            WSO_STOCK_PERSONS_NAME = orders.DriverName,
                            WSO_STOCK_PERSONS_SURNAME = "",

                            ORDER_CLIENTS_ID = orders.AccountsId,
                            ORDER_CLIENTS_NAME = orders.AccountsName,
                            ORDER_CLIENTS_CODE = orders.AccountsCode,

                            WSO_SOLD_TO_PARTY_CODE = orders.DestinationGlobalPartiesCode,


                            WSO_SHIP_TO_PARTY_ID = orders.DestinationGlobalPartiesId,
                            WSO_SHIP_TO_PARTY_NAME = orders.DestinationGlobalPartiesName,
                            WSO_SHIP_TO_PARTY_CODE = orders.DestinationGlobalPartiesCode,

                            WSO_INHAUL_TIPPING_POINTS_ID = orders.HaulierInhaulGlobalPartiesId,
                            WSO_INHAUL_TIPPING_POINTS_NAME = orders.HaulierInhaulGlobalPartiesName,
                            WSO_INHAUL_TIPPING_POINTS_CODE = orders.HaulierInhaulGlobalPartiesCode,

                            WSO_OUTHAUL_TIPPING_POINTS_ID = orders.CustomerOutHaulGlobalPartiesId,
                            WSO_OUTHAUL_TIPPING_POINTS_NAME = orders.CustomerOutHaulGlobalPartiesName,
                            WSO_OUTHAUL_TIPPING_POINTS_CODE = orders.CustomerOutHaulGlobalPartiesCode,

                            WSO_EXCSP_ID = Convert.ToInt32(orders.SkipType),
                            WSO_EXCSP_NAME = orders.SkipType,

                            WSO_NWOHSP_ID = Convert.ToInt32(orders.AddressTypeId),
                            WSO_NWOHSP_NAME = orders.AddressTypeName,

                            WSO_SORTIP_NAME = orders.InitialSetName,
                            WSO_SORTIP_SURNAME = orders.InitialSetSurname,

                            WSO_CANCELLED = orders.IsCancelled,

                            WSO_COMPLETED_BY_USER_NAME = orders.CompletedName,
                            WSO_COMPLETED_BY_USER_SURNAME = orders.CompletedSurname,

                            ORDERS_SITES_CLOSED_ID = orders.SitesId,

                            WSO_CLOSED = orders.IsClosed,

                            WSO_CLOSED_BY_USER_NAME = orders.ClosedName,
                            WSO_CLOSED_BY_USER_SURNAME = orders.ClosedSurname,

                            WSO_BEFORE_HIDE_DATE_TIME = orders.BeforeHideDateTime,

                            WSO_NET_QUANTITY_TONNES = orders.NetQuantityTonnes,
                            WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES = orders.DispatchedDpnfPlateQuantityTonnes,

                            WSO_NET_QUANTITY_UNITS = orders.NetQuantityUnits,
                            WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS = orders.DispatchedDpnfPlateQuantityUnits,

                            WSO_NET_QUANTITY_M3 = orders.NetQuantityM3,
                            WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3 = orders.DispatchedDpnfPlateQuantityM3,

                            WSO_DELIVERY_TICKET_NUMBER = orders.IrisReference,
                            WSO_DELIVERY_ID = orders.IriseId,

                            WSO_INCLUDES_RECYCLED_SCREENED_STONES = orders.IncludeRecycledScreenedStones,
                            ORDERS = orders,
                            ORDER_LINES = orderLines,
                        })
                    .HasQueryParameters(queryParameters)
                    .AsEnumerable()
                    .GroupBy(groupBy => new
                    {
                        groupBy.ORDERS_ID,

                        groupBy.WSO_START_DATE_TIME,
                        groupBy.WSO_END_DATE_TIME,
                        groupBy.WSO_IS_DISPATCHED,

                        groupBy.SITES_ID,
                        groupBy.SITES_NAME,
                        groupBy.SITES_CODE,

                        groupBy.SITE_PROGRAM_TYPES_ID,
                        groupBy.SITE_PROGRAM_TYPES_CODE,
                        groupBy.SITE_PROGRAM_TYPES_NAME,

                        groupBy.ASSET_TYPES_ID,
                        groupBy.ASSET_TYPES_NAME,
                        groupBy.ASSET_TYPES_CODE,

                        groupBy.ORDER_TYPES_ID,
                        groupBy.ORDER_TYPES_NAME,
                        groupBy.ORDER_TYPES_CODE,

                        groupBy.WSO_STOCK_PERSONS_NAME,
                        groupBy.WSO_STOCK_PERSONS_SURNAME,

                        groupBy.ORDER_CLIENTS_ID,
                        groupBy.ORDER_CLIENTS_NAME,
                        groupBy.ORDER_CLIENTS_CODE,

                        groupBy.WSO_SOLD_TO_PARTY_CODE,

                        groupBy.WSO_SHIP_TO_PARTY_ID,
                        groupBy.WSO_SHIP_TO_PARTY_NAME,
                        groupBy.WSO_SHIP_TO_PARTY_CODE,

                        groupBy.WSO_INHAUL_TIPPING_POINTS_ID,
                        groupBy.WSO_INHAUL_TIPPING_POINTS_NAME,
                        groupBy.WSO_INHAUL_TIPPING_POINTS_CODE,

                        groupBy.WSO_OUTHAUL_TIPPING_POINTS_ID,
                        groupBy.WSO_OUTHAUL_TIPPING_POINTS_NAME,
                        groupBy.WSO_OUTHAUL_TIPPING_POINTS_CODE,

                        groupBy.WSO_EXCSP_ID,
                        groupBy.WSO_EXCSP_NAME,

                        groupBy.WSO_NWOHSP_ID,
                        groupBy.WSO_NWOHSP_NAME,

                        groupBy.WSO_SORTIP_NAME,
                        groupBy.WSO_SORTIP_SURNAME,

                        groupBy.WSO_CANCELLED,

                        groupBy.WSO_COMPLETED_BY_USER_NAME,
                        groupBy.WSO_COMPLETED_BY_USER_SURNAME,

                        groupBy.ORDERS_SITES_CLOSED_ID,

                        groupBy.WSO_CLOSED,

                        groupBy.WSO_CLOSED_BY_USER_NAME,
                        groupBy.WSO_CLOSED_BY_USER_SURNAME,

                        groupBy.WSO_BEFORE_HIDE_DATE_TIME,

                        groupBy.WSO_NET_QUANTITY_TONNES,
                        groupBy.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES,

                        groupBy.WSO_NET_QUANTITY_UNITS,
                        groupBy.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS,

                        groupBy.WSO_NET_QUANTITY_M3,
                        groupBy.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3,

                        groupBy.WSO_DELIVERY_TICKET_NUMBER,
                        groupBy.WSO_DELIVERY_ID,

                        groupBy.WSO_INCLUDES_RECYCLED_SCREENED_STONES,
                    })
                    .Select(grouping => new GetScaleitReportsOrdersOutput
                    {
                        ORDERS_ID = grouping.Key.ORDERS_ID,
                        WSO_START_DATE_TIME = grouping.Key.WSO_START_DATE_TIME,
                        WSO_END_DATE_TIME = grouping.Key.WSO_END_DATE_TIME,
                        WSO_IS_DISPATCHED = grouping.Key.WSO_IS_DISPATCHED,

                        SITES_ID = grouping.Key.SITES_ID,
                        SITES_NAME = grouping.Key.SITES_NAME,
                        SITES_CODE = grouping.Key.SITES_CODE,

                        SITE_PROGRAM_TYPES_ID = grouping.Key.SITE_PROGRAM_TYPES_ID,
                        SITE_PROGRAM_TYPES_CODE = grouping.Key.SITE_PROGRAM_TYPES_CODE,
                        SITE_PROGRAM_TYPES_NAME = grouping.Key.SITE_PROGRAM_TYPES_NAME,

                        ASSET_TYPES_ID = grouping.Key.ASSET_TYPES_ID,
                        ASSET_TYPES_NAME = grouping.Key.ASSET_TYPES_NAME,
                        ASSET_TYPES_CODE = grouping.Key.ASSET_TYPES_CODE,

                        ORDER_TYPES_ID = grouping.Key.ORDER_TYPES_ID,
                        ORDER_TYPES_NAME = grouping.Key.ORDER_TYPES_NAME,
                        ORDER_TYPES_CODE = grouping.Key.ORDER_TYPES_CODE,

                        WSO_STOCK_PERSONS_NAME = grouping.Key.WSO_STOCK_PERSONS_NAME,
                        WSO_STOCK_PERSONS_SURNAME = grouping.Key.WSO_STOCK_PERSONS_SURNAME,

                        ORDER_CLIENTS_ID = grouping.Key.ORDER_CLIENTS_ID,
                        ORDER_CLIENTS_NAME = grouping.Key.ORDER_CLIENTS_NAME,
                        ORDER_CLIENTS_CODE = grouping.Key.ORDER_CLIENTS_CODE,

                        WSO_SOLD_TO_PARTY_CODE = grouping.Key.WSO_SOLD_TO_PARTY_CODE,

                        WSO_SHIP_TO_PARTY_ID = grouping.Key.WSO_SHIP_TO_PARTY_ID,
                        WSO_SHIP_TO_PARTY_NAME = grouping.Key.WSO_SHIP_TO_PARTY_NAME,
                        WSO_SHIP_TO_PARTY_CODE = grouping.Key.WSO_SHIP_TO_PARTY_CODE,

                        WSO_INHAUL_TIPPING_POINTS_ID = grouping.Key.WSO_INHAUL_TIPPING_POINTS_ID,
                        WSO_INHAUL_TIPPING_POINTS_NAME = grouping.Key.WSO_INHAUL_TIPPING_POINTS_NAME,
                        WSO_INHAUL_TIPPING_POINTS_CODE = grouping.Key.WSO_INHAUL_TIPPING_POINTS_CODE,

                        WSO_OUTHAUL_TIPPING_POINTS_ID = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_ID,
                        WSO_OUTHAUL_TIPPING_POINTS_NAME = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_NAME,
                        WSO_OUTHAUL_TIPPING_POINTS_CODE = grouping.Key.WSO_OUTHAUL_TIPPING_POINTS_CODE,

                        WSO_EXCSP_ID = grouping.Key.WSO_EXCSP_ID,
                        WSO_EXCSP_NAME = grouping.Key.WSO_EXCSP_NAME,

                        WSO_NWOHSP_ID = grouping.Key.WSO_NWOHSP_ID,
                        WSO_NWOHSP_NAME = grouping.Key.WSO_NWOHSP_NAME,

                        WSO_SORTIP_NAME = grouping.Key.WSO_SORTIP_NAME,
                        WSO_SORTIP_SURNAME = grouping.Key.WSO_SORTIP_SURNAME,

                        WSO_CANCELLED = grouping.Key.WSO_CANCELLED,

                        WSO_COMPLETED_BY_USER_NAME = grouping.Key.WSO_COMPLETED_BY_USER_NAME,
                        WSO_COMPLETED_BY_USER_SURNAME = grouping.Key.WSO_COMPLETED_BY_USER_SURNAME,

                        ORDERS_SITES_CLOSED_ID = grouping.Key.ORDERS_SITES_CLOSED_ID,

                        WSO_CLOSED = grouping.Key.WSO_CLOSED,

                        WSO_CLOSED_BY_USER_NAME = grouping.Key.WSO_CLOSED_BY_USER_NAME,
                        WSO_CLOSED_BY_USER_SURNAME = grouping.Key.WSO_CLOSED_BY_USER_SURNAME,

                        WSO_BEFORE_HIDE_DATE_TIME = grouping.Key.WSO_BEFORE_HIDE_DATE_TIME,

                        WSO_NET_QUANTITY_TONNES = grouping.Key.WSO_NET_QUANTITY_TONNES,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_TONNES,

                        WSO_NET_QUANTITY_UNITS = grouping.Key.WSO_NET_QUANTITY_UNITS,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_UNITS,

                        WSO_NET_QUANTITY_M3 = grouping.Key.WSO_NET_QUANTITY_M3,
                        WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3 = grouping.Key.WSO_DISPATCHED_DPNF_PLATE_QUANTITY_M3,

                        WSO_DELIVERY_TICKET_NUMBER = grouping.Key.WSO_DELIVERY_TICKET_NUMBER,
                        WSO_DELIVERY_ID = grouping.Key.WSO_DELIVERY_ID,

                        WSO_INCLUDES_RECYCLED_SCREENED_STONES = grouping.Key.WSO_INCLUDES_RECYCLED_SCREENED_STONES,
                    })
                    .GetPagedResults(queryParameters);

                // The key includes ORDERS_ID and many order-level fields, and those fields are
                // fixed for a given order. Only the asset type fields can split one order into
                // several rows. For example, an order whose lines all carry asset code 3 becomes a
                // single row, while lines with codes 3 and 4 give two rows. The grouped rows are
                // GetScaleitReportsOrdersOutput objects built in memory, paged after grouping, and
                // wrapped by JsonifyAsync as the action result.
                return await JsonifyAsync(results);


            }

        }

        /// <summary>
        /// Answers at the scaleit sub-route with one row per order line of orders in the window.
        /// Each row carries the line's Id as WSO_ID, together with its order's site, its asset type
        /// and a volume column. This is an inner Join, so orders without lines produce nothing. The
        /// query parameters supply the date range, the optional dispatch flag and whatever
        /// HasQueryParameters and GetPagedResults read, and Embed is not applied. The three WSC
        /// reference, code-group and operation-type columns are the constant 0 on every row.
        /// </summary>
        [HttpGet]
        [Route("scaleit")]
        public async Task<JsonifyResult> GetScaleitReportsScaleit([FromQuery] GetScaleitReportsScaleitQueryParameters queryParameters)
        {
            // This is the same per-request context pattern. AsEnumerable defers the database read
            // until the chain is enumerated, so the awaited return stays inside the block and the
            // read completes before disposal.
            using (DatabaseContext databaseContext = new DatabaseContext())
            {
                // Rows come from the same date and dispatch filter and the same OrdersFid ?? 0
                // join key as the other order reports. WSC_NET_QUANTITY_M3 divides the line's
                // NetMass by 1000, so a NetMass of 25000 is reported as 25. After AsEnumerable,
                // the grouping runs in memory. The key starts with the line's Id, and the other
                // members derive from that line, its order or constants. As a result, rows for
                // different line Ids never share a group, and grouping only merges identical rows.
                var results = databaseContext.Orders
                    .Where(x => x.DateTimeOrder.Date >= queryParameters.StartDate.Date
                    && x.DateTimeOrder.Date <= queryParameters.EndDate.Date
                    && (!queryParameters.IsDispatched.HasValue
                    || x.IsDispatched == queryParameters.IsDispatched))
                    .Join(databaseContext.OrderLines,
                        orders => orders.Id,
                        orderLines => orderLines.OrdersFid ?? 0,
                        (orders, orderLines) => new {
                            WSO_ID = orderLines.Id,

                            SITES_ID = orders.SitesId,
                            SITES_NAME = orders.SitesName,
                            SITES_CODE = orders.SitesCode,

                            ASSET_TYPES_ID = Convert.ToInt32(orderLines.AssetRequisition.AssetType.Code),
                            ASSET_TYPES_CODE = orderLines.AssetRequisition.AssetType.Code,
                            ASSET_TYPES_NAME = orderLines.AssetRequisition.AssetType.Name,

                            WSC_NET_QUANTITY_M3 = orderLines.NetMass / 1000,

                            WSC_EVREVIK_END_POING_REF = 0,
                            WSC_GRAVIMETRIC_VOLUMETRIC_CODE_GROUP = 0,
                            WSC_OPERATION_TYPE = 0
                        })
                    .HasQueryParameters(queryParameters)
                    .AsEnumerable()
                    .GroupBy(groupBy => new
                    {
                        groupBy.WSO_ID,

                        groupBy.SITES_ID,
                        groupBy.SITES_NAME,
                        groupBy.SITES_CODE,

                        groupBy.ASSET_TYPES_ID,
                        groupBy.ASSET_TYPES_CODE,
                        groupBy.ASSET_TYPES_NAME,

                        groupBy.WSC_NET_QUANTITY_M3,

                        groupBy.WSC_EVREVIK_END_POING_REF,
                        groupBy.WSC_GRAVIMETRIC_VOLUMETRIC_CODE_GROUP,
                        groupBy.WSC_OPERATION_TYPE
                    })
                    .Select(grouping => new GetScaleitReportsScaleitOutput
                    {
                        WSO_ID = grouping.Key.WSO_ID,

                        SITES_ID = grouping.Key.SITES_ID,
                        SITES_NAME = grouping.Key.SITES_NAME,
                        SITES_CODE = grouping.Key.SITES_CODE,

                        ASSET_TYPES_ID = grouping.Key.ASSET_TYPES_ID,
                        ASSET_TYPES_CODE = grouping.Key.ASSET_TYPES_CODE,
                        ASSET_TYPES_NAME = grouping.Key.ASSET_TYPES_NAME,

                        WSC_NET_QUANTITY_M3 = grouping.Key.WSC_NET_QUANTITY_M3,

                        WSC_EVREVIK_END_POING_REF = grouping.Key.WSC_EVREVIK_END_POING_REF,
                        WSC_GRAVIMETRIC_VOLUMETRIC_CODE_GROUP = grouping.Key.WSC_GRAVIMETRIC_VOLUMETRIC_CODE_GROUP,
                        WSC_OPERATION_TYPE = grouping.Key.WSC_OPERATION_TYPE,
                    })
                    .GetPagedResults(queryParameters);

                // JsonifyAsync receives the paged GetScaleitReportsScaleitOutput rows.
                // GetPagedResults ran after grouping, so it works on one row per group, not on raw
                // joined rows.
                return await JsonifyAsync(results);
            }

        }

        /// <summary>
        /// Answers at the scaleit-server sub-route with a flat, ungrouped row per order and line
        /// pair, enriched with the order's site record. Unlike the first three endpoints, it
        /// applies no dispatch filter and no HasQueryParameters step; only the date window, Embed
        /// and GetPagedResults shape the result. NAVISION_COMPANIES_ID, EXTERNAL_HAULIER_ID,
        /// SITE_DRIVER_HAULIER_ID and CLIENT_DRIVER_HAULIER_ID are taken from the query parameters,
        /// so every row repeats the requested values. The context is a using declaration and is
        /// disposed when the method exits, which is after the awaited JsonifyAsync call.
        /// </summary>
        [HttpGet]
        [Route("scaleit-server")]
        public async Task<JsonifyResult> GetScaleitReportsScaleitServer([FromQuery] GetScaleitReportsScaleitServerQueryParameters queryParameters)
        {
            using DatabaseContext databaseContext = new DatabaseContext();

            // The first Join is an inner join on the order's SitesId, so an order whose SitesId
            // matches no site row is excluded entirely. SITES_CODE and SITES_NAME come from that
            // site row, while SITES_ID comes from the order. The GroupJoin and SelectMany that
            // follow form a left join to order lines, so an order with no lines still gives one
            // row, with ASSET_TYPES_ID set to 0 by the null check. An order with four lines gives
            // four rows, because nothing groups them back together. The start and end columns keep
            // only the date part.
            var results = databaseContext.Orders
                .Where(x => x.DateTimeOrder.Date >= queryParameters.StartDate.Date && x.DateTimeOrder.Date <= queryParameters.EndDate.Date)
                .Join(databaseContext.Sites,
                                order => order.SitesId,
                                site => site.Id,
                                (orders, sites) => new
                                {
                                    orders,
                                    sites
                                })
                .GroupJoin(databaseContext.OrderLines,
                    left => left.orders.Id,
                    right => right.OrdersFid ?? 0,
                    (left, right) => new
                    {
                        left.orders,
                        left.sites,
                        orderLines = right.DefaultIfEmpty()
                    })
                .SelectMany(joined => joined.orderLines.DefaultIfEmpty(),
                    (joined, line) => new
                    {
                        SITES_ID = joined.orders.SitesId,
                        SITES_CODE = joined.sites.Code,
                        SITES_NAME = joined.sites.Name,

                        NAVISION_COMPANIES_ID = queryParameters.NavisionCompaniesid,
                        ADDRESS = "",

                        WSO_ID = joined.orders.Id,

                        EXTERNAL_HAULIER_ID = queryParameters.ExternalHaulierId,
                        EXTERNAL_HAULIER_CODE = joined.orders.HaulierInhaulGlobalPartiesName,
                        EXTERNAL_HAULIER_NAME = joined.orders.HaulierInhaulGlobalPartiesName,

                        SITE_DRIVER_HAULIER_ID = queryParameters.SiteDriverHaulierId,
                        SITE_DRIVER_HAULIER_CODE = joined.orders.DriverName,
                        SITE_DRIVER_HAULIER_NAME = joined.orders.DriverSurname,

                        CLIENT_DRIVER_HAULIER_ID = queryParameters.ClientDriverHaulierId,
                        CLIENT_DRIVER_HAULIER_NAME = joined.orders.CustomerOutHaulGlobalPartiesName,

                        WSO_DELIVERY_TICKET_NUMBER = joined.orders.IrisReference,
                        WSO_START_DATE_TIME = joined.orders.DateTimeOrder.Date,
                        WSO_END_DATE_TIME = joined.orders.DateTimeCompleted.Date,

                        ASSET_TYPES_ID = line != null ? Convert.ToInt32(line.AssetRequisition.AssetType.Code) : 0,
                        ASSET_TYPES_CODE = line.AssetRequisition.AssetType.Code,
                        ASSET_TYPES_NAME = line.AssetRequisition.AssetType.Name,

                        WSO_NET_QUANTITY_TONNES = joined.orders.NetQuantityTonnes,

                        WSO_DELIVERY_ID = joined.orders.IriseId,

                        WSO_EXTERNAL_HAULIER_NAME = joined.orders.HaulierInhaulGlobalPartiesName,

                        WSO_SITE_DRIVER_HAULIER_NAME = joined.orders.DriverName,
                        WSO_SITE_DRIVER_HAULIER_SURNAME = joined.orders.DriverSurname,

                        WSO_CLIENT_DRIVER_HAULIER_NAME = joined.orders.CustomerOutHaulGlobalPartiesName,
                    })
                .Embed(databaseContext, queryParameters)
                .GetPagedResults(queryParameters);

            // Embed and GetPagedResults receive the flattened anonymous rows directly rather than
            // a named output type. Renaming or removing a member in the SelectMany projection
            // therefore changes what those steps, and JsonifyAsync after them, are given.
            return await JsonifyAsync(results);


        }


        /// <summary>
        /// Answers at the scaleit-graviniti sub-route with one flat row per order and line pair,
        /// shaped around a landfill ticket. The ticket number comes from IrisReference and its date
        /// from the date part of DateTimeInitialSet. Like scaleit-server, it joins sites, keeps
        /// orders without lines, and applies no dispatch filter, no HasQueryParameters step and no
        /// grouping. The external haulier ID, code and name here come from the order rather than
        /// the request. NAVISION_COMPANIES_ID, both driver-haulier IDs and WSC_VEHICLE_REGISTRATION
        /// repeat query parameter values.
        /// </summary>
        [HttpGet]
        [Route("scaleit-graviniti")]
        public async Task<JsonifyResult> GetScaleitReportsScaleitGraviniti([FromQuery] GetScaleitReportsScaleitGravinitiQueryParameters queryParameters)
        {
            using DatabaseContext databaseContext = new DatabaseContext();

            // The inner join to Sites removes orders with no matching site, even though no column
            // of the joined site is projected here; every site value below is read from the order.
            // Casting line.Id to int? gives WSC_ID a type that can hold null when no line matched.
            // The account fields feed both the ORDER_CLIENTS columns and the WSC order-client
            // columns, so those pairs carry identical values. For example, an order with two lines
            // gives two rows that differ only in WSC_ID and the material type columns.
            var results = databaseContext.Orders
                .Where(x => x.DateTimeOrder.Date >= queryParameters.StartDate.Date && x.DateTimeOrder.Date <= queryParameters.EndDate.Date)
                .Join(databaseContext.Sites,
                                order => order.SitesId,
                                site => site.Id,
                                (orders, sites) => new
                                {
                                    orders,
                                    sites
                                })
                .GroupJoin(databaseContext.OrderLines,
                    left => left.orders.Id,
                    right => right.OrdersFid ?? 0,
                    (left, right) => new
                    {
                        left.orders,
                        left.sites,
                        orderLines = right.DefaultIfEmpty()
                    })
                .SelectMany(joined => joined.orderLines.DefaultIfEmpty(),
                    (joined, line) => new
                    {
                        SITES_ID = joined.orders.SitesId,
                        WSC_SITE_LANDFILL_TICKET = joined.orders.IrisReference,
                        WSC_SITE_LANDFILL_TICKET_DATE_TIME = joined.orders.DateTimeInitialSet.Date,

                        NAVISION_COMPANIES_ID = queryParameters.NavisionCompaniesid,
                        ADDRESS = "",

                        WSC_ID = (int?)line.Id,

                        EXTERNAL_HAULIER_ID = joined.orders.HaulierInhaulGlobalPartiesId,
                        EXTERNAL_HAULIER_CODE = joined.orders.HaulierInhaulGlobalPartiesCode,
                        EXTERNAL_HAULIER_NAME = joined.orders.HaulierInhaulGlobalPartiesName,

                        SITE_DRIVER_HAULIER_ID = queryParameters.SiteDriverHaulierId,
                        SITE_DRIVER_HAULIER_CODE = "",
                        SITE_DRIVER_HAULIER_NAME = joined.orders.DriverSurname,


                        CLIENT_DRIVER_HAULIER_ID = queryParameters.ClientDriverHaulierId,
                        CLIENT_DRIVER_HAULIER_CODE = "",
                        CLIENT_DRIVER_HAULIER_NAME = joined.orders.CustomerOutHaulGlobalGPartiesUserName,

                        ORDER_CLIENTS_ID = joined.orders.AccountsId,
                        ORDER_CLIENTS_CODE = joined.orders.AccountsCode,
                        ORDER_CLIENTS_NAME = joined.orders.AccountsName,


                        WSC_DELIVERY_ID = joined.orders.IriseId,

                        WSC_VEHICLE_REGISTRATION = queryParameters.RegistrationCode,

                        WSC_EXTERNAL_HAULIER_NAME = joined.orders.HaulierInhaulGlobalPartiesName,

                        WSC_SITE_DRIVER_HAULIER_NAME = joined.orders.DriverName,
                        WSC_SITE_DRIVER_HAULIER_SURNAME = joined.orders.DriverSurname,

                        WSC_ORDER_CLIENT_NAME = joined.orders.AccountsName,
                        WSC_ORDER_CLIENT_PARTY_CODE = joined.orders.AccountsCode,

                        WSC_CLIENT_DRIVER_HAULIER_NAME = joined.orders.CustomerOutHaulGlobalGPartiesUserName,
                        WSC_CLIENT_DRIVER_HAULIER_SURNAME = "",

                        WSC_LOAD_SITE_NAME = joined.orders.SitesName,
                        WSC_LOAD_SITE_PARTY_CODE = joined.orders.SitesCode,

                        WSC_FINAL_DELIVERY_NAME = joined.orders.DestinationGlobalPartiesName,
                        WSC_FINAL_DELIVERY_PARTY_CODE = joined.orders.DestinationGlobalPartiesCode,

                        WSC_MATERIAL_TYPE_NAME = line.AssetRequisition.AssetType.Name,
                        WSC_MATERIAL_TYPE_CATEGORY_NAME = line.AssetRequisition.AssetType.Name,

                        WSC_CANCELLED = joined.orders.IsCancelled,
                    })
                .Embed(databaseContext, queryParameters)
                .GetPagedResults(queryParameters);

            // JsonifyAsync receives the page produced from the flattened rows. The using
            // declaration keeps the context alive until this awaited call has completed.
            return await JsonifyAsync(results);


        }

    }

}
