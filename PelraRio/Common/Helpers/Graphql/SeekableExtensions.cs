using Microsoft.EntityFrameworkCore;
using PelraRio.NotEntities;
using System;
using System.Linq;
using System.Linq.Expressions;

namespace PelraRio.Common.Helpers.Graphql
{
    public static class SeekableExtensions
    {
        /// <summary>
        /// Runs one page of the query: the rows that pass the filter (all when it is null), counted, then the page
        /// that queryData asks for. reverseOrder tells that the query is sorted in reverse (newest first): the page
        /// is then turned back so its rows read oldest first. The context is disposed once the page is read; a
        /// total count given as totalCount spares the count query.
        /// </summary>
        public static PagedApiResponse<RecordPayload<T>> ToSeekable2<T>(this IQueryable<T> query, Expression<Func<T, bool>> filter, QueryData queryData, DbContext context, int? totalCount, bool reverseOrder = false)
        {
            using (context)
            {
                if (filter != null)
                    query = query.Where(filter);

                var skip = Math.Max(queryData?.Skip ?? 0, 0);
                var take = queryData?.Take;
                var count = totalCount ?? query.Count();
                var page = query.Skip(skip);
                if (take != null)
                    page = page.Take(take.Value);
                var records = page.ToList();
                if (reverseOrder)
                    records.Reverse();

                return new PagedApiResponse<RecordPayload<T>>
                {
                    Data = new RecordPayload<T> { Records = records },
                    Skip = skip,
                    Take = take,
                    TotalCount = count
                };
            }
        }
    }
}
