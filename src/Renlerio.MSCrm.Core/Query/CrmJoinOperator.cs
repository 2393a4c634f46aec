namespace Renlerio.MSCrm.Core.Query
{
    /// <summary>
    /// How a linked entity joins; named as the CRM SDK's.
    /// </summary>
    public enum CrmJoinOperator
    {
        Inner,
        LeftOuter
    }
}
