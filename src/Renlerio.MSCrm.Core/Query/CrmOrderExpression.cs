using Microsoft.Xrm.Sdk.Query;

namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// A sort attribute and direction of a query.
    /// </summary>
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
