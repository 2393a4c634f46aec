namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// A condition on an attribute of a query.
    /// </summary>
    public class CrmConditionExpression
    {
        public CrmConditionExpression(string attributeName, CrmConditionOperator conditionOperator, params object[] values)
        {
            AttributeName = attributeName;
            Operator = conditionOperator;
            Values = values;
        }

        public string AttributeName { get; }
        public CrmConditionOperator Operator { get; }
        public object[] Values { get; }
    }
}
