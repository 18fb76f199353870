namespace PelraRio.Common.Models
{
    /// <summary>
    /// One page of results with its paging details.
    /// </summary>
    public class SearchResultsView<T>
    {
        public ResultsMetaView MetaData { get; set; }

        public T[] Results { get; set; }

        /// <summary>
        /// Counts the query, then takes page (starting at 1) of pageSize results.
        /// </summary>
        public static SearchResultsView<T> Create(IQueryable<T> query, int page, int pageSize)
        {
            T[] results = query.Skip((page - 1) * pageSize).Take(pageSize).ToArray();

            return new SearchResultsView<T>()
            {
                MetaData = new ResultsMetaView()
                {
                    PageNumber = page,
                    PageSize = pageSize,
                    TotalResults = query.Count(),
                    RecordsReturned = results.Length
                },
                Results = results
            };
        }
    }
}
