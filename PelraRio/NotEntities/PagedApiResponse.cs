using System.Collections.Generic;

namespace PelraRio.NotEntities
{
    /// <summary>
    /// One page of a paged report: the rows of the page and where the page stands in the whole result.
    /// </summary>
    public class PagedApiResponse<T>
    {
        public T Data { get; set; }
        public int Skip { get; set; }
        public int? Take { get; set; }
        public int TotalCount { get; set; }
    }

    /// <summary>
    /// The rows of one page.
    /// </summary>
    public class RecordPayload<T>
    {
        public List<T> Records { get; set; }
    }
}
