namespace PelraRio.NotEntities
{
    /// <summary>
    /// The body of a paged report request.
    /// </summary>
    public class GraphArgs
    {
        public QueryData QueryData { get; set; }
    }

    /// <summary>
    /// Which page of the report to return: the rows to pass over, then how many to take (all that are left when
    /// Take is not given).
    /// </summary>
    public class QueryData
    {
        public int Skip { get; set; }
        public int? Take { get; set; }
    }
}
