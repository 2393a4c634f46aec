using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// Conditions and nested filters joined by a logical operator.
    /// </summary>
    public class CrmFilterExpression
    {
        public CrmFilterExpression(LogicalOperator filterOperator)
        {
            FilterOperator = filterOperator;
        }

        public LogicalOperator FilterOperator { get; set; }
        public IList<CrmConditionExpression> Conditions { get; } = new List<CrmConditionExpression>();
        public IList<CrmFilterExpression> Filters { get; } = new List<CrmFilterExpression>();
    }
}
