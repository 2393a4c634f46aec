using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MPC.Common.Integration.Query
{
    /// <summary>
    /// A FetchXML query with a page, extra criteria and a sort order.
    /// </summary>
    public class SimpleQuery
    {
        /// <summary>
        /// The FetchXML of the query.
        /// </summary>
        public string Source { get; set; }

        public int Page { get; set; } = 1;
        public int RecordsPerPage { get; set; } = 50;

        /// <summary>
        /// The paging cookie of the previous page, if any.
        /// </summary>
        public object PagingToken { get; set; }

        public Filter Criteria { get; set; }
        public bool HasCriteria => Criteria != null;

        public IList<Order> Sort { get; } = new List<Order>();
        public bool HasSort => Sort.Any();
    }
}
