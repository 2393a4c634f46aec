/*
 * Parts shared by all queries: the entity name, a column set that defaults to the shared
 * CrmColumnSet.All, optional paging that starts null, and the sort orders.
 */
using System.Collections.Generic;

namespace Renlerio.MSCrm.Core.Query
{
    public abstract class CrmQueryBase
    {
        protected CrmQueryBase(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; }
        public CrmColumnSet ColumnSet { get; set; } = CrmColumnSet.All;
        public CrmPagingInfo PageInfo { get; set; }
        public IList<CrmOrderExpression> Orders { get; } = new List<CrmOrderExpression>();
    }
}
