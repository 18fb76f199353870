/*
 * Generic holder for a settable IQueryable of T, whose query runs deferred.
 */
using System.Linq;

namespace PelraRio.SystemModels
{
    public class GQLQueryBuilder<T>
    {
        public IQueryable<T> DataQuery { get; set; }
    }
}
