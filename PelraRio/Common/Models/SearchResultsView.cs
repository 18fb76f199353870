namespace PelraRio.Common.Models
{
    /// <summary>
    /// One page of results with its paging details.
    /// </summary>
    public class SearchResultsView<T>
    {
        public ResultsMetaView MetaData { get; set; }

        private T[] _results;

        /// <summary>
        /// The page; setting it counts it into MetaData.RecordsReturned when MetaData is set.
        /// </summary>
        public T[] Results
        {
            get => _results;
            set
            {
                _results = value;
                if (MetaData != null)
                    MetaData.RecordsReturned = value?.Length ?? 0;
            }
        }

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
                    TotalResults = query.Count()
                },
                Results = results
            };
        }
    }
}
