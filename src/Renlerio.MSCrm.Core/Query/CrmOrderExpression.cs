/*
 * Sort rule for a query: one attribute and the SDK OrderType direction.
 */
using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Query
{
    public class CrmOrderExpression
    {
        public CrmOrderExpression(string attributeName, OrderType orderType)
        {
            AttributeName = attributeName;
            OrderType = orderType;
        }

        public string AttributeName { get; }
        public OrderType OrderType { get; }
    }
}
