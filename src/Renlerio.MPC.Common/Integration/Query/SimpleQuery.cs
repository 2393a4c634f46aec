/*
 * Query description with a source name, a page number and page size defaulting to 1 and 50, an
 * optional paging token, an optional Filter tree (HasCriteria is false when null) and a sort list.
 */
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.MPC.Common.Integration.Query
{
    public class SimpleQuery
    {
        public string Source { get; set; }

        public int Page { get; set; } = 1;
        public int RecordsPerPage { get; set; } = 50;

        public object PagingToken { get; set; }

        public Filter Criteria { get; set; }
        public bool HasCriteria => Criteria != null;

        public IList<Order> Sort { get; } = new List<Order>();
        public bool HasSort => Sort.Any();
    }
}
