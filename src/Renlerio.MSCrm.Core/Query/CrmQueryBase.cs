using System.Collections.Generic;

namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// The base of the product's CRM queries: the entity, its columns, page and order.
    /// </summary>
    public abstract class CrmQueryBase
    {
        protected CrmQueryBase(string entityName)
        {
            EntityName = entityName;
        }

        public string EntityName { get; set; }
        public CrmColumnSet ColumnSet { get; set; } = CrmColumnSet.All;
        public CrmPagingInfo PageInfo { get; set; }
        public IList<CrmOrderExpression> Orders { get; } = new List<CrmOrderExpression>();
    }
}
