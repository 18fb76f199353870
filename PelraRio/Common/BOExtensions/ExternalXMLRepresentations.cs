using PelraRio.Common.Helpers.Graphql;
using PelraRio.NotEntities;
using PelraRio.NotEntities.Scaleit;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace PelraRio.Common.BOExtensions
{
    /// <summary>
    /// The paged Scaleit reports read from a yard's tickets (Orders and their OrderLines that are not deleted),
    /// newest ticket first, one page as GraphArgs.QueryData asks; the context is released once the page is read.
    /// </summary>
    public static class ExternalXMLRepresentations
    {
        /// <summary>
        /// Tickets not yet finished: the vehicles on site.
        /// </summary>
        public static PagedApiResponse<RecordPayload<OnSiteReport>> GetOnSiteReport(GraphArgs graphArgs, WeighingSystemContext ctx)
        {
            return ctx.Orders
                .Where(o => o.RecordDeleted != true && o.FinishedDateTime == null)
                .OrderByDescending(o => o.Id)
                .Select(o => new OnSiteReport
                {
                    Id = o.Id,
                    DepRunningNo = o.DepRunningNo,
                    VehicleRegNo = o.VehicleRegNo,
                    VehicleDriver = o.VehicleDriver,
                    ClientName = o.ClientName,
                    HaulierName = o.HaulerName,
                    ProjectName = o.ProjectName,
                    S1DateTime = o.S1DateTime
                })
                .ToSeekable2(null, graphArgs?.QueryData, ctx, null, reverseOrder: true);
        }

        /// <summary>
        /// Lines of finished tickets weighed in.
        /// </summary>
        public static PagedApiResponse<RecordPayload<IncomingSiteApproved>> GetIncomingSiteApproved(GraphArgs graphArgs, WeighingSystemContext ctx)
        {
            return LineReport<IncomingSiteApproved>(graphArgs, ctx, p => p.Order.FinishedDateTime != null && p.Order.Direction == true);
        }

        /// <summary>
        /// Lines of finished tickets weighed out (Direction not set).
        /// </summary>
        public static PagedApiResponse<RecordPayload<OutgoingSiteApproved>> OutGoingSiteApproved(GraphArgs graphArgs, WeighingSystemContext ctx)
        {
            return LineReport<OutgoingSiteApproved>(graphArgs, ctx, p => p.Order.FinishedDateTime != null && p.Order.Direction != true);
        }

        /// <summary>
        /// Lines with a first or second weight keyed in by hand.
        /// </summary>
        public static PagedApiResponse<RecordPayload<ManualWeightReport>> ManualWeightReport(GraphArgs graphArgs, WeighingSystemContext ctx)
        {
            return LineReport<ManualWeightReport>(graphArgs, ctx, p => p.Line.ManualS1 == true || p.Line.ManualS2 == true);
        }

        /// <summary>
        /// Lines the weighing system marked as duplicates.
        /// </summary>
        public static PagedApiResponse<RecordPayload<DuplicationWeighingReport>> DuplicationWeighing(GraphArgs graphArgs, WeighingSystemContext ctx)
        {
            return LineReport<DuplicationWeighingReport>(graphArgs, ctx, p => p.Line.DuplicateBarCode == true);
        }

        /// <summary>
        /// One page of the ticket lines the filter keeps, as rows of the report type.
        /// </summary>
        private static PagedApiResponse<RecordPayload<T>> LineReport<T>(GraphArgs graphArgs, WeighingSystemContext ctx, Expression<Func<TicketLine, bool>> filter)
            where T : TicketLineReport, new()
        {
            return Lines(ctx).Where(filter)
                .Select(p => new T
                {
                    Id = p.Order.Id, DepRunningNo = p.Order.DepRunningNo, VehicleRegNo = p.Order.VehicleRegNo, ClientName = p.Order.ClientName, SupplierName = p.Order.SupplierName,
                    ProductName = p.Line.ProductName, FinishedDateTime = p.Order.FinishedDateTime, S1Weight = p.Line.S1Weight, ManualS1 = p.Line.ManualS1,
                    S2Weight = p.Line.S2Weight, ManualS2 = p.Line.ManualS2, NetWeight = NetWeight(p.Line)
                })
                .ToSeekable2(null, graphArgs?.QueryData, ctx, null, reverseOrder: true);
        }

        private sealed class TicketLine
        {
            public Orders Order { get; set; }
            public OrderLines Line { get; set; }
        }

        /// <summary>
        /// The lines of tickets that are not deleted, newest ticket first (its lines in order).
        /// </summary>
        private static IQueryable<TicketLine> Lines(WeighingSystemContext ctx)
        {
            return ctx.OrderLines
                .Where(ol => ol.RecordDeleted != true)
                .Join(ctx.Orders.Where(o => o.RecordDeleted != true), ol => ol.OrderId, o => o.Id, (ol, o) => new TicketLine { Order = o, Line = ol })
                .OrderByDescending(p => p.Order.Id).ThenByDescending(p => p.Line.Id);
        }

        /// <summary>
        /// The line's net weight as the Orders report counts it.
        /// </summary>
        private static decimal NetWeight(OrderLines ol) => Math.Abs(Convert.ToDecimal(ol.S2Weight - ol.S1Weight - ol.AdjustmentWeight));
    }
}
