/*
 * Comparison operators a CrmConditionExpression can apply, covering equality, ranges, patterns,
 * sets and null tests.
 */
namespace Renlerio.MSCrm.Core.Query
{
    public enum CrmConditionOperator
    {
        Equal,
        NotEqual,
        GreaterThan,
        GreaterEqual,
        LessThan,
        LessEqual,
        Like,
        NotLike,
        In,
        NotIn,
        Between,
        NotBetween,
        Null,
        NotNull
    }
}
