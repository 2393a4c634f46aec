/*
 * One query condition: an attribute, an operator and values. Values is the params array as given,
 * so a call with no values yields an empty array.
 */
namespace Renlerio.MSCrm.Core.Query
{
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
