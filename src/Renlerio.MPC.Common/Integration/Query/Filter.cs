/*
 * Node of a SimpleQuery criteria tree: conditions and nested filters joined by one
 * LogicalOperator. Both lists start empty, and HasConditions and HasFilters report whether either
 * holds anything.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MPC.Common.Integration.Query
{
    public class Filter
    {
        public LogicalOperator FilterOperator { get; set; }

        public IList<Condition> Conditions { get; } = new List<Condition>();
        public bool HasConditions => Conditions.Any();

        public IList<Filter> Filters { get; } = new List<Filter>();
        public bool HasFilters => Filters.Any();
    }
}
