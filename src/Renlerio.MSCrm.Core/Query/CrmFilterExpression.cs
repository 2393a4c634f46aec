/*
 * Filter node that combines its conditions and child filters with one SDK LogicalOperator. Adding
 * filters to Filters builds a tree, and both lists start empty.
 */
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Query
{
    public class CrmFilterExpression
    {
        public CrmFilterExpression(LogicalOperator filterOperator)
        {
            FilterOperator = filterOperator;
        }

        public LogicalOperator FilterOperator { get; }
        public IList<CrmConditionExpression> Conditions { get; } = new List<CrmConditionExpression>();
        public IList<CrmFilterExpression> Filters { get; } = new List<CrmFilterExpression>();
    }
}
