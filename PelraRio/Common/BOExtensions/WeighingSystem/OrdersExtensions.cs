/*
 * Narrows an Orders query to a date window, choosing for each ticket which timestamp to compare
 * according to the DateRangeType passed in. Each bound is added as its own Where clause only when
 * it has a value. A missing start or end leaves that side open, and two nulls return the query
 * unchanged. The result stays an IQueryable, so callers can keep chaining and the filter runs
 * wherever the query runs.
 */
using Microsoft.EntityFrameworkCore;
using PelraRio.Common.Utilities;
using PelraRio.ErrorHandling.Exceptions;
using PelraRio.SQL.Databases.WeighingSystem;
using System;
using System.Linq;

namespace PelraRio.Common.BOExtensions.WeighingSystem
{
    public static class OrdersExtensions
    {
        public static IQueryable<Orders> WithDateRange(this IQueryable<Orders> self, DateRangeType type, DateTime? startDate, DateTime? endDate)
        {
            // Starts as null and falls back to self at each step, so the end filter stacks on top
            // of the start filter when both bounds are given.
            IQueryable<Orders>? queryDateRange = null;

            switch (type)
            {
                case DateRangeType.DefaultWithHold:
                    if (startDate.HasValue)
                    {
                        // Picks one date per ticket in priority order: OnHoldDate when it is set
                        // and Status is 10, then DeliveryDate, then FinishedDateTime, then the
                        // later of S1DateTime and S2DateTime. S1 is used when S2 is null or equal.
                        // Example: a ticket with no hold, delivery or finish date, S1 at 09:00 and
                        // S2 at 11:00 compares 11:00 against startDate.
                        queryDateRange = (queryDateRange ?? self).Where(ticket => (ticket.OnHoldDate.HasValue && ticket.Status == 10)
                            ? ticket.OnHoldDate >= startDate
                            : (ticket.DeliveryDate.HasValue
                                ? ticket.DeliveryDate >= startDate
                                : (ticket.FinishedDateTime.HasValue
                                    ? ticket.FinishedDateTime >= startDate
                                    : ((ticket.S1DateTime >= ticket.S2DateTime) || ticket.S2DateTime == null)
                                        ? ticket.S1DateTime >= startDate
                                        : ticket.S2DateTime >= startDate))
                        );
                    }
                    if (endDate.HasValue)
                    {
                        // Uses the same date choice as the start bound, and both bounds are
                        // inclusive.
                        queryDateRange = (queryDateRange ?? self).Where(ticket => (ticket.OnHoldDate.HasValue && ticket.Status == 10)
                            ? ticket.OnHoldDate <= endDate
                            : (ticket.DeliveryDate.HasValue
                                ? ticket.DeliveryDate <= endDate
                                : (ticket.FinishedDateTime.HasValue
                                    ? ticket.FinishedDateTime <= endDate
                                    : ((ticket.S1DateTime >= ticket.S2DateTime) || ticket.S2DateTime == null)
                                        ? ticket.S1DateTime <= endDate
                                        : ticket.S2DateTime <= endDate))
                        );
                    }
                    break;

                case DateRangeType.RecordCreated:
                    if (startDate.HasValue)
                    {
                        // Only the creation timestamp is compared, inclusive at both ends.
                        queryDateRange = (queryDateRange ?? self).Where(ticket => ticket.RecordCreated >= startDate);
                    }
                    if (endDate.HasValue)
                    {
                        queryDateRange = (queryDateRange ?? self).Where(ticket => ticket.RecordCreated <= endDate);
                    }
                    break;
                case DateRangeType.DeliveryStatusUTC:
                    if (startDate.HasValue)
                    {
                        // A ticket with no DeliveryStatus_DateTimeUTC fails this test, so setting
                        // either bound drops such tickets from the result.
                        queryDateRange = (queryDateRange ?? self).Where(ticket => (ticket.DeliveryStatus_DateTimeUTC.HasValue && ticket.DeliveryStatus_DateTimeUTC >= startDate));
                    }
                    if (endDate.HasValue)
                    {
                        queryDateRange = (queryDateRange ?? self).Where(ticket => (ticket.DeliveryStatus_DateTimeUTC.HasValue && ticket.DeliveryStatus_DateTimeUTC <= endDate));
                    }
                    break;
                // Enum values without their own case fall through to here. The chain matches
                // DefaultWithHold minus the on-hold step, so held tickets are ranged by their
                // delivery, finish or weighing date.
                case DateRangeType.Default:
                default:
                    if (startDate.HasValue)
                    {                        
                        queryDateRange = (queryDateRange ?? self).Where(ticket => ticket.DeliveryDate.HasValue
                            ? ticket.DeliveryDate >= startDate
                            : (ticket.FinishedDateTime.HasValue
                                ? ticket.FinishedDateTime >= startDate
                                : ((ticket.S1DateTime >= ticket.S2DateTime) || ticket.S2DateTime == null)
                                    ? ticket.S1DateTime >= startDate
                                    : ticket.S2DateTime >= startDate)
                        );
                    }
                    if (endDate.HasValue)
                    {
                        queryDateRange = (queryDateRange ?? self).Where(ticket => ticket.DeliveryDate.HasValue
                            ? ticket.DeliveryDate <= endDate
                            : (ticket.FinishedDateTime.HasValue
                                ? ticket.FinishedDateTime <= endDate
                                : ((ticket.S1DateTime >= ticket.S2DateTime) || ticket.S2DateTime == null)
                                    ? ticket.S1DateTime <= endDate
                                    : ticket.S2DateTime <= endDate)
                        );
                    }
                    break;
            }

            // When neither bound has a value, the original query is returned as is.
            return queryDateRange ?? self;
        }
    }
}
