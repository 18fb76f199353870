namespace PelraRio.Common.Models
{
    /// <summary>
    /// Paging details of a SearchResultsView.
    /// </summary>
    public class ResultsMetaView
    {
        /// <summary>The page returned, starting at 1.</summary>
        public int PageNumber { get; set; }

        /// <summary>The largest number of results a page holds.</summary>
        public int PageSize { get; set; }

        /// <summary>Every match before paging.</summary>
        public int TotalResults { get; set; }

        /// <summary>The results on this page; lower than PageSize on the last page.</summary>
        public int RecordsReturned { get; set; }
    }
}
