namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// The condition operators of a query; named as the CRM SDK's.
    /// </summary>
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
