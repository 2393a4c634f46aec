/*
 * One attribute test in a SimpleQuery: operator, values and value kind. Values starts empty and
 * can be filled but not replaced.
 */
using System.Collections.Generic;

namespace Renlerio.MPC.Common.Integration.Query
{
    public class Condition
    {
        public string AttributeName { get; set; }
        public ConditionOperator Operator { get; set; }
        public IList<object> Values { get; } = new List<object>();
        public BaseValueType BaseValueType { get; set; }
    }
}
